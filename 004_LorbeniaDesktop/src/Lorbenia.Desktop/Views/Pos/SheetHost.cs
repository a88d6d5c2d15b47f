/*
 * Builds, in code rather than markup, the price-change panel for a sheet inside SheetHost, with
 * every visible value and command wired by compiled bindings to a PriceSheetViewModel.
 * BuildPriceSheet stacks a title, the item name, the current-price line, a money text box for the
 * new price, a list of reasons plus an optional free-text reason, an error line, and a reset and
 * save button row. The code holds no state of its own: it reads the view model through static
 * getter lambdas, and writes back only through the two text boxes that supply setters.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Lorbenia.Core.Pos;
using Lorbenia.Desktop.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.Views.Pos;

public partial class SheetHost : UserControl
{
    /// <summary>
    /// Konten ganti-harga di dalam BottomSheet: pilih satuan (kalau ada), ketik harga baru,
    /// alasan → Simpan.
    /// </summary>
    private static Control BuildPriceSheet()
    {
        // Each binding is built the same way: a ClrPropertyInfo with a static getter that casts
        // the target to PriceSheetViewModel, so the DataContext reaching these controls is assumed
        // to be that type. A null setter makes the path read-only; only NewPriceText and
        // CustomReason pass a setter, so only those two text boxes can push typed text back into
        // the view model. The free-text reason box is capped at 120 characters and shown only
        // while IsOtherReason is true. The error line binds Error twice, once as text and once
        // through IsNotNullOrEmpty, so it is hidden whenever Error is null or an empty string.
        return new StackPanel
        {
            Spacing = 14,
            Children =
            {
                new TextBlock { Classes = { "h2" } }.Loc("price.title"),
                new TextBlock
                {
                    Classes = { "body", "muted" },
                    [!TextBlock.TextProperty] = new CompiledBindingExtension(
                        new CompiledBindingPathBuilder().Property(
                            new ClrPropertyInfo(
                                nameof(PriceSheetViewModel.Name),
                                static target => ((PriceSheetViewModel)target).Name,
                                null,
                                typeof(string)),
                            PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()),
                    TextWrapping = TextWrapping.Wrap
                },
                new TextBlock
                {
                    Classes = { "caption" },
                    [!TextBlock.TextProperty] = new CompiledBindingExtension(
                        new CompiledBindingPathBuilder().Property(
                            new ClrPropertyInfo(
                                nameof(PriceSheetViewModel.CurrentLine),
                                static target => ((PriceSheetViewModel)target).CurrentLine,
                                null,
                                typeof(string)),
                            PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build())
                },
                new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        new TextBlock { Classes = { "label" } }.Loc("price.new"),
                        new TextBox
                        {
                            [!TextBox.TextProperty] = new CompiledBindingExtension(
                                new CompiledBindingPathBuilder().Property(
                                    new ClrPropertyInfo(
                                        nameof(PriceSheetViewModel.NewPriceText),
                                        static target => ((PriceSheetViewModel)target).NewPriceText,
                                        static (target, value) => ((PriceSheetViewModel)target).NewPriceText = (string)value!,
                                        typeof(string)),
                                    PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()),
                            PlaceholderText = "0"
                        }.AsMoney()
                    }
                },
                new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        new TextBlock { Classes = { "label" } }.Loc("price.reason"),
                        new ItemsControl
                        {
                            [!ItemsControl.ItemsSourceProperty] = new CompiledBindingExtension(
                                new CompiledBindingPathBuilder().Property(
                                    new ClrPropertyInfo(
                                        nameof(PriceSheetViewModel.Reasons),
                                        static target => ((PriceSheetViewModel)target).Reasons,
                                        null,
                                        typeof(System.Collections.IEnumerable)),
                                    PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()),
                            ItemsPanel = new FuncTemplate<Panel?>(BuildChoicePanel),
                            ItemTemplate = new FuncDataTemplate<UnitChoice>((_, _) => BuildChoiceItem())
                        },
                        new TextBox
                        {
                            [!TextBox.TextProperty] = new CompiledBindingExtension(
                                new CompiledBindingPathBuilder().Property(
                                    new ClrPropertyInfo(
                                        nameof(PriceSheetViewModel.CustomReason),
                                        static target => ((PriceSheetViewModel)target).CustomReason,
                                        static (target, value) => ((PriceSheetViewModel)target).CustomReason = (string)value!,
                                        typeof(string)),
                                    PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()),
                            MaxLength = 120,
                            [!TextBox.PlaceholderTextProperty] = new T("price.other.hint"),
                            [!IsVisibleProperty] = new CompiledBindingExtension(
                                new CompiledBindingPathBuilder().Property(
                                    new ClrPropertyInfo(
                                        nameof(PriceSheetViewModel.IsOtherReason),
                                        static target => ((PriceSheetViewModel)target).IsOtherReason,
                                        null,
                                        typeof(bool)),
                                    PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build())
                        }
                    }
                },
                new TextBlock
                {
                    Classes = { "error" },
                    [!TextBlock.TextProperty] = new CompiledBindingExtension(
                        new CompiledBindingPathBuilder().Property(
                            new ClrPropertyInfo(
                                nameof(PriceSheetViewModel.Error),
                                static target => ((PriceSheetViewModel)target).Error,
                                null,
                                typeof(string)),
                            PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()),
                    [!IsVisibleProperty] = new CompiledBindingExtension(
                        new CompiledBindingPathBuilder().Property(
                            new ClrPropertyInfo(
                                nameof(PriceSheetViewModel.Error),
                                static target => ((PriceSheetViewModel)target).Error,
                                null,
                                typeof(string)),
                            PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()) { Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty! }
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    Children =
                    {
                        new Button
                        {
                            // This reset button sits in the grid's first column, which is Auto and
                            // sized to the button, because no column is set on it. It runs
                            // ClearCommand and is shown only while CanClear is true; when it is
                            // hidden, the Auto column collapses to zero width. The save button is
                            // placed in the star column with At(1) and stretches across the
                            // remaining width, and its 12-pixel left margin keeps it apart from
                            // the reset button. SaveCommand is typed as IAsyncRelayCommand, so
                            // saving runs as an async command.
                            Classes = { "ghost" },
                            [!Button.CommandProperty] = new CompiledBindingExtension(
                                new CompiledBindingPathBuilder().Property(
                                    new ClrPropertyInfo(
                                        nameof(PriceSheetViewModel.ClearCommand),
                                        static target => ((PriceSheetViewModel)target).ClearCommand,
                                        null,
                                        typeof(IRelayCommand)),
                                    PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()),
                            [!IsVisibleProperty] = new CompiledBindingExtension(
                                new CompiledBindingPathBuilder().Property(
                                    new ClrPropertyInfo(
                                        nameof(PriceSheetViewModel.CanClear),
                                        static target => ((PriceSheetViewModel)target).CanClear,
                                        null,
                                        typeof(bool)),
                                    PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build())
                        }
                            .Loc("price.reset"),
                        new Button
                        {
                            Classes = { "primary", "lg" },
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            Margin = new Thickness(12, 0, 0, 0),
                            [!Button.CommandProperty] = new CompiledBindingExtension(
                                new CompiledBindingPathBuilder().Property(
                                    new ClrPropertyInfo(
                                        nameof(PriceSheetViewModel.SaveCommand),
                                        static target => ((PriceSheetViewModel)target).SaveCommand,
                                        null,
                                        typeof(IAsyncRelayCommand)),
                                    PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build())
                        }
                            .Default()
                            .At(1)
                            .Loc("pos.save")
                    }
                }
            }
        };
    }
}
