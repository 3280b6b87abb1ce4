// WebStub: a stand-in for the remote servers SeldaVan calls (api.scryfall.com and its image hosts, the decklist
// sites, cards.example = community server and SeldaVan Pro, license.example, mpcfill.com, drive.google.com),
// used for tries and tests. It never reaches the real services: every answer is computed from catalogue.json.
//
// This file: the HTTP proxy on 127.0.0.1. It answers CONNECT for the hosts it serves with 200, ends TLS itself
// with a certificate for the asked host signed by a CA made at start (written out as PEM, followed by the trust
// bundle the machine had, so other https traffic keeps working), then reads the HTTP/1.1 requests in the tunnel
// (keep-alive, Content-Length or chunked bodies) and hands them to Sites. Plain http requests with absolute URIs
// are served too. CONNECT to any other host is tunnelled through unchanged (package restores, etc.).
//
// Arguments (or environment):  --port N (WEBSTUB_PORT, default 8877; 0 = a free port)
//   --ca-pem PATH (WEBSTUB_CA_PEM, default ./webstub-ca.pem)    --catalogue PATH (default beside the program)
//   --log PATH (WEBSTUB_LOG, default stderr)   --port-file PATH   --pid-file PATH   --trust-bundle PATH
// Usually started by start.sh, which prints the HTTPS_PROXY / HTTP_PROXY / SSL_CERT_FILE settings to export.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace WebStub;

/// <summary>
/// Runs a loopback HTTP proxy that answers SeldaVan's requests with responses built by Sites
/// instead of contacting the real hosts. Main reads options, makes a CertAuthority, writes its PEM
/// plus the machine's trust bundle, and hands each accepted socket to a Connection on its own task.
/// A Connection reads the first request head through a BufStream. A non-CONNECT request goes
/// straight to the keep-alive loop. A CONNECT to a host Sites does not serve is piped to the real
/// host. A CONNECT to a served host gets TLS with a per-host leaf certificate before the same loop
/// runs. Http parses heads and bodies and writes each Resp; Req is what Sites.Handle receives.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        string Arg(string name, string? env, string def)
        {
            var i = Array.IndexOf(args, name);
            if (i >= 0 && i + 1 < args.Length) return args[i + 1];
            return (env != null ? Environment.GetEnvironmentVariable(env) : null) is { Length: > 0 } v ? v : def;
        }

        Log.Open(Arg("--log", "WEBSTUB_LOG", ""));
        var port = int.Parse(Arg("--port", "WEBSTUB_PORT", "8877"));
        var pemPath = Path.GetFullPath(Arg("--ca-pem", "WEBSTUB_CA_PEM", "webstub-ca.pem"));
        var sites = new Sites(Catalogue.Load(Arg("--catalogue", "WEBSTUB_CATALOGUE",
            Path.Combine(AppContext.BaseDirectory, "catalogue.json"))));

        var ca = new CertAuthority();
        File.WriteAllText(pemPath, ca.Pem + TrustBundle(Arg("--trust-bundle", null, ""), pemPath));

        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start(512);
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        if (Arg("--pid-file", null, "") is { Length: > 0 } pidFile) File.WriteAllText(pidFile, Environment.ProcessId + "\n");
        if (Arg("--port-file", null, "") is { Length: > 0 } portFile) File.WriteAllText(portFile, port + "\n");
        Log.Write($"WebStub listening on 127.0.0.1:{port}; CA written to {pemPath}");

        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => new Connection(client, sites, ca).RunAsync());
        }
    }

    /// <summary>The CA bundle the machine trusted before (appended after our CA so real https still verifies).</summary>
    static string TrustBundle(string given, string pemPath)
    {
        foreach (var path in new[] { given, Environment.GetEnvironmentVariable("SSL_CERT_FILE") ?? "",
                                     "/etc/ssl/certs/ca-certificates.crt", "/etc/pki/tls/certs/ca-bundle.crt" })
        {
            if (path.Length == 0 || !File.Exists(path) || Path.GetFullPath(path) == pemPath) continue;
            var text = File.ReadAllText(path);
            if (text.Contains(CertAuthority.Marker)) continue; // an older stand-in PEM: take the system one instead
            return "\n" + text;
        }
        return "";
    }
}

