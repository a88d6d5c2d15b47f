/*
 * Builds the labels page in code: a template editor, a live preview with sample fields and a
 * product search with print actions, all bound by path to the inherited data context.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Lorbenia.Core;
using Lorbenia.Driver.ViewModels;
using Lorbenia.Hardware;

namespace Lorbenia.Driver.Views;

public partial class LabelsView : UserControl
{
    static void InitializeComponent(IServiceProvider provider, LabelsView rootObject)
    {
        var page = new StackPanel
        {
            Spacing = 20,
            Margin = new Thickness(28, 12, 28, 28),
            MaxWidth = 1040
        };
        rootObject.Content = new ScrollViewer { Content = page };

        var header = new StackPanel { Spacing = 4 };
        page.Children.Add(header);

        var title = new TextBlock { Classes = { "h2" } };
        header.Children.Add(title);
        Localize(provider, title, TextBlock.TextProperty, "driver.label.title");

        var hint = new TextBlock { Classes = { "body", "muted" } };
        header.Children.Add(hint);
        Localize(provider, hint, TextBlock.TextProperty, "driver.label.hint");

        var editorGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,20,360") };
        page.Children.Add(editorGrid);

        // Template editor card
        var editorCard = new Border { Classes = { "card" } };
        editorGrid.Children.Add(editorCard);
        var editor = new StackPanel { Spacing = 16 };
        editorCard.Child = editor;

        var templateRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,Auto,8,Auto") };
        editor.Children.Add(templateRow);

        var templateCombo = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = new FuncDataTemplate<LabelTemplate>((_, _) => (Control)XamlClosure_5.Build_1(provider))
        };
        templateRow.Children.Add(templateCombo);
        templateCombo.Bind(ItemsControl.ItemsSourceProperty, new Binding("Templates"));
        templateCombo.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedDraftTemplate"));

        var newButton = new Button { Classes = { "secondary" } };
        Grid.SetColumn(newButton, 2);
        templateRow.Children.Add(newButton);
        newButton.Bind(Button.CommandProperty, new Binding("NewTemplateCommand"));
        Localize(provider, newButton, ContentControl.ContentProperty, "driver.label.new");

        var saveButton = new Button { Classes = { "primary" } };
        Grid.SetColumn(saveButton, 4);
        templateRow.Children.Add(saveButton);
        saveButton.Bind(Button.CommandProperty, new Binding("SaveTemplateCommand"));
        Localize(provider, saveButton, ContentControl.ContentProperty, "driver.label.save");

        var presets = new StackPanel { Spacing = 6 };
        editor.Children.Add(presets);

        var presetsLabel = new TextBlock { Classes = { "label" } };
        presets.Children.Add(presetsLabel);
        Localize(provider, presetsLabel, TextBlock.TextProperty, "driver.label.presets");

        var presetItems = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)XamlClosure_5.Build_2(provider)),
            ItemTemplate = new FuncDataTemplate<Choice>((_, _) => (Control)XamlClosure_5.Build_3(provider))
        };
        presets.Children.Add(presetItems);
        presetItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("Draft.PlaceHolders"));

        var sizeGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,12,*,12,*,12,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        editor.Children.Add(sizeGrid);

        var nameLabel = new TextBlock { Classes = { "label" } };
        sizeGrid.Children.Add(nameLabel);
        Localize(provider, nameLabel, TextBlock.TextProperty, "driver.label.name");

        var widthLabel = new TextBlock { Classes = { "label" } };
        Grid.SetColumn(widthLabel, 2);
        sizeGrid.Children.Add(widthLabel);
        Localize(provider, widthLabel, TextBlock.TextProperty, "driver.label.width");

        var heightLabel = new TextBlock { Classes = { "label" } };
        Grid.SetColumn(heightLabel, 4);
        sizeGrid.Children.Add(heightLabel);
        Localize(provider, heightLabel, TextBlock.TextProperty, "driver.label.height");

        var gapLabel = new TextBlock { Classes = { "label" } };
        Grid.SetColumn(gapLabel, 6);
        sizeGrid.Children.Add(gapLabel);
        Localize(provider, gapLabel, TextBlock.TextProperty, "driver.label.gap");

        var nameBox = new TextBox { MaxLength = 40 };
        Grid.SetRow(nameBox, 1);
        sizeGrid.Children.Add(nameBox);
        nameBox.Bind(TextBox.TextProperty, new Binding("Draft.Name"));
        var saveKey = new KeyBinding { Gesture = KeyGesture.Parse("Enter") };
        saveKey.Bind(KeyBinding.CommandProperty, new Binding("SaveTemplateCommand"), nameBox);
        nameBox.KeyBindings.Add(saveKey);

        var widthBox = new NumericUpDown
        {
            ShowButtonSpinner = false,
            Minimum = 10m,
            Maximum = 200m,
            Increment = 1m,
            FormatString = "0.#"
        };
        Grid.SetRow(widthBox, 1);
        Grid.SetColumn(widthBox, 2);
        sizeGrid.Children.Add(widthBox);
        widthBox.Bind(NumericUpDown.ValueProperty, new Binding("Draft.WidthMm"));

        var heightBox = new NumericUpDown
        {
            ShowButtonSpinner = false,
            Minimum = 8m,
            Maximum = 300m,
            Increment = 1m,
            FormatString = "0.#"
        };
        Grid.SetRow(heightBox, 1);
        Grid.SetColumn(heightBox, 4);
        sizeGrid.Children.Add(heightBox);
        heightBox.Bind(NumericUpDown.ValueProperty, new Binding("Draft.HeightMm"));

        var gapBox = new NumericUpDown
        {
            ShowButtonSpinner = false,
            Minimum = 0m,
            Maximum = 20m,
            Increment = 0.5m,
            FormatString = "0.#"
        };
        Grid.SetRow(gapBox, 1);
        Grid.SetColumn(gapBox, 6);
        sizeGrid.Children.Add(gapBox);
        gapBox.Bind(NumericUpDown.ValueProperty, new Binding("Draft.GapMm"));

        var optionsGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,12,Auto,12,Auto")
        };
        editor.Children.Add(optionsGrid);

        var columnsLabel = new TextBlock { Classes = { "label" }, VerticalAlignment = VerticalAlignment.Center };
        optionsGrid.Children.Add(columnsLabel);
        Localize(provider, columnsLabel, TextBlock.TextProperty, "driver.label.columns");

        var columnsList = new ListBox
        {
            Classes = { "segmented" },
            SelectedValueBinding = new Binding("Value"),
            ItemTemplate = new FuncDataTemplate<Choice>((_, _) => (Control)XamlClosure_5.Build_4(provider))
        };
        Grid.SetColumn(columnsList, 1);
        optionsGrid.Children.Add(columnsList);
        columnsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("ColumnChoices"));
        columnsList.Bind(ListBox.SelectedValueProperty, new Binding("DraftColumnsValue"));

        var dpiLabel = new TextBlock { Classes = { "label" }, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(dpiLabel, 2);
        optionsGrid.Children.Add(dpiLabel);
        Localize(provider, dpiLabel, TextBlock.TextProperty, "driver.label.dpi");

        var dpiList = new ListBox
        {
            Classes = { "segmented" },
            SelectedValueBinding = new Binding("Value"),
            ItemTemplate = new FuncDataTemplate<Choice>((_, _) => (Control)XamlClosure_5.Build_5(provider))
        };
        Grid.SetRow(dpiList, 2);
        Grid.SetColumn(dpiList, 1);
        optionsGrid.Children.Add(dpiList);
        dpiList.Bind(ItemsControl.ItemsSourceProperty, new Binding("DpiChoices"));
        dpiList.Bind(ListBox.SelectedValueProperty, new Binding("DraftDpiValue"));

        var languageLabel = new TextBlock { Classes = { "label" }, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(languageLabel, 4);
        optionsGrid.Children.Add(languageLabel);
        Localize(provider, languageLabel, TextBlock.TextProperty, "driver.label.language");

        var languageList = new ListBox
        {
            Classes = { "segmented" },
            SelectedValueBinding = new Binding("Value"),
            ItemTemplate = new FuncDataTemplate<Choice>((_, _) => (Control)XamlClosure_5.Build_6(provider))
        };
        Grid.SetRow(languageList, 4);
        Grid.SetColumn(languageList, 1);
        optionsGrid.Children.Add(languageList);
        languageList.Bind(ItemsControl.ItemsSourceProperty, new Binding("LanguageChoices"));
        languageList.Bind(ListBox.SelectedValueProperty, new Binding("DraftLanguageValue"));

        editor.Children.Add(new Border { Classes = { "divider" } });

        var elementsSection = new StackPanel { Spacing = 10 };
        editor.Children.Add(elementsSection);

        var elementsTitle = new TextBlock { Classes = { "h3" } };
        elementsSection.Children.Add(elementsTitle);
        Localize(provider, elementsTitle, TextBlock.TextProperty, "driver.label.elements");

        var elementButtons = new WrapPanel();
        elementsSection.Children.Add(elementButtons);
        foreach (var kind in new[] { "name", "price", "barcode", "qr", "text" })
        {
            var addButton = new Button
            {
                Classes = { "secondary" },
                Margin = new Thickness(0, 0, 8, 8),
                CommandParameter = kind
            };
            elementButtons.Children.Add(addButton);
            addButton.Bind(Button.CommandProperty, new Binding("AddElementCommand"));
            Localize(provider, addButton, ContentControl.ContentProperty, "driver.el." + kind);
        }

        var elementItems = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)XamlClosure_5.Build_7(provider)),
            ItemTemplate = new FuncDataTemplate<ElementDraft>((_, _) => (Control)XamlClosure_5.Build_8(provider))
        };
        editor.Children.Add(elementItems);
        elementItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("ElementDrafts"));

        var editorActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        editor.Children.Add(editorActions);

        var defaultButton = new Button { Classes = { "secondary" } };
        editorActions.Children.Add(defaultButton);
        defaultButton.Bind(Button.CommandProperty, new Binding("ResetDraftFromSelectedTemplateCommand"));
        defaultButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
        Localize(provider, defaultButton, ContentControl.ContentProperty, "driver.label.default");

        var deleteButton = new Button { Classes = { "danger" } };
        editorActions.Children.Add(deleteButton);
        deleteButton.Bind(Button.CommandProperty, new Binding("DeleteSelectedElementCommand"));
        Localize(provider, deleteButton, ContentControl.ContentProperty, "driver.label.delete");

        // Preview column
        var previewColumn = new StackPanel { Spacing = 20 };
        Grid.SetColumn(previewColumn, 2);
        editorGrid.Children.Add(previewColumn);

        var previewCard = new Border { Classes = { "card" } };
        previewColumn.Children.Add(previewCard);
        var preview = new StackPanel { Spacing = 12 };
        previewCard.Child = preview;

        var previewTitle = new TextBlock { Classes = { "h3" } };
        preview.Children.Add(previewTitle);
        Localize(provider, previewTitle, TextBlock.TextProperty, "driver.label.preview");

        var previewFrame = new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12),
            Height = 230
        };
        preview.Children.Add(previewFrame);
        previewFrame.Bind(Border.BackgroundProperty, previewFrame.GetResourceObservable("BkInset"));

        var labelPreview = new LabelPreview();
        previewFrame.Child = labelPreview;
        labelPreview.Bind(LabelPreview.TemplateProperty, new Binding("SelectedDraftTemplate.Template"));
        labelPreview.Bind(LabelPreview.SampleProperty, new Binding("SampleLabel"));

        var sampleLabel = new TextBlock { Classes = { "label" } };
        preview.Children.Add(sampleLabel);
        Localize(provider, sampleLabel, TextBlock.TextProperty, "driver.label.sample");

        var sampleNameBox = new TextBox { MaxLength = 80 };
        preview.Children.Add(sampleNameBox);
        sampleNameBox.Bind(TextBox.TextProperty, new Binding("SampleLabel.Name"));

        var sampleGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*") };
        preview.Children.Add(sampleGrid);

        var sampleCodeBox = new TextBox { MaxLength = 32 };
        sampleGrid.Children.Add(sampleCodeBox);
        sampleCodeBox.Bind(TextBox.TextProperty, new Binding("SampleLabel.Code"));
        Localize(provider, sampleCodeBox, TextBox.PlaceholderTextProperty, "driver.label.code");

        var samplePriceBox = new NumericUpDown
        {
            ShowButtonSpinner = false,
            Minimum = 0m,
            Maximum = 999999999m,
            Increment = 1000m,
            FormatString = "0.##"
        };
        Grid.SetColumn(samplePriceBox, 2);
        sampleGrid.Children.Add(samplePriceBox);
        samplePriceBox.Bind(NumericUpDown.ValueProperty, new Binding("SampleLabel.Price"));

        var sampleError = new TextBlock { Classes = { "error" } };
        preview.Children.Add(sampleError);
        sampleError.Bind(TextBlock.TextProperty, new Binding("SampleError"));
        sampleError.Bind(Visual.IsVisibleProperty, new Binding("SampleError") { Converter = StringConverters.IsNotNullOrEmpty });

        var printSampleButton = new Button { Classes = { "secondary" } };
        preview.Children.Add(printSampleButton);
        printSampleButton.Bind(Button.CommandProperty, new Binding("PrintSampleCommand"));
        printSampleButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
        Localize(provider, printSampleButton, ContentControl.ContentProperty, "driver.label.printsample");

        // Products card
        var productsCard = new Border { Classes = { "card" } };
        page.Children.Add(productsCard);
        var products = new StackPanel { Spacing = 14 };
        productsCard.Child = products;

        var productsHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        products.Children.Add(productsHeader);

        var tile = new Border { Classes = { "tile" } };
        productsHeader.Children.Add(tile);
        var magnifier = new PathIcon();
        tile.Child = magnifier;
        magnifier.Bind(PathIcon.DataProperty, magnifier.GetResourceObservable("Icon.Magnifier"));

        var productsTitles = new StackPanel
        {
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(productsTitles, 1);
        productsHeader.Children.Add(productsTitles);

        var productsTitle = new TextBlock { Classes = { "h3" } };
        productsTitles.Children.Add(productsTitle);
        Localize(provider, productsTitle, TextBlock.TextProperty, "driver.label.products");

        var productsHint = new TextBlock { Classes = { "caption" } };
        productsTitles.Children.Add(productsHint);
        Localize(provider, productsHint, TextBlock.TextProperty, "driver.label.products.hint");

        var searchRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,Auto") };
        products.Children.Add(searchRow);

        var searchBox = new TextBox();
        searchRow.Children.Add(searchBox);
        searchBox.Bind(TextBox.TextProperty, new Binding("SearchText"));
        Localize(provider, searchBox, TextBox.PlaceholderTextProperty, "driver.label.search");
        var searchKey = new KeyBinding { Gesture = KeyGesture.Parse("Enter") };
        searchKey.Bind(KeyBinding.CommandProperty, new Binding("SearchCommand"), searchBox);
        searchBox.KeyBindings.Add(searchKey);

        var findButton = new Button { Classes = { "primary" } };
        Grid.SetColumn(findButton, 2);
        searchRow.Children.Add(findButton);
        findButton.Bind(Button.CommandProperty, new Binding("SearchCommand"));
        findButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
        Localize(provider, findButton, ContentControl.ContentProperty, "driver.label.find");

        var resultItems = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ProductRow>((_, _) => (Control)XamlClosure_5.Build_11(provider))
        };
        products.Children.Add(resultItems);
        resultItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("SearchResults"));

        var actionsRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,12,Auto") };
        products.Children.Add(actionsRow);
        actionsRow.IsVisible = true;

        var info = new TextBlock { Classes = { "caption" }, VerticalAlignment = VerticalAlignment.Center };
        actionsRow.Children.Add(info);
        info.Bind(TextBlock.TextProperty, new Binding("Info"));

        var moreButton = new Button { Classes = { "secondary" } };
        Grid.SetColumn(moreButton, 1);
        actionsRow.Children.Add(moreButton);
        moreButton.Bind(Button.CommandProperty, new Binding("LookupProductCommand"));
        moreButton.Bind(Visual.IsVisibleProperty, new Binding("HasNoProducts"));
        moreButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
        Localize(provider, moreButton, ContentControl.ContentProperty, "driver.label.more");

        var printButton = new Button { Classes = { "primary" } };
        Grid.SetColumn(printButton, 3);
        actionsRow.Children.Add(printButton);
        printButton.Bind(Button.CommandProperty, new Binding("PrintLabelsCommand"));
        printButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
        Localize(provider, printButton, ContentControl.ContentProperty, "driver.label.print");

        var status = new TextBlock { Classes = { "body" } };
        products.Children.Add(status);
        status.Bind(TextBlock.TextProperty, new Binding("Status"));
        status.Bind(TextBlock.ForegroundProperty, status.GetResourceObservable("BkMuted"));
        status.Bind(Visual.IsVisibleProperty, new Binding("Status") { Converter = StringConverters.IsNotNullOrEmpty });

        var nameScope = new NameScope();
        NameScope.SetNameScope(rootObject, nameScope);
        nameScope.Complete();
    }

    private static void Localize(IServiceProvider provider, AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // A BindingBase result is bound to the property; any other value is set once.
        object value = new T(key).ProvideValue(provider);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
