using System;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldaVan.App.Services;

namespace SeldaVan.App.Views;

public partial class AlternateArtWindow : Window
{
    private static readonly IBrush TileBackground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF252535));
    private static readonly IBrush TitleForeground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFDDDDDD));
    private static readonly IBrush SubtitleForeground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF999999));
    private static readonly IBrush DetailForeground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF777777));

    public AlternateArtWindow()
    {
        AvaloniaXamlLoader.Load(this);
    }

    // Items panel shared by the art lists: tiles flow left to right and wrap.
    private static ITemplate<Panel?> CreateWrapPanelTemplate()
    {
        return new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });
    }

    // Tile for a printing: image, name, set name, then set code and collector number.
    private static IDataTemplate CreatePrintingTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var tile = CreateTile();

            var name = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
                Foreground = TitleForeground,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 1
            };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            tile.Children.Add(name);

            var setName = new TextBlock
            {
                FontSize = 9,
                Foreground = SubtitleForeground,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 1
            };
            setName.Bind(TextBlock.TextProperty, new Binding("SetName"));
            tile.Children.Add(setName);

            var details = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4
            };

            var setCode = new TextBlock
            {
                FontSize = 9,
                Foreground = DetailForeground
            };
            setCode.Bind(TextBlock.TextProperty, new Binding("SetCode"));
            details.Children.Add(setCode);

            var collectorNumber = new TextBlock
            {
                FontSize = 9,
                Foreground = DetailForeground
            };
            collectorNumber.Bind(TextBlock.TextProperty, new Binding("CollectorNumber") { StringFormat = "#{0}" });
            details.Children.Add(collectorNumber);

            tile.Children.Add(details);
            return tile;
        });
    }

    // Tile for an artwork: image, title, set name and the artist when known.
    private static IDataTemplate CreateArtworkTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var tile = CreateTile();

            var title = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
                Foreground = TitleForeground,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 1
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            tile.Children.Add(title);

            var setName = new TextBlock
            {
                FontSize = 9,
                Foreground = SubtitleForeground,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            setName.Bind(TextBlock.TextProperty, new Binding("SetName"));
            tile.Children.Add(setName);

            var artist = new TextBlock
            {
                FontSize = 9,
                Foreground = DetailForeground
            };
            artist.Bind(TextBlock.TextProperty, new Binding("Artist") { StringFormat = "by {0}" });
            artist.Bind(Visual.IsVisibleProperty, new Binding("Artist") { Converter = StringConverters.IsNotNullOrEmpty });
            tile.Children.Add(artist);

            return tile;
        });
    }

    private static StackPanel CreateTile()
    {
        var tile = new StackPanel
        {
            Width = 145,
            Margin = new Thickness(4, 6, 4, 6),
            Spacing = 3
        };

        var image = new Image
        {
            Stretch = Stretch.Uniform
        };
        image.Bind(Image.SourceProperty, new Binding("Thumbnail"));

        var frame = new Border
        {
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            Height = 200,
            Background = TileBackground,
            Child = image
        };
        tile.Children.Add(frame);

        return tile;
    }
}