static class Log
{
    static TextWriter _w = Console.Error;
    static readonly object Gate = new();
    public static void Open(string path)
    {
        if (path.Length > 0) _w = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
    }
    public static void Write(string line) { lock (Gate) _w.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {line}"); }
}

/// <summary>A CA made at start; leaf certificates per host (SAN = that host), cached.</summary>
sealed class CertAuthority
{
    public const string Marker = "SeldaVan WebStub stand-in CA";
    readonly X509Certificate2 _ca;
    readonly ConcurrentDictionary<string, X509Certificate2> _leaves = new();
    public string Pem { get; }

    public CertAuthority()
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest($"CN={Marker}, O=SeldaVan tests", key, HashAlgorithmName.SHA256);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        _ca = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-2), DateTimeOffset.UtcNow.AddYears(3));
        Pem = $"# {Marker} (made {DateTime.UtcNow:u}; trust it only for tests)\n" + _ca.ExportCertificatePem() + "\n";
    }

    public X509Certificate2 For(string host) => _leaves.GetOrAdd(host.ToLowerInvariant(), MakeLeaf);

    X509Certificate2 MakeLeaf(string host)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest($"CN={host}", key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        if (IPAddress.TryParse(host, out var ip)) san.AddIpAddress(ip); else san.AddDnsName(host);
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(_ca, true, false));
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7f;
        // A real host presents a certificate that chains to a public root, but this leaf chains
        // only to the CA made at this start. A client verifies it only when its trust file is the
        // PEM written by this run, and a PEM from an earlier run no longer matches.
        using var cert = req.Create(_ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(300), serial);
        using var withKey = cert.CopyWithPrivateKey(key);
        // On Linux an in-memory key is not usable by SslStream as a server: round-trip through PKCS#12.
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12, ""), "", X509KeyStorageFlags.Exportable);
    }
}

/// <summary>One client connection: CONNECT (intercept or tunnel) or plain-http requests, keep-alive.</summary>
sealed class Connection(TcpClient client, Sites sites, CertAuthority ca)
{
    public async Task RunAsync()
    {
        using var _ = client;
        var net = new BufStream(client.GetStream());
        try
        {
            var head = await Http.ReadHeadAsync(net);
            if (head == null) return;
            if (head.Method != "CONNECT") { await LoopAsync(net, "http", null, head); return; }

            var (host, port) = SplitHostPort(head.Target, 443);
            if (!Sites.Serves(host)) { await TunnelAsync(net, host, port); return; }
            await net.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
            await net.FlushAsync();
            await using var tls = new SslStream(net, false);
            await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = ca.For(host),
                ApplicationProtocols = [SslApplicationProtocol.Http11],
                ClientCertificateRequired = false,
            });
            await LoopAsync(new BufStream(tls), "https", host, null);
        }
        catch (Exception e) when (e is IOException or SocketException or AuthenticationException or ObjectDisposedException)
        {
            // client went away or refused our certificate
            if (e is AuthenticationException) Log.Write($"TLS handshake failed: {e.Message}");
        }
        catch (Exception e) { Log.Write($"connection error: {e}"); }
    }

    async Task LoopAsync(BufStream s, string scheme, string? tunnelHost, Http.Head? head)
    {
        head ??= await Http.ReadHeadAsync(s);
        while (head != null)
        {
            var body = await Http.ReadBodyAsync(s, head);
            var req = Req.From(head, body, scheme, tunnelHost);
            Resp resp;
            try
            {
                resp = req.Host.Length == 0 ? Resp.Text(400, "no host in request\n")
                     : Sites.Serves(req.Host) ? sites.Handle(req)
                     : Resp.Text(502, $"WebStub: host {req.Host} is not served by the stand-in\n");
            }
            catch (Exception e)
            {
                Log.Write($"handler error: {e}");
                resp = Resp.Text(500, "WebStub handler error: " + e.Message + "\n");
            }
            var close = head.WantsClose;
            Log.Write($"{req.Method} {scheme}://{req.Host}{head.PathAndQuery} -> {resp.Status} ({resp.Body.Length} bytes)");
            await Http.WriteAsync(s, resp, head.Method == "HEAD", close);
            if (close) return;
            head = await Http.ReadHeadAsync(s);
        }
    }

    static async Task TunnelAsync(BufStream net, string host, int port)
    {
        TcpClient remote;
        try { remote = new TcpClient(); await remote.ConnectAsync(host, port); }
        catch (Exception e)
        {
            Log.Write($"CONNECT {host}:{port} (not served) -> 502: {e.Message}");
            await net.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
            return;
        }
        Log.Write($"CONNECT {host}:{port} (not served) -> tunnelled through");
        using var _ = remote;
        await net.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
        await net.FlushAsync();
        var rs = remote.GetStream();
        var up = net.CopyToAsync(rs).ContinueWith(_ => remote.Client.Shutdown(SocketShutdown.Send));
        await rs.CopyToAsync(net);
        await up.WaitAsync(TimeSpan.FromSeconds(5)).ContinueWith(_ => { });
    }

    static (string, int) SplitHostPort(string target, int defPort)
    {
        var i = target.LastIndexOf(':');
        if (i > 0 && !target.EndsWith(']') && int.TryParse(target[(i + 1)..], out var p)) return (target[..i].Trim('[', ']'), p);
        return (target.Trim('[', ']'), defPort);
    }
}

