using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using SeldaVan.Core.Converter;
using SeldaVan.Core.Utilities;
using SeldaVan.Core.ViewModels;

namespace SeldaVan.App.Views;

public partial class MainWindow : Window
{
    private Control BuildSlotOverlay()
    {
        var slotOverlay = new Border
        {
            Name = "SlotOverlay",
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            BorderBrush = new ImmutableSolidColorBrush(0x00FFFFFF),
            BorderThickness = new Thickness(0.4),
            CornerRadius = new CornerRadius(0.5),
            Cursor = new Cursor(StandardCursorType.Hand)
        };

        var nameScope = new NameScope();
        nameScope.Register("SlotOverlay", slotOverlay);
        NameScope.SetNameScope(slotOverlay, nameScope);

        slotOverlay.Bind(Layoutable.WidthProperty, new Binding("Width"));
        slotOverlay.Bind(Layoutable.HeightProperty, new Binding("Height"));
        slotOverlay.Bind(Visual.OpacityProperty, new Binding("IsDimmed")
        {
            Converter = this.FindResource("DimOpacity") as IValueConverter
        });

        var panel = new Panel();
        slotOverlay.Child = panel;

        // Selection highlight
        var selectionBorder = new Border
        {
            Background = new ImmutableSolidColorBrush(0x302D9C8F),
            BorderBrush = new ImmutableSolidColorBrush(0xAA2D9C8F),
            BorderThickness = new Thickness(0.6),
            CornerRadius = new CornerRadius(0.5),
            IsHitTestVisible = false
        };
        selectionBorder.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        panel.Children.Add(selectionBorder);

        // Insert marker before the slot
        var insertBeforeMarker = new Border
        {
            Background = new ImmutableSolidColorBrush(0xDD2D9C8F),
            Width = 1,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Stretch,
            Margin = new Thickness(-0.5, 0.5, 0, 0.5),
            CornerRadius = new CornerRadius(0.5),
            IsHitTestVisible = false
        };
        insertBeforeMarker.Bind(Visual.IsVisibleProperty, new Binding("ShowInsertBefore"));
        panel.Children.Add(insertBeforeMarker);

        // Insert marker after the slot
        var insertAfterMarker = new Border
        {
            Background = new ImmutableSolidColorBrush(0xDD2D9C8F),
            Width = 1,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Stretch,
            Margin = new Thickness(0, 0.5, -0.5, 0.5),
            CornerRadius = new CornerRadius(0.5),
            IsHitTestVisible = false
        };
        insertAfterMarker.Bind(Visual.IsVisibleProperty, new Binding("ShowInsertAfter"));
        panel.Children.Add(insertAfterMarker);

        // Empty slot placeholder
        var emptySlotBorder = new Border
        {
            Background = new ImmutableSolidColorBrush(0x202D9C8F),
            BorderBrush = new ImmutableSolidColorBrush(0x662D9C8F),
            BorderThickness = new Thickness(0.5),
            CornerRadius = new CornerRadius(0.5),
            IsHitTestVisible = false
        };
        emptySlotBorder.Bind(Visual.IsVisibleProperty, new Binding("IsEmpty"));
        emptySlotBorder.Child = new TextBlock
        {
            Text = "+",
            FontSize = 8,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0x662D9C8F),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.Children.Add(emptySlotBorder);

        // Cut guide frame
        var cutGuideBorder = new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0xFF222A38),
            BorderThickness = new Thickness(0.3),
            CornerRadius = new CornerRadius(0.5),
            Margin = new Thickness(0.5),
            IsHitTestVisible = false
        };
        cutGuideBorder.Bind(Visual.IsVisibleProperty, new Binding("ShowCutGuide"));
        panel.Children.Add(cutGuideBorder);

        // Hover frame
        var hoverBorder = new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0x882D9C8F),
            BorderThickness = new Thickness(0.6),
            CornerRadius = new CornerRadius(0.5),
            Margin = new Thickness(0.3),
            IsHitTestVisible = false
        };
        hoverBorder.Bind(Visual.IsVisibleProperty, new Binding("IsHovered"));
        panel.Children.Add(hoverBorder);

        // Copy count badge
        var copyBadge = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Background = new ImmutableSolidColorBrush(0xDD2D9C8F),
            CornerRadius = new CornerRadius(0, 0.5, 0, 1),
            Padding = new Thickness(1.5, 0.5, 1.5, 0.5),
            Margin = new Thickness(0),
            IsHitTestVisible = false
        };
        copyBadge.Bind(Visual.IsVisibleProperty, new Binding("HasMultipleCopies"));
        copyBadge.Child = new TextBlock
        {
            Text = "4×",
            FontSize = 3.5,
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            FontWeight = FontWeight.Bold
        };
        panel.Children.Add(copyBadge);

        return slotOverlay;
    }
}
