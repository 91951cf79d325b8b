/*
 * Builds, in code, the Avalonia controls that show one device group and its devices in the main
 * window. BuildDeviceGroup draws the group header and an item list, and takes a per-device
 * factory, so the same group layout serves full cards and compact rows. Each card is a
 * seven-column grid, and each helper places its own control in its column. All data comes through
 * bindings by path against the inherited data context: the group object for the header and each
 * DeviceModel for a card. Theme brushes go through BindResource, localized strings go through
 * SetLocalized, and busy states swap a label or icon for a spinner arc.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Fennefen.Gui.Localization;
using Fennefen.Gui.Models;
using Fennefen.Gui.ViewModels;
using Ellipse = Avalonia.Controls.Shapes.Ellipse;
using ShapePath = Avalonia.Controls.Shapes.Path;
using Shape = Avalonia.Controls.Shapes.Shape;

namespace Fennefen.Gui.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Path markup for the spinner: it starts at the top of a circle of radius 9 centred on (12,12)
    /// and runs the large, clockwise arc to the left point (3,12). That draws three quarters of the
    /// ring, and the open quarter makes rotation from the "spin" class visible.
    /// </summary>
    private const string SpinnerArc = "M12 3 A 9 9 0 1 1 3 12";

    /// <summary>DeviceModel.IconPath (path markup) as the Geometry that Path.Data takes.</summary>
    private static readonly IValueConverter IconGeometry =
        new FuncValueConverter<string?, Geometry?>(path => string.IsNullOrEmpty(path) ? null : Geometry.Parse(path));

    /// <summary>One device group as cards: its title, its device count, a card per device.</summary>
    private Control BuildDeviceGroupCards() => BuildDeviceGroup(BuildDeviceCard);

    /// <summary>The same group as compact rows.</summary>
    private Control BuildDeviceGroupCompact() => BuildDeviceGroup(BuildDeviceRow);

    /// <summary>
    /// Static because it only wires bindings; the instance-bound builders arrive through
    /// buildDevice. It expects a data context that exposes DisplayTitle and a Devices collection.
    /// </summary>
    private static Control BuildDeviceGroup(Func<Control> buildDevice)
    {
        var group = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 16),
        };

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        group.Children.Add(header);

        var title = new TextBlock();
        // The title and count bind by path, so they refresh whenever the group's properties raise
        // change notifications.
        title.Bind(TextBlock.TextProperty, new Binding("DisplayTitle"));
        title.Classes.Add("sm");
        title.Classes.Add("semibold");
        header.Children.Add(title);

        var count = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        // Binding to Devices.Count lets the label follow additions and removals when the
        // collection reports Count changes; the converter turns the number into display text.
        count.Bind(TextBlock.TextProperty, new Binding("Devices.Count") { Converter = DeviceCountLabelConverter.Instance });
        count.Classes.Add("xs");
        count.Classes.Add("muted");
        header.Children.Add(count);

        // The template ignores both of its arguments and calls buildDevice again for each item, so
        // every device gets its own control tree whose bindings resolve against that DeviceModel.
        var devices = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<DeviceModel>((_, _) => buildDevice()),
        };
        devices.Bind(ItemsControl.ItemsSourceProperty, new Binding("Devices"));
        group.Children.Add(devices);

        return group;
    }

    /// <summary>设备卡片:端口、图标、名称与状态、标签以及各操作按钮。</summary>
    private Control BuildDeviceCard()
    {
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 12),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        card.Classes.Add("card");

        // Column widths in order: port, icon, summary (the star column takes the leftover width),
        // tags, reset, auto checkbox, action buttons. The reset column is a fixed 38 because the
        // button needs 6 + 18 + 6 for padding and icon plus an 8 right margin, and a fixed width
        // keeps later columns aligned between cards whether or not reset is shown.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,38,Auto,Auto"),
        };
        card.Child = grid;

        // Each helper calls Grid.SetColumn on its own control, so the order of these Add calls
        // does not decide placement.
        grid.Children.Add(BuildPortLabel());
        grid.Children.Add(BuildDeviceIcon());
        grid.Children.Add(BuildDeviceSummary());
        grid.Children.Add(BuildTagList());
        grid.Children.Add(BuildResetButton());
        grid.Children.Add(BuildAutoCheckBox());
        // All three action buttons sit in column 6 and share one cell, so their visibility paths
        // decide which one shows. Detach passes no text brush, which leaves its label to the
        // "danger" class styling.
        grid.Children.Add(BuildActionButton("primary", "ShowAttachButton", "AttachCommand", "Main_Attach", null, "IsBusy", "TextOnAccent", "TextOnAccent"));
        grid.Children.Add(BuildActionButton("primary", "ShowHandoverRequest", "HandoverRequestCommand", "Main_Request", "Main_RequestTip", "IsRequesting", "TextOnAccent", "TextOnAccent"));
        grid.Children.Add(BuildActionButton("danger", "Attached", "DetachCommand", "Main_Detach", null, "IsBusy", null, "StatusDanger"));

        return card;
    }

    private static Control BuildPortLabel()
    {
        var port = new TextBlock
        {
            Width = 18,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };
        Grid.SetColumn(port, 0);
        port.Bind(TextBlock.TextProperty, new Binding("PortNumberDisplay"));
        // HasPortNumber hides the label entirely, rather than showing an empty 18-wide slot.
        port.Bind(Visual.IsVisibleProperty, new Binding("HasPortNumber"));
        port.Classes.Add("sm");
        port.Classes.Add("semibold");
        BindResource(port, TextBlock.ForegroundProperty, "TextSecondary");
        SetLocalized(port, ToolTip.TipProperty, "Main_PortTip");
        return port;
    }

    /// <summary>
    /// Instance method, unlike most of the helpers, because it attaches the window's
    /// OnPrefillCacheClick handler.
    /// </summary>
    private Control BuildDeviceIcon()
    {
        var iconBox = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(10),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(iconBox, 1);
        BindResource(iconBox, Border.BackgroundProperty, "AccentSubtle");
        iconBox.Bind(ToolTip.TipProperty, new Binding("DetailsTooltip"));

        // A Panel stacks its children in the same space, so the prefill button overlays the 44x44
        // icon box and is pinned to its bottom-right corner by its alignments.
        var layers = new Panel();
        iconBox.Child = layers;

        var icon = new ShapePath
        {
            StrokeThickness = 2.25,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Stretch = Stretch.Uniform,
            Width = 24,
            Height = 24,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // IconGeometry returns null for a null or empty IconPath, so the icon shape then has no
        // data and draws nothing.
        icon.Bind(ShapePath.DataProperty, new Binding("IconPath") { Converter = IconGeometry });
        BindResource(icon, Shape.StrokeProperty, "Accent");
        layers.Children.Add(icon);

        // Min sizes and padding are zeroed so the button can shrink to 26x26 instead of taking the
        // theme's default button size. Its glyph uses a fixed colour rather than a theme resource.
        var prefill = new Button
        {
            Padding = new Thickness(0),
            MinHeight = 0,
            MinWidth = 0,
            Width = 26,
            Height = 26,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = new ShapePath
            {
                Data = Geometry.Parse("M12 12c2 -2.96 0 -7 -1 -8c0 3.038 -1.773 4.741 -3 6c-1.226 1.26 -2 3.24 -2 5a6 6 0 1 0 12 0c0 -1.532 -1.056 -3.94 -2 -5c-1.786 3 -2.791 3 -4 2z"),
                Fill = new SolidColorBrush(Color.Parse("#F97316")),
                Stretch = Stretch.Uniform,
                Width = 14,
                Height = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // The overlay appears only while the device reports CanPrefillCache.
        prefill.Bind(Visual.IsVisibleProperty, new Binding("CanPrefillCache"));
        prefill.Click += OnPrefillCacheClick;
        SetLocalized(prefill, ToolTip.TipProperty, "Main_PrefillTip");
        layers.Children.Add(prefill);

        return iconBox;
    }

    private static Control BuildDeviceSummary()
    {
        var summary = new StackPanel
        {
            Margin = new Thickness(16, 0, 0, 0),
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(summary, 2);

        var headline = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
        };
        summary.Children.Add(headline);

        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        name.Classes.Add("base");
        name.Classes.Add("semibold");
        headline.Children.Add(name);

        var stateDot = new Ellipse
        {
            Width = 8,
            Height = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Attached and !Attached give the dot exactly one of the two classes at any time. The two
        // local styles below map those classes to the StatusSuccess or StatusNeutral brush.
        stateDot.BindClass("attached", new Binding("Attached"), null!);
        stateDot.BindClass("available", new Binding("!Attached"), null!);
        stateDot.Styles.Add(new Style(x => x.OfType<Ellipse>().Class("attached"))
        {
            Setters = { new Setter(Shape.FillProperty, new DynamicResourceExtension("StatusSuccess")) },
        });
        stateDot.Styles.Add(new Style(x => x.OfType<Ellipse>().Class("available"))
        {
            Setters = { new Setter(Shape.FillProperty, new DynamicResourceExtension("StatusNeutral")) },
        });
        headline.Children.Add(stateDot);

        var ownerBadge = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 2, 8, 2),
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindResource(ownerBadge, Border.BackgroundProperty, "SurfaceAlt");
        BindResource(ownerBadge, Border.BorderBrushProperty, "BorderSubtle");
        // The badge shows only when both bound values are true: the device is in use remotely and
        // this side has not attached it.
        ownerBadge.Bind(Visual.IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.And,
            Bindings =
            {
                new Binding("InUseRemotely"),
                new Binding("!Attached"),
            },
        });
        headline.Children.Add(ownerBadge);

        var badgeContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
        };
        ownerBadge.Child = badgeContent;

        var badgeDot = new Ellipse
        {
            Width = 6,
            Height = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.55,
        };
        BindResource(badgeDot, Shape.FillProperty, "TextSecondary");
        badgeContent.Children.Add(badgeDot);

        var owner = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        owner.Bind(TextBlock.TextProperty, new Binding("InUseStatusText"));
        owner.Classes.Add("xs");
        owner.Classes.Add("medium");
        owner.Classes.Add("secondary");
        badgeContent.Children.Add(owner);

        return summary;
    }

    /// <summary>
    /// Instance method although it touches no instance state. The StackPanel wrapper keeps the tags
    /// right-aligned with 12 of margin on each side inside the Auto column.
    /// </summary>
    private Control BuildTagList()
    {
        var column = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(12, 0, 12, 0),
        };
        Grid.SetColumn(column, 3);

        var tags = new ItemsControl
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            ItemsPanel = BuildTagsPanelTemplate(),
            ItemTemplate = BuildTagTemplate(),
        };
        tags.Bind(ItemsControl.ItemsSourceProperty, new Binding("TagList"));
        // HasTags hides the whole list, so a device with no tags adds no empty control to column
        // 3.
        tags.Bind(Visual.IsVisibleProperty, new Binding("HasTags"));
        column.Children.Add(tags);

        return column;
    }

    /// <summary>Tag chips side by side (card and compact row).</summary>
    private static ITemplate<Panel?> BuildTagsPanelTemplate() =>
        new FuncTemplate<Panel?>(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
        });

    /// <summary>One tag chip bound to the tag string.</summary>
    private static IDataTemplate BuildTagTemplate() =>
        new FuncDataTemplate<string>((_, _) =>
        {
            var chip = new Border
            {
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(6, 1, 6, 1),
                VerticalAlignment = VerticalAlignment.Center,
            };
            BindResource(chip, Border.BackgroundProperty, "SurfaceAlt");
            BindResource(chip, Border.BorderBrushProperty, "BorderSubtle");

            var text = new TextBlock();
            // A Binding with no path binds to the data context itself, which here is the tag
            // string.
            text.Bind(TextBlock.TextProperty, new Binding());
            text.Classes.Add("xs");
            text.Classes.Add("secondary");
            chip.Child = text;

            return chip;
        });

    private static Control BuildResetButton()
    {
        var reset = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(6),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
        };
        Grid.SetColumn(reset, 4);
        // The button exists on every card but appears only when PowerResetAllowed is true, and
        // PowerResetCommand supplies the click behaviour.
        reset.Bind(Visual.IsVisibleProperty, new Binding("PowerResetAllowed"));
        reset.Bind(Button.CommandProperty, new Binding("PowerResetCommand"));
        SetLocalized(reset, ToolTip.TipProperty, "Main_ResetTip");

        var layers = new Panel();
        reset.Content = layers;

        var refreshIcon = new ShapePath
        {
            Width = 18,
            Height = 18,
            Stretch = Stretch.Uniform,
            StrokeThickness = 2,
            StrokeJoin = PenLineJoin.Round,
            StrokeLineCap = PenLineCap.Round,
            Data = Geometry.Parse("M20 11 A8.1 8.1 0 0 0 4.5 9 M4 5 L4 9 L8 9 M4 13 A8.1 8.1 0 0 0 19.5 15 M20 19 L20 15 L16 15"),
        };
        // The refresh icon binds to !IsResetting and the spinner below binds to IsResetting, so
        // the overlay shows exactly one of them.
        refreshIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsResetting"));
        BindResource(refreshIcon, Shape.StrokeProperty, "TextSecondary");
        layers.Children.Add(refreshIcon);

        layers.Children.Add(BuildSpinner("IsResetting", "TextSecondary"));

        return reset;
    }

    private static Control BuildAutoCheckBox()
    {
        var auto = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
        };
        Grid.SetColumn(auto, 5);
        // The binding uses the default mode of the IsChecked property, so any write-back to
        // AutoAttach depends on that property's registration.
        auto.Bind(CheckBox.IsCheckedProperty, new Binding("AutoAttach"));
        SetLocalized(auto, ToolTip.TipProperty, "Main_AutoTip");

        var label = new TextBlock();
        SetLocalized(label, TextBlock.TextProperty, "Main_Auto");
        label.Classes.Add("xs");
        label.Classes.Add("muted");
        auto.Content = label;

        return auto;
    }

    /// <summary>
    /// Generic builder for the column-6 buttons. visiblePath shows or hides the button, commandPath
    /// supplies its command, textKey and tipKey are localization keys, busyPath switches label and
    /// spinner, and the brush keys name theme resources.
    /// </summary>
    private static Control BuildActionButton(
        string styleClass,
        string visiblePath,
        string commandPath,
        string textKey,
        string? tipKey,
        string busyPath,
        string? textBrushKey,
        string spinnerBrushKey)
    {
        var button = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Width = 116,
        };
        Grid.SetColumn(button, 6);
        button.Classes.Add(styleClass);
        button.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        // A null tipKey leaves the button with no tooltip.
        if (tipKey != null)
            SetLocalized(button, ToolTip.TipProperty, tipKey);

        var layers = new Panel();
        button.Content = layers;

        var text = new TextBlock();
        SetLocalized(text, TextBlock.TextProperty, textKey);
        // Prefixing "!" negates the path, so the label and spinner alternate. For example,
        // busyPath "IsRequesting" binds the label to "!IsRequesting" and the spinner to
        // "IsRequesting".
        text.Bind(Visual.IsVisibleProperty, new Binding("!" + busyPath));
        if (textBrushKey != null)
            BindResource(text, TextBlock.ForegroundProperty, textBrushKey);
        layers.Children.Add(text);

        layers.Children.Add(BuildSpinner(busyPath, spinnerBrushKey));

        return button;
    }

    /// <summary>
    /// The spinner is visible only while busyPath is true. Its animation comes from styles that
    /// target the "spin" class, not from this method.
    /// </summary>
    private static Control BuildSpinner(string busyPath, string strokeKey)
    {
        var spinner = new ShapePath
        {
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform,
            StrokeThickness = 2,
            StrokeLineCap = PenLineCap.Round,
            Data = Geometry.Parse(SpinnerArc),
        };
        spinner.Bind(Visual.IsVisibleProperty, new Binding(busyPath));
        spinner.Classes.Add("spin");
        BindResource(spinner, Shape.StrokeProperty, strokeKey);
        return spinner;
    }

    /// <summary>
    /// A DynamicResourceExtension binding re-resolves the key when resources change, so the brush
    /// follows theme switches instead of being read once.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        target.Bind(property, new DynamicResourceExtension(key));
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // TrExtension is given an empty service provider, so it gets no context from a XAML
        // parser. The result is attached as a binding when it is one, and otherwise stored once as
        // a fixed value.
        object? value = new TrExtension(key).ProvideValue(EmptyServiceProvider.Instance);
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    private sealed class EmptyServiceProvider : IServiceProvider
    {
        public static readonly EmptyServiceProvider Instance = new();

        public object? GetService(Type serviceType) => null;
    }
}