/// <summary>A stream with a read buffer (for reading header lines) that passes writes through.</summary>
sealed class BufStream(Stream inner) : Stream
{
    readonly byte[] _buf = new byte[16384];
    int _pos, _len;

    public async Task<string?> ReadLineAsync()
    {
        var sb = new StringBuilder();
        while (true)
        {
            if (_pos == _len && !await FillAsync()) return sb.Length == 0 ? null : sb.ToString();
            var b = _buf[_pos++];
            if (b == '\n') return sb.ToString().TrimEnd('\r');
            if (sb.Length > 65536) throw new IOException("header line too long");
            sb.Append((char)b);
        }
    }

    public async Task<byte[]> ReadExactAsync(long n)
    {
        if (n > 256L << 20) throw new IOException("body too large");
        var result = new byte[n];
        var got = 0;
        while (got < n)
        {
            if (_pos == _len && !await FillAsync()) throw new IOException("connection closed in body");
            var take = (int)Math.Min(n - got, _len - _pos);
            Array.Copy(_buf, _pos, result, got, take);
            _pos += take; got += take;
        }
        return result;
    }

    async Task<bool> FillAsync() { _pos = 0; _len = await inner.ReadAsync(_buf); return _len > 0; }

    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count).GetAwaiter().GetResult();
    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        if (_pos < _len)
        {
            var n = Math.Min(buffer.Length, _len - _pos);
            _buf.AsMemory(_pos, n).CopyTo(buffer);
            _pos += n;
            return n;
        }
        return await inner.ReadAsync(buffer, ct);
    }
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();
    public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default) => inner.WriteAsync(buffer, ct);
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) => inner.WriteAsync(buffer, offset, count, ct);
    public override void Flush() => inner.Flush();
    public override Task FlushAsync(CancellationToken ct) => inner.FlushAsync(ct);
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
}

static class Http
{
    public sealed class Head
    {
        public string Method = "", Target = "", Version = "";
        public Dictionary<string, string> Headers = new(StringComparer.OrdinalIgnoreCase);
        public string PathAndQuery => Target.StartsWith("http", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(Target, UriKind.Absolute, out var u)
            ? u.PathAndQuery : Target;
        public bool WantsClose =>
            Headers.TryGetValue("Connection", out var c) ? c.Contains("close", StringComparison.OrdinalIgnoreCase)
                                                         : Version == "HTTP/1.0";
    }

    public static async Task<Head?> ReadHeadAsync(BufStream s)
    {
        string? line;
        do { line = await s.ReadLineAsync(); if (line == null) return null; } while (line.Length == 0);
        var parts = line.Split(' ', 3);
        if (parts.Length < 3) throw new IOException("bad request line: " + line);
        var h = new Head { Method = parts[0].ToUpperInvariant(), Target = parts[1], Version = parts[2] };
        while ((line = await s.ReadLineAsync()) is { Length: > 0 })
        {
            var c = line.IndexOf(':');
            if (c <= 0) continue;
            var name = line[..c].Trim();
            var value = line[(c + 1)..].Trim();
            h.Headers[name] = h.Headers.TryGetValue(name, out var old) ? old + ", " + value : value;
        }
        return h;
    }

