/*
 * Builds in code the visual tree for one server row: a transparent grid holding a status dot, the
 * name, the host and port, and an optional description, each bound by property name to the row's
 * data context. The grid also carries a context menu whose items come from CreateServerMenuItem.
 * Each item binds its Tag to its own data context, so the window's click handlers can tell which
 * server the menu was opened on.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Fennefen.Gui.Localization;

namespace Fennefen.Gui.Views;

public partial class MainWindow : Window
{
    private Control BuildServerListItem()
    {
        // A transparent brush, unlike a null background, makes the whole grid hit-testable, so a
        // right-click in the gaps between the texts still opens the context menu.
        var grid = new Grid
        {
            Background = Brushes.Transparent
        };

        var menu = new ContextMenu();
        grid.ContextMenu = menu;
        menu.Items.Add(CreateServerMenuItem("Ctx_Reconnect", OnServerReconnectClick));
        menu.Items.Add(CreateServerMenuItem("Ctx_Edit", OnServerEditClick));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateServerMenuItem("Ctx_Remove", OnServerRemoveClick));

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10
        };
        grid.Children.Add(row);

        var status = new Ellipse
        {
            Width = 7,
            Height = 7
        };
        row.Children.Add(status);
        status.Bind(Shape.FillProperty, new Binding("StateBrush"));
        status.VerticalAlignment = VerticalAlignment.Center;
        status.Bind(ToolTip.TipProperty, new Binding("StateTooltip"));

        var texts = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        row.Children.Add(texts);

        var name = new TextBlock();
        texts.Children.Add(name);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Classes.Add("sm");
        name.Classes.Add("medium");
        name.Classes.Add("name");

        var address = new TextBlock();
        texts.Children.Add(address);
        address.Bind(TextBlock.TextProperty, new Binding("HostPort"));
        address.Classes.Add("xs");
        address.Classes.Add("muted");
        address.Classes.Add("mono");
        address.Opacity = 0.7;

        var description = new TextBlock();
        texts.Children.Add(description);
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Classes.Add("xs");
        description.Classes.Add("muted");
        // The description is hidden when its bound value is null or empty, so rows without one
        // take no extra height.
        description.Bind(IsVisibleProperty, new Binding("Description")
        {
            Converter = StringConverters.IsNotNullOrEmpty
        });
        description.Opacity = 0.85;

        return grid;
    }

    private static MenuItem CreateServerMenuItem(string key, EventHandler<RoutedEventArgs> handler)
    {
        var item = new MenuItem();

        // The markup extension is called directly with a null service provider. A binding result
        // is bound to the header so the header follows it, and any other result is used as a fixed
        // header.
        var header = new TrExtension(key).ProvideValue(null!);
        if (header is IBinding headerBinding)
            item.Bind(MenuItem.HeaderProperty, headerBinding);
        else
            item.Header = header;

        // An empty Binding binds Tag to the item's current DataContext, and ResolveCtxMenuTarget
        // checks Tag first.
        item.Bind(TagProperty, new Binding());
        item.AddHandler(MenuItem.ClickEvent, handler, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        return item;
    }
}
