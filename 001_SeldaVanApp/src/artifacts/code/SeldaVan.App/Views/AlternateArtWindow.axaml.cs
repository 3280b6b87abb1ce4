using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using SeldaVan.App.ViewModels;

namespace SeldaVan.App.Views;

public partial class AlternateArtWindow : Window
{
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
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFDDDDDD)),
            VerticalAlignment = VerticalAlignment.Center
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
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
        count.Bind(TextBlock.TextProperty, new Binding("CountText"));
        badge.Child = count;

        expander.Header = header;

        var list = new ListBox
        {
            Background = new ImmutableSolidColorBrush(Color.FromUInt32(0x00FFFFFF)),
            Margin = new Thickness(4, 4, 4, 8),
            ItemsPanel = new FuncTemplate<Panel?>(BuildArtItemsPanel),
            ItemTemplate = new FuncDataTemplate<AltArtItem>((_, _) => BuildAltArtItem())
        };
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
        list.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("DataContext.SelectedItem")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Window)
            }
        });
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        expander.Content = list;

        return root;
    }

    private static Panel BuildArtItemsPanel()
    {
        var panel = new WrapPanel();
        panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        return panel;
    }
}
