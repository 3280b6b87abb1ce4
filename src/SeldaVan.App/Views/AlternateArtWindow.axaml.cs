/*
 * Code-behind for a dialog that lets the user pick alternate art, using templates built in code
 * rather than in XAML. The constructor places every template factory and the shared selection
 * converter into Resources before the XAML loads. When the window opens, it starts the view
 * model's loading and closes itself with a true result once the view model reports that its
 * download is done. Double-tapping an item confirms the current selection. The detail overlay is
 * dismissed by clearing the view model's SelectedItem, and every list binds its selection to that
 * one property through ChosenItemConverter.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldaVan.App.Models;
using SeldaVan.App.Services;
using SeldaVan.App.ViewModels;
using SeldaVan.Core.Models;
using SeldaVan.Core.Services;

namespace SeldaVan.App.Views;

public partial class AlternateArtWindow : Window
{
    /// <summary>
    /// Immutable brushes shared by every tile the templates create, so one instance is reused
    /// across all items instead of each tile allocating its own.
    /// </summary>
    private static readonly IBrush TileBackground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF252535));
    private static readonly IBrush TitleForeground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFDDDDDD));
    private static readonly IBrush SubtitleForeground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF999999));
    private static readonly IBrush DetailForeground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF777777));

    public AlternateArtWindow()
    {
        // The lists in the XAML are drawn with the template factories below.
        Resources["WrapPanelTemplate"] = CreateWrapPanelTemplate();
        // The printing and artwork templates both draw the same image frame from CreateTile and
        // differ only in the text lines under it.
        Resources["PrintingTemplate"] = CreatePrintingTemplate();
        Resources["ArtworkTemplate"] = CreateArtworkTemplate();
        Resources["ArtCardTemplate"] = CreateArtCardTemplate();
        // Group, detail-tag panel and detail-chip resources come from the Build* factories further
        // down, and each call produces a fresh control tree.
        Resources["ArtGroupTemplate"] = new FuncDataTemplate<object>((_, _) => BuildArtGroup());
        Resources["DetailTagsPanel"] = new FuncTemplate<Panel?>(BuildDetailTagsPanel);
        Resources["DetailTagTemplate"] = new FuncDataTemplate<object>((_, _) => BuildDetailTagChip());
        // Registered under a key so XAML-defined lists can use the same converter that
        // BuildArtGroup applies to its own ListBox.
        Resources["KeepChosenItem"] = ChosenItemConverter.Instance;
        // Runs after the Resources assignments so the XAML can resolve these keys while it loads;
        // moving it earlier would leave those lookups without their templates.
        InitializeComponent();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Only acts when a view model has already been assigned before opening; otherwise nothing
        // is loaded and there is no auto-close hook.
        if (DataContext is AlternateArtViewModel vm)
        {
            // Auto-close this window once downloading completes
            vm.DownloadCompleted += () =>
                Dispatcher.UIThread.Post(() => Close(true));
            // Started without awaiting so OnOpened returns at once and the window shows while
            // items load.
            _ = vm.LoadAllAsync();
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // Returns false as the dialog result, so the caller can tell cancelling apart from the
        // auto-close that happens after a download.
        Close(false);
    }

    private void OnItemDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Needs a selection first; the confirm task is not awaited, so the handler returns
        // immediately.
        if (DataContext is AlternateArtViewModel vm && vm.SelectedItem != null)
            _ = vm.ConfirmSelectionAsync();
    }

    private void OnCloseDetail(object? sender, RoutedEventArgs e)
    {
        // Clearing SelectedItem is the way to close the detail view; the lists' ConvertBack cannot
        // send null, so only direct assignments like this one clear it.
        if (DataContext is AlternateArtViewModel vm)
            vm.SelectedItem = null;
    }

    private void OnOverlayBackgroundPressed(object? sender, PointerPressedEventArgs e)
    {
        // Close the popup only when the click lands outside DetailPopup
        if (e.Source is Visual sourceVisual)
        {
            var popup = this.FindControl<Border>("DetailPopup");
            if (popup is not null)
            {
                // Walks up from the pressed visual toward the root; if the popup border appears
                // anywhere in that chain, the press came from inside it and is ignored.
                for (var v = sourceVisual; v is not null; v = v.GetVisualParent())
                    if (ReferenceEquals(v, popup)) return;
            }
        }
        // Reached when the walk never met the popup, when no DetailPopup exists, or when the
        // source is not a Visual; in each case the selection is cleared.
        if (DataContext is AlternateArtViewModel vm)
            vm.SelectedItem = null;
    }

    // Items panel shared by the art lists: tiles flow left to right and wrap.
    private static ITemplate<Panel?> CreateWrapPanelTemplate()
    {
        return new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });
    }

    // Tile for a printing: image, name, set name, then set code and collector number.
    private static IDataTemplate CreatePrintingTemplate()
    {
        // The factory runs once per displayed item and ignores its arguments; the bindings use
        // property paths on the item's DataContext, so any item exposing these names works.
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
            // Trimming together with MaxLines 1 keeps long names on one line ending in an
            // ellipsis, so all tiles stay the same height.
            name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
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
            // Prefixes the value, so a collector number of 123 shows as "#123".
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
            title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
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
            // The "by {0}" format turns an artist of Smith into "by Smith".
            artist.Bind(TextBlock.TextProperty, new Binding("Artist") { StringFormat = "by {0}" });
            // Hides the line when Artist is null or empty, so a bare "by " never appears.
            artist.Bind(Visual.IsVisibleProperty, new Binding("Artist") { Converter = StringConverters.IsNotNullOrEmpty });
            tile.Children.Add(artist);

            return tile;
        });
    }

    /// <summary>
    /// Common top of a tile: a fixed 145-wide column with a 200-high image frame; callers append
    /// text lines beneath it.
    /// </summary>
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

        // ClipToBounds lets the 8-pixel rounded corners cut the image. Uniform stretch keeps the
        // image's aspect ratio, so any leftover space shows the tile background.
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

    /// <summary>
    /// Used for the ArtCardTemplate resource; its card matches BuildArtCard's layout but uses the
    /// shared static brushes and initializers.
    /// </summary>
    private static IDataTemplate CreateArtCardTemplate()
    {
        return new FuncDataTemplate<object>((_, _) => CreateArtCard());
    }

    private static Control CreateArtCard()
    {
        var card = new StackPanel
        {
            Width = 145,
            Margin = new Thickness(4, 6, 4, 6),
            Spacing = 3
        };

        // A plain Panel stacks its children in one cell, so the badge added after the frame is
        // drawn on top of the image.
        var imageHost = new Panel();

        var imageFrame = new Border
        {
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            Height = 200,
            Background = TileBackground
        };
        var image = new Image { Stretch = Stretch.Uniform };
        image.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        imageFrame.Child = image;
        imageHost.Children.Add(imageFrame);

        // The corner radii are top-left 4 and bottom-right 8, the second matching the frame's
        // rounded bottom-right corner that the badge sits in. With hit-testing off, presses on the
        // badge reach the item underneath.
        var badge = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Background = new ImmutableSolidColorBrush(0xDD3B82F6),
            CornerRadius = new CornerRadius(4, 0, 8, 0),
            Padding = new Thickness(5, 2, 5, 2),
            IsHitTestVisible = false
        };
        // The badge shows only when the item reports HasBadge, and BadgeText supplies its label.
        badge.Bind(Visual.IsVisibleProperty, new Binding("HasBadge"));
        var badgeText = new TextBlock
        {
            FontSize = 8,
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            FontWeight = FontWeight.Bold
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
        badge.Child = badgeText;
        imageHost.Children.Add(badge);

        card.Children.Add(imageHost);

        var title = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            Foreground = TitleForeground,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1
        };
        title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        card.Children.Add(title);

        var artist = new TextBlock
        {
            FontSize = 9,
            Foreground = new ImmutableSolidColorBrush(0xFF2D9C8F),
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1
        };
        artist.Bind(TextBlock.TextProperty, new Binding("Artist") { StringFormat = "by {0}" });
        artist.Bind(Visual.IsVisibleProperty, new Binding("Artist") { Converter = StringConverters.IsNotNullOrEmpty });
        card.Children.Add(artist);

        // Tag row under the title, shown only when HasTags is true. The tags wrap onto more lines
        // instead of widening the 145-wide card.
        var tags = new ItemsControl();
        tags.Bind(ItemsControl.ItemsSourceProperty, new Binding("MpcTags"));
        tags.Bind(Visual.IsVisibleProperty, new Binding("HasTags"));
        // The panel template creates a new WrapPanel on each call, because a single panel instance
        // can only be hosted by one ItemsControl.
        tags.ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });
        tags.ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateTagChip());
        card.Children.Add(tags);

        return card;
    }

    private static Control CreateTagChip()
    {
        var chip = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF2A1F4E),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(4, 1, 4, 1),
            Margin = new Thickness(0, 0, 3, 2)
        };
        var text = new TextBlock
        {
            FontSize = 7,
            Foreground = new ImmutableSolidColorBrush(0xFFA78BFA),
            FontWeight = FontWeight.SemiBold
        };
        // A Binding with no path binds to the DataContext itself, so each entry of MpcTags shows
        // as its own text.
        text.Bind(TextBlock.TextProperty, new Binding());
        chip.Child = text;
        return chip;
    }

    // Tile shown for one alternate art option.
    private static Control BuildArtCard()
    {
        // Same layout as CreateArtCard, but children are attached before their properties are set,
        // and a new brush is parsed from a hex string for each card.
        var card = new StackPanel
        {
            Width = 145,
            Margin = new Thickness(4, 6, 4, 6),
            Spacing = 3
        };

        var imageHost = new Panel();
        card.Children.Add(imageHost);

        var imageFrame = new Border
        {
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            Height = 200,
            Background = new SolidColorBrush(Color.Parse("#252535"))
        };
        imageHost.Children.Add(imageFrame);

        var image = new Image();
        imageFrame.Child = image;
        image.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        image.Stretch = Stretch.Uniform;

        // Added to imageHost after the frame, so it renders above the image at the bottom-right.
        var badge = new Border();
        imageHost.Children.Add(badge);
        badge.Bind(Visual.IsVisibleProperty, new Binding("HasBadge"));
        badge.HorizontalAlignment = HorizontalAlignment.Right;
        badge.VerticalAlignment = VerticalAlignment.Bottom;
        badge.Background = new SolidColorBrush(Color.Parse("#DD3B82F6"));
        badge.CornerRadius = new CornerRadius(4, 0, 8, 0);
        badge.Padding = new Thickness(5, 2, 5, 2);
        badge.IsHitTestVisible = false;

        var badgeText = new TextBlock();
        badge.Child = badgeText;
        badgeText.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
        badgeText.FontSize = 8;
        badgeText.Foreground = Brushes.White;
        badgeText.FontWeight = FontWeight.Bold;

        var title = new TextBlock();
        card.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        title.FontSize = 10;
        title.FontWeight = FontWeight.SemiBold;
        title.Foreground = new SolidColorBrush(Color.Parse("#DDDDDD"));
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.MaxLines = 1;

        var artist = new TextBlock();
        card.Children.Add(artist);
        artist.Bind(TextBlock.TextProperty, new Binding("Artist") { StringFormat = "by {0}" });
        artist.FontSize = 9;
        artist.Foreground = new SolidColorBrush(Color.Parse("#2D9C8F"));
        artist.FontWeight = FontWeight.SemiBold;
        artist.TextTrimming = TextTrimming.CharacterEllipsis;
        artist.MaxLines = 1;
        artist.Bind(Visual.IsVisibleProperty, new Binding("Artist") { Converter = StringConverters.IsNotNullOrEmpty });

        var tags = new ItemsControl();
        card.Children.Add(tags);
        tags.Bind(ItemsControl.ItemsSourceProperty, new Binding("MpcTags"));
        tags.Bind(Visual.IsVisibleProperty, new Binding("HasTags"));
        // BuildTagsPanel runs once per tags control and returns a fresh panel each time.
        tags.ItemsPanel = new FuncTemplate<Panel>(BuildTagsPanel);
        tags.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildTagChip());

        return card;
    }

    private static Panel BuildTagsPanel()
    {
        return new WrapPanel { Orientation = Orientation.Horizontal };
    }

    // Small tag chip used on the art tiles.
    private static Control BuildTagChip()
    {
        var chip = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#2A1F4E")),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(4, 1, 4, 1),
            Margin = new Thickness(0, 0, 3, 2)
        };

        var text = new TextBlock();
        chip.Child = text;
        // Pathless binding: the chip displays the tag item itself.
        text.Bind(TextBlock.TextProperty, new Binding());
        text.FontSize = 7;
        text.Foreground = new SolidColorBrush(Color.Parse("#A78BFA"));
        text.FontWeight = FontWeight.SemiBold;

        return chip;
    }

    /// <summary>
    /// Backs the DetailTagsPanel resource used by the XAML detail view.
    /// </summary>
    private static Panel BuildDetailTagsPanel()
    {
        return new WrapPanel { Orientation = Orientation.Horizontal };
    }

    // Larger tag chip.
    private static Control BuildDetailTagChip()
    {
        // Bigger padding, spacing and font than the tile chips, sized for the detail view.
        var chip = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#2A2E3E")),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 0, 5, 4)
        };

        var text = new TextBlock();
        chip.Child = text;
        text.Bind(TextBlock.TextProperty, new Binding());
        text.FontSize = 12;
        text.Foreground = new SolidColorBrush(Color.Parse("#DDDDDD"));
        text.FontWeight = FontWeight.SemiBold;

        return chip;
    }

    /// <summary>
    /// Template for one group of cards: a collapsible section whose header shows Label and Count,
    /// and whose body is a wrapping ListBox of the group's Cards.
    /// </summary>
    private static Control BuildArtGroup()
    {
        var root = new Border
        {
            Margin = new Thickness(0, 0, 0, 8)
        };

        var expander = new Expander
        {
            Background = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF1A1E2E)),
            BorderBrush = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF2A2E3E)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(0)
        };
        // Expanded state comes from the group item, so collapsing one group does not affect the
        // others.
        expander.Bind(Expander.IsExpandedProperty, new Binding("IsExpanded"));
        root.Child = expander;

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };

        var title = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            Foreground = TitleForeground,
            VerticalAlignment = VerticalAlignment.Center
        };
        title.Bind(TextBlock.TextProperty, new Binding("Label"));
        header.Children.Add(title);

        var badge = new Border
        {
            Background = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF2A2E3E)),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 2, 8, 2)
        };
        header.Children.Add(badge);

        var count = new TextBlock
        {
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF888888)),
            FontWeight = FontWeight.SemiBold
        };
        count.Bind(TextBlock.TextProperty, new Binding("Count"));
        badge.Child = count;

        expander.Header = header;

        // The background's alpha byte is zero, so the list is transparent and the expander's
        // background shows through.
        var list = new ListBox
        {
            Background = new ImmutableSolidColorBrush(Color.FromUInt32(0x00FFFFFF)),
            Margin = new Thickness(4, 4, 4, 8),
            ItemsPanel = new FuncTemplate<Panel?>(BuildArtItemsPanel),
            ItemTemplate = new FuncDataTemplate<AltArtItem>((_, _) => BuildArtCard())
        };
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding("Cards"));
        // Inside the template the DataContext is the group, so the binding climbs to the Window
        // and binds to the view model's SelectedItem. That way all group lists share one
        // selection.
        list.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("DataContext.SelectedItem")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Window)
            },
            Converter = ChosenItemConverter.Instance
        });
        // With horizontal scrolling disabled, the WrapPanel gets a finite width and wraps. With
        // vertical scrolling disabled, the list grows to its full height instead of scrolling
        // inside the group.
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        expander.Content = list;

        return root;
    }

    // All the lists (each tab's, each group's) share the window's chosen item: a list that does not hold it
    // clears its own selection, and that "nothing" must not be sent back over the item chosen in another list.
    private sealed class ChosenItemConverter : IValueConverter
    {
        /// <summary>
        /// Stateless, so this single instance is shared by every binding and by the KeepChosenItem
        /// resource.
        /// </summary>
        public static readonly ChosenItemConverter Instance = new();
        /// <summary>
        /// Passes the view model's item to the list unchanged. A list that does not contain that
        /// item ends up with no selection, and ConvertBack then sees null.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => value;
        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
            value ?? BindingOperations.DoNothing;
    }

    private static Panel BuildArtItemsPanel()
    {
        var panel = new WrapPanel();
        // Orientation is set at Template priority instead of as a local value.
        panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        return panel;
    }
}