    public static async Task<byte[]> ReadBodyAsync(BufStream s, Head h)
    {
        if (h.Headers.TryGetValue("Expect", out var ex) && ex.Contains("100-continue", StringComparison.OrdinalIgnoreCase))
        {
            await s.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
            await s.FlushAsync();
        }
        if (h.Headers.TryGetValue("Transfer-Encoding", out var te) && te.Contains("chunked", StringComparison.OrdinalIgnoreCase))
        {
            using var ms = new MemoryStream();
            while (true)
            {
                var sizeLine = await s.ReadLineAsync() ?? throw new IOException("closed in chunked body");
                var size = Convert.ToInt64(sizeLine.Split(';')[0].Trim(), 16);
                if (size == 0) break;
                ms.Write(await s.ReadExactAsync(size));
                await s.ReadLineAsync(); // CRLF after the chunk
            }
            while (await s.ReadLineAsync() is { Length: > 0 }) { } // trailers
            return ms.ToArray();
        }
        if (h.Headers.TryGetValue("Content-Length", out var cl) && long.TryParse(cl, out var n) && n > 0)
            return await s.ReadExactAsync(n);
        return [];
    }

    public static async Task WriteAsync(Stream s, Resp r, bool headOnly, bool close)
    {
        var sb = new StringBuilder();
        sb.Append($"HTTP/1.1 {r.Status} {Reason(r.Status)}\r\n");
        sb.Append($"Date: {DateTime.UtcNow:R}\r\nServer: SeldaVan-WebStub\r\n");
        sb.Append($"Content-Type: {r.ContentType}\r\nContent-Length: {r.Body.Length}\r\n");
        foreach (var (k, v) in r.Headers) sb.Append($"{k}: {v}\r\n");
        if (close) sb.Append("Connection: close\r\n");
        sb.Append("\r\n");
        await s.WriteAsync(Encoding.UTF8.GetBytes(sb.ToString()));
        if (!headOnly && r.Body.Length > 0) await s.WriteAsync(r.Body);
        await s.FlushAsync();
    }

    /// <summary>
    /// Any code not listed gets the reason phrase "Status" instead of its standard phrase; clients
    /// act on the number, so this only shows up in logs or raw output.
    /// </summary>
    static string Reason(int code) => code switch
    {
        200 => "OK", 201 => "Created", 204 => "No Content", 302 => "Found", 400 => "Bad Request", 402 => "Payment Required",
        403 => "Forbidden", 404 => "Not Found", 405 => "Method Not Allowed", 422 => "Unprocessable Entity",
        500 => "Internal Server Error", 502 => "Bad Gateway", _ => "Status",
    };
}

/// <summary>A request as the handlers see it.</summary>
sealed class Req
{
    public string Method = "", Scheme = "", Host = "", Path = "/";
    public Dictionary<string, string> Query = new(StringComparer.Ordinal);
    public Dictionary<string, string> Headers = new(StringComparer.OrdinalIgnoreCase);
    public byte[] Body = [];

    public string? Q(string name) => Query.TryGetValue(name, out var v) ? v : null;
    public string BodyText => Encoding.UTF8.GetString(Body);

    public static Req From(Http.Head h, byte[] body, string scheme, string? tunnelHost)
    {
        var r = new Req { Method = h.Method, Scheme = scheme, Headers = h.Headers, Body = body };
        string target = h.Target;
        if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            var u = new Uri(target);
            r.Host = u.Host;
            target = u.PathAndQuery;
        }
        else r.Host = tunnelHost ?? (h.Headers.TryGetValue("Host", out var hh) ? hh.Split(':')[0] : "");
        r.Host = r.Host.ToLowerInvariant();
        var q = target.IndexOf('?');
        r.Path = Uri.UnescapeDataString(q >= 0 ? target[..q] : target);
        if (q >= 0)
            foreach (var pair in target[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                string Dec(string x) => Uri.UnescapeDataString(x.Replace('+', ' '));
                r.Query[Dec(eq >= 0 ? pair[..eq] : pair)] = eq >= 0 ? Dec(pair[(eq + 1)..]) : "";
            }
        return r;
    }
}

/// <summary>A response from a handler.</summary>
sealed class Resp
{
    public int Status = 200;
    public string ContentType = "application/octet-stream";
    public byte[] Body = [];
    public Dictionary<string, string> Headers = new();

    static readonly System.Text.Json.JsonSerializerOptions JsonOut = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static Resp Json(System.Text.Json.Nodes.JsonNode node, int status = 200) => new()
    {
        Status = status, ContentType = "application/json; charset=utf-8",
        Body = Encoding.UTF8.GetBytes(node.ToJsonString(JsonOut)),
    };
    public static Resp Text(int status, string text, string type = "text/plain; charset=utf-8") =>
        new() { Status = status, ContentType = type, Body = Encoding.UTF8.GetBytes(text) };
    public static Resp Bytes(byte[] body, string type) => new() { ContentType = type, Body = body };
}
