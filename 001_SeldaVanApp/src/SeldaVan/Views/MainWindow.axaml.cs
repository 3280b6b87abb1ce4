using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using SeldaVan.App.Converters;
using SeldaVan.App.ViewModels;
using SeldaVan.Core.Models;
using SeldaVan.Core.Services;
using System;

namespace SeldaVan.App.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            AddViewResources();
            InitializeComponent();
        }

        private void AddViewResources()
        {
            var enumDescription = new EnumDescriptionConverter();

            Resources["ByteArrayToBitmap"] = new ByteArrayToBitmapConverter();
            Resources["InverseBool"] = new InverseBoolConverter();
            Resources["GreaterThanOne"] = new GreaterThanOneConverter();
            Resources["Dim"] = new DimConverter();
            Resources["EnumDescription"] = enumDescription;

            Resources["EnumDescriptionTemplate"] = new FuncDataTemplate<object>((_, _) => new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding { Converter = enumDescription }
            });

            Resources["CanvasItemsPanel"] = new FuncTemplate<Panel?>(() => new Canvas());
        }

        private ContextMenu BuildCardContextMenu(MainViewModel vm, EditableCard card, bool isPro)
        {
            var menu = new ContextMenu();
            var items = new System.Collections.Generic.List<object>();

            var duplicate = new MenuItem { Header = "Duplicate" };
            duplicate.Click += (_, _) => vm.DuplicateCardCommand.Execute(card);
            items.Add(duplicate);

            var remove = new MenuItem { Header = "Remove" };
            remove.Click += (_, _) => vm.RemoveCardCommand.Execute(card);
            items.Add(remove);

            var rotateRight = new MenuItem { Header = "Rotate Right" };
            rotateRight.Click += (_, _) => vm.RotateCardRightCommand.Execute(card);
            items.Add(rotateRight);

            var rotateLeft = new MenuItem { Header = "Rotate Left" };
            rotateLeft.Click += (_, _) => vm.RotateCardLeftCommand.Execute(card);
            items.Add(rotateLeft);

            var alternateArt = new MenuItem { Header = "Alternate Art..." };
            alternateArt.Click += async (_, _) => await vm.BrowseAlternateArtAsync(card, this);
            items.Add(alternateArt);

            var bleedMirror = new MenuItem { Header = "Mirror" };
            bleedMirror.Click += async (_, _) => await vm.ApplyBleedAsync(card, BleedGenerator.BleedMode.Mirror);
            var bleedBlur = new MenuItem { Header = "Blur" };
            bleedBlur.Click += async (_, _) => await vm.ApplyBleedAsync(card, BleedGenerator.BleedMode.Blur);
            var bleedSolid = new MenuItem { Header = "Solid Color" };
            bleedSolid.Click += async (_, _) => await vm.ApplyBleedAsync(card, BleedGenerator.BleedMode.SolidColor);
            var bleedStretch = new MenuItem { Header = "Stretch" };
            bleedStretch.Click += async (_, _) => await vm.ApplyBleedAsync(card, BleedGenerator.BleedMode.Stretch);
            items.Add(new MenuItem
            {
                Header = "Bleed",
                ItemsSource = new object[] { bleedMirror, bleedBlur, bleedSolid, bleedStretch }
            });

            var frameStyle = new MenuItem { Header = "Frame Style" };
            if (isPro)
            {
                var borderless = new MenuItem { Header = "Borderless" };
                borderless.Click += async (_, _) => await SafeStyleChangeAsync(vm, card, FrameStyle.Borderless);
                var fullArt = new MenuItem { Header = "Full Art" };
                fullArt.Click += async (_, _) => await SafeStyleChangeAsync(vm, card, FrameStyle.FullArt);
                var rounded = new MenuItem { Header = "Rounded" };
                rounded.Click += async (_, _) => await SafeStyleChangeAsync(vm, card, FrameStyle.Rounded);
                var standard = new MenuItem { Header = "Standard" };
                standard.Click += async (_, _) => await SafeStyleChangeAsync(vm, card, FrameStyle.Standard);
                frameStyle.ItemsSource = new object[] { borderless, fullArt, rounded, standard };
            }
            else
            {
                frameStyle.Click += async (_, _) => await ShowProUpsellAsync(vm);
            }
            items.Add(frameStyle);

            var revertStyle = new MenuItem { Header = "Revert Style" };
            revertStyle.Click += async (_, _) => await vm.RevertCardStyleAsync(card);
            items.Add(revertStyle);

            var upscale = new MenuItem { Header = "Upscale" };
            if (isPro)
                upscale.Click += (_, _) => vm.UpscaleCardCommand.Execute(card);
            else
                upscale.Click += async (_, _) => await ShowProUpsellAsync(vm);
            items.Add(upscale);

            var revert = new MenuItem { Header = "Revert" };
            revert.Click += (_, _) => vm.RevertCardCommand.Execute(card);
            items.Add(revert);

            var restoreSortOrder = new MenuItem { Header = "Restore Sort Order" };
            restoreSortOrder.Click += (_, _) => vm.RestoreSortOrderCommand.Execute(null);
            items.Add(restoreSortOrder);

            menu.ItemsSource = items;
            return menu;
        }
    }
}
