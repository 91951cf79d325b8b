/*
 * Builds one device row's controls in code and binds each by property path to the row's data
 * context, so the same builder serves every device item. Content sits in a nine-column Grid whose
 * fixed-width columns keep cells lined up from row to row. The attach, request and detach buttons
 * all come from CreateActionButton, which places them in one shared column with their own
 * visibility and command bindings. Each button pairs a label with a CreateSpinner arc in an
 * overlay Panel, and a busy flag bound with opposite values swaps the two.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Fennefen.Gui.Localization;
using Fennefen.Gui.Models;
using Fennefen.Gui.Services;
using Fennefen.Gui.ViewModels;
using System;
using System.ComponentModel;
using Path = Avalonia.Controls.Shapes.Path;

namespace Fennefen.Gui.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Path data shared by every spinner built in CreateSpinner; it is parsed again on each call,
    /// so every spinner gets its own Geometry instance.
    /// </summary>
    private const string SpinnerGeometry = "M12 3 A 9 9 0 1 1 3 12";

    /// <summary>
    /// Builds one row of the device list: port, icon, status dot, name with tags,
    /// reset button, auto-attach toggle and the attach / request / detach buttons.
    /// </summary>
    private Border BuildDeviceRow()
    {
        // A Transparent background, unlike a null one, makes the whole row area hit-testable. The
        // bottom-only border draws a single divider under each row, so stacked rows do not double
        // their lines.
        var row = new Border
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(8, 6, 8, 6),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Binding through DynamicResourceExtension instead of setting a fixed brush lets the
        // divider colour follow theme resource changes while the row is on screen; every themed
        // brush below uses the same pattern.
        row.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderSubtle"));

        // Column 0 holds the port (18), 1 the icon (20), 2 the status dot and 3 the name block
        // (Auto). Column 4 is a star column that takes the leftover width and pushes the later
        // columns to the right edge. Column 6 holds reset (26), 7 auto-attach and 8 the action
        // buttons.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("18,20,Auto,Auto,*,Auto,26,Auto,Auto")
        };
        row.Child = grid;

        // Port number
        var port = new TextBlock
        {
            Classes = { "xs", "medium" },
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(port, 0);
        port.Bind(TextBlock.TextProperty, new Binding("PortNumberDisplay"));
        // Hiding the port text leaves column 0 at its fixed 18 width, so rows without a port
        // number stay aligned with rows that have one.
        port.Bind(Visual.IsVisibleProperty, new Binding("HasPortNumber"));
        port.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
        SetLocalized(port, ToolTip.TipProperty, "Main_PortTip");
        grid.Children.Add(port);

        // Device icon
        var icon = new Border
        {
            Background = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(icon, 1);
        // The tooltip sits on the Border rather than the Path, and the Border's transparent
        // background gives it a hit-testable area around the 16×16 icon.
        icon.Bind(ToolTip.TipProperty, new Binding("DetailsTooltip"));
        var iconPath = new Path
        {
            StrokeThickness = 1.8,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Stretch = Stretch.Uniform,
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // The item's IconPath goes through the IconGeometry converter to become the Path's
        // geometry; Uniform stretch scales it into 16×16.
        iconPath.Bind(Path.DataProperty, new Binding("IconPath") { Converter = IconGeometry });
        iconPath.Bind(Shape.StrokeProperty, new DynamicResourceExtension("TextSecondary"));
        icon.Child = iconPath;
        grid.Children.Add(icon);

        // Status dot
        var dot = new Ellipse
        {
            Width = 6,
            Height = 6,
            Margin = new Thickness(10, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(dot, 2);
        // Attached and its negation drive two style classes, so once Attached resolves, the dot
        // carries exactly one of "attached" or "available". The two local styles below map those
        // classes to the success and neutral fills.
        dot.BindClass("attached", new Binding("Attached"), null);
        dot.BindClass("available", new Binding("!Attached"), null);
        dot.Styles.Add(new Style(x => x.OfType<Ellipse>().Class("attached"))
        {
            Setters = { new Setter(Shape.FillProperty, new DynamicResourceExtension("StatusSuccess")) }
        });
        dot.Styles.Add(new Style(x => x.OfType<Ellipse>().Class("available"))
        {
            Setters = { new Setter(Shape.FillProperty, new DynamicResourceExtension("StatusNeutral")) }
        });
        grid.Children.Add(dot);

        // Name, prefill, tags and status
        var info = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(info, 3);

        var name = new TextBlock
        {
            Classes = { "sm", "semibold" },
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        info.Children.Add(name);

        // Padding, MinWidth and MinHeight are zeroed so theme defaults cannot grow the button past
        // its fixed 22×22. The icon inside uses a fixed fill rather than a theme brush.
        var prefill = new Button
        {
            Padding = new Thickness(0),
            MinHeight = 0,
            MinWidth = 0,
            Width = 22,
            Height = 22,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = new Path
            {
                Data = Geometry.Parse("M12 12c2 -2.96 0 -7 -1 -8c0 3.038 -1.773 4.741 -3 6c-1.226 1.26 -2 3.24 -2 5a6 6 0 1 0 12 0c0 -1.532 -1.056 -3.94 -2 -5c-1.786 3 -2.791 3 -4 2z"),
                Fill = new SolidColorBrush(Color.FromUInt32(0xFFF97316)),
                Stretch = Stretch.Uniform,
                Width = 13,
                Height = 13,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        prefill.Bind(Visual.IsVisibleProperty, new Binding("CanPrefillCache"));
        // Unlike the other buttons in the row, this one is wired to a Click handler instead of a
        // bound command. It shows only while CanPrefillCache is true.
        prefill.Click += OnPrefillCacheClick;
        SetLocalized(prefill, ToolTip.TipProperty, "Main_PrefillTip");
        info.Children.Add(prefill);

        // Tags render through the panel and item templates from BuildTagsPanelTemplate and
        // BuildTagTemplate, fed by TagList. HasTags hides the whole control when there is nothing
        // to show.
        var tags = new ItemsControl
        {
            VerticalAlignment = VerticalAlignment.Center,
            ItemsPanel = BuildTagsPanelTemplate(),
            ItemTemplate = BuildTagTemplate()
        };
        tags.Bind(ItemsControl.ItemsSourceProperty, new Binding("TagList"));
        tags.Bind(Visual.IsVisibleProperty, new Binding("HasTags"));
        info.Children.Add(tags);

        var status = new TextBlock
        {
            Classes = { "xs", "medium", "secondary" },
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        status.Bind(TextBlock.TextProperty, new Binding("InUseStatusText"));
        // Shows only when InUseRemotely is true and Attached is false. For a device that is
        // attached here, Attached being true makes the And false, so the text stays hidden even if
        // the device is also in use remotely.
        status.Bind(Visual.IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.And,
            Bindings = { new Binding("InUseRemotely"), new Binding("!Attached") }
        });
        info.Children.Add(status);
        grid.Children.Add(info);

        // Reset
        var reset = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
            Padding = new Thickness(4),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        };
        Grid.SetColumn(reset, 6);
        reset.Bind(Visual.IsVisibleProperty, new Binding("PowerResetAllowed"));
        reset.Bind(Button.CommandProperty, new Binding("PowerResetCommand"));
        SetLocalized(reset, ToolTip.TipProperty, "Main_ResetTip");
        var resetIcon = new Path
        {
            Width = 14,
            Height = 14,
            Stretch = Stretch.Uniform,
            StrokeThickness = 2,
            StrokeJoin = PenLineJoin.Round,
            StrokeLineCap = PenLineCap.Round,
            Data = Geometry.Parse("M20 11 A8.1 8.1 0 0 0 4.5 9 M4 5 L4 9 L8 9 M4 13 A8.1 8.1 0 0 0 19.5 15 M20 19 L20 15 L16 15")
        };
        // The icon and the spinner are bound to opposite values of IsResetting and overlaid in one
        // Panel, so while a reset runs the spinner takes the icon's place inside the same button.
        resetIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsResetting"));
        resetIcon.Bind(Shape.StrokeProperty, new DynamicResourceExtension("TextSecondary"));
        var resetContent = new Panel();
        resetContent.Children.Add(resetIcon);
        resetContent.Children.Add(CreateSpinner("IsResetting", "TextSecondary"));
        reset.Content = resetContent;
        grid.Children.Add(reset);

        // Auto attach
        var auto = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(auto, 7);
        // ToggleButton.IsChecked binds two-way by default, so ticking the box writes back to
        // AutoAttach without an explicit mode.
        auto.Bind(ToggleButton.IsCheckedProperty, new Binding("AutoAttach"));
        SetLocalized(auto, ToolTip.TipProperty, "Main_AutoTipShort");
        var autoText = new TextBlock { Classes = { "xs", "muted" } };
        SetLocalized(autoText, TextBlock.TextProperty, "Main_Auto");
        auto.Content = autoText;
        grid.Children.Add(auto);

        // Attach
        var attach = CreateActionButton("primary", "ShowAttachButton", "AttachCommand");
        var attachText = new TextBlock { Classes = { "xs" } };
        SetLocalized(attachText, TextBlock.TextProperty, "Main_Attach");
        attachText.Bind(Visual.IsVisibleProperty, new Binding("!IsBusy"));
        attachText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextOnAccent"));
        var attachContent = new Panel();
        attachContent.Children.Add(attachText);
        // Label and spinner key off the same IsBusy flag with opposite values. The button's fixed
        // width of 98 keeps its size when the smaller spinner replaces the label.
        attachContent.Children.Add(CreateSpinner("IsBusy", "TextOnAccent"));
        attach.Content = attachContent;
        grid.Children.Add(attach);

        // Request
        var request = CreateActionButton("primary", "ShowHandoverRequest", "HandoverRequestCommand");
        SetLocalized(request, ToolTip.TipProperty, "Main_RequestTip");
        var requestText = new TextBlock { Classes = { "xs" } };
        SetLocalized(requestText, TextBlock.TextProperty, "Main_Request");
        requestText.Bind(Visual.IsVisibleProperty, new Binding("!IsRequesting"));
        requestText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextOnAccent"));
        var requestContent = new Panel();
        requestContent.Children.Add(requestText);
        requestContent.Children.Add(CreateSpinner("IsRequesting", "TextOnAccent"));
        request.Content = requestContent;
        grid.Children.Add(request);

        // Detach
        var detach = CreateActionButton("danger", "Attached", "DetachCommand");
        var detachText = new TextBlock { Classes = { "xs" } };
        SetLocalized(detachText, TextBlock.TextProperty, "Main_Detach");
        detachText.Bind(Visual.IsVisibleProperty, new Binding("!IsBusy"));
        var detachContent = new Panel();
        detachContent.Children.Add(detachText);
        detachContent.Children.Add(CreateSpinner("IsBusy", "StatusDanger"));
        detach.Content = detachContent;
        grid.Children.Add(detach);

        return row;
    }

    /// <summary>
    /// Builds a fixed-width (98) action button in column 8 with the given style class. It binds the
    /// button's visibility and command to the given paths on the row's data context.
    /// </summary>
    private static Button CreateActionButton(string styleClass, string isVisiblePath, string commandPath)
    {
        var button = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Width = 98,
            Padding = new Thickness(10, 4, 10, 4),
            Classes = { styleClass }
        };
        Grid.SetColumn(button, 8);
        button.Bind(Visual.IsVisibleProperty, new Binding(isVisiblePath));
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    /// <summary>
    /// Creates a 12×12 stroked arc, stroked with the named theme resource and shown while the flag
    /// at isVisiblePath is true. The path carries the "spin" class; any rotation comes from styles
    /// matching that class, not from this method.
    /// </summary>
    private static Path CreateSpinner(string isVisiblePath, string strokeResource)
    {
        var spinner = new Path
        {
            Width = 12,
            Height = 12,
            Stretch = Stretch.Uniform,
            Classes = { "spin" },
            StrokeThickness = 2,
            StrokeLineCap = PenLineCap.Round,
            Data = Geometry.Parse(SpinnerGeometry)
        };
        spinner.Bind(Visual.IsVisibleProperty, new Binding(isVisiblePath));
        spinner.Bind(Shape.StrokeProperty, new DynamicResourceExtension(strokeResource));
        return spinner;
    }
}
