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
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldaVan.Core.Models;
using SeldaVan.Core.Services;
using ImageSharp = SixLabors.ImageSharp;

namespace SeldaVan.App.Views;

public partial class AlternateArtWindow : Window
{
    public AlternateArtWindow()
    {
        InitializeComponent();
    }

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

        var imageHost = new Panel();

        var imageFrame = new Border
        {
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            Height = 200,
            Background = new ImmutableSolidColorBrush(0xFF252535)
        };
        var image = new Image { Stretch = Stretch.Uniform };
        image.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        imageFrame.Child = image;
        imageHost.Children.Add(imageFrame);

        var badge = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Background = new ImmutableSolidColorBrush(0xDD3B82F6),
            CornerRadius = new CornerRadius(4, 0, 8, 0),
            Padding = new Thickness(5, 2, 5, 2),
            IsHitTestVisible = false
        };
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
            Foreground = new ImmutableSolidColorBrush(0xFFDDDDDD),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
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

        var tags = new ItemsControl();
        tags.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tags"));
        tags.Bind(Visual.IsVisibleProperty, new Binding("HasTags"));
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
        text.Bind(TextBlock.TextProperty, new Binding());
        chip.Child = text;
        return chip;
    }
}
