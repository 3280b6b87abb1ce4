using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SeldaVan.App.Services;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldaVan.Core.Models;
using System.Net.Http;

namespace SeldaVan.App.Views;

public partial class AlternateArtWindow : Window
{
    // Tile shown for one alternate art option.
    private static Control BuildArtCard()
    {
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
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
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
        tags.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tags"));
        tags.Bind(Visual.IsVisibleProperty, new Binding("HasTags"));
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
        text.Bind(TextBlock.TextProperty, new Binding());
        text.FontSize = 7;
        text.Foreground = new SolidColorBrush(Color.Parse("#A78BFA"));
        text.FontWeight = FontWeight.SemiBold;

        return chip;
    }

    private static Panel BuildDetailTagsPanel()
    {
        return new WrapPanel { Orientation = Orientation.Horizontal };
    }

    // Larger tag chip.
    private static Control BuildDetailTagChip()
    {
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
}
