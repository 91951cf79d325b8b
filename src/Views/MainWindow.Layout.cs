/*
 * Builds the main window's complete control tree in code and wires it to the window's DataContext
 * by property path, so the view model must expose each named property and command for the bindings
 * to resolve. Sections are not shown or hidden from code: each section's IsVisible is bound to a
 * flag or a combination of flags. Sections that share a cell, such as the welcome screen and the
 * device view or the two device lists, swap purely through those flags. CreateDangerBanner and
 * CreateDeviceScroller build the repeated banner and list pieces, and Tr attaches localized text
 * inline. ServerList can be found by name only after BuildLayout has run, because the name scope
 * is registered at its end.
 */
#nullable enable

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Fennefen.Gui.Localization;
using Fennefen.Gui.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace Fennefen.Gui.Views
{
    /// <summary>
    /// App shell. Layout:
    ///   | Sidebar (server list, add server, status) | Right (welcome, or banners + device groups) |
    ///   | Footer (connection summary, build, connection details)                               |
    /// A toast notification sits above the footer at the bottom-right.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Passed as the service provider whenever a TrExtension is evaluated in code here, because
        /// these controls are built without a XAML loader that would supply one.
        /// </summary>
        private static readonly IServiceProvider NoServices = new EmptyServiceProvider();

        /// <summary>
        /// Path data for the settings button icon in the sidebar footer, parsed when that button is
        /// built.
        /// </summary>
        private const string GearIconData =
            "M19.43,12.98c0.04-0.32,0.07-0.64,0.07-0.98c0-0.34-0.03-0.66-0.07-0.98l2.11-1.65c0.19-0.15,0.24-0.42,0.12-0.64l-2-3.46c-0.12-0.22-0.39-0.3-0.61-0.22l-2.49,1c-0.52-0.4-1.08-0.73-1.69-0.98l-0.38-2.65C14.46,2.18,14.25,2,14,2h-4C9.75,2,9.54,2.18,9.51,2.42L9.13,5.07C8.52,5.32,7.96,5.66,7.44,6.05l-2.49-1C4.73,4.96,4.46,5.05,4.34,5.27l-2,3.46C2.21,8.95,2.27,9.22,2.46,9.37l2.11,1.65C4.53,11.34,4.5,11.67,4.5,12c0,0.33,0.03,0.66,0.07,0.98l-2.11,1.65c-0.19,0.15-0.24,0.42-0.12,0.64l2,3.46c0.12,0.22,0.39,0.3,0.61,0.22l2.49-1c0.52,0.4,1.08,0.73,1.69,0.98l0.38,2.65C9.54,21.82,9.75,22,10,22h4c0.25,0,0.46-0.18,0.49-0.42l0.38-2.65c0.61-0.25,1.17-0.59,1.69-0.98l2.49,1c0.23,0.09,0.49,0,0.61-0.22l2-3.46c0.12-0.22,0.07-0.49-0.12-0.64L19.43,12.98z M12,15.5c-1.93,0-3.5-1.57-3.5-3.5s1.57-3.5,3.5-3.5s3.5,1.57,3.5,3.5S13.93,15.5,12,15.5z";

        /// <summary>
        /// Builds the window's visual tree and its bindings against the main view model.
        /// </summary>
        private void BuildLayout()
        {
            // The window starts at 960×620. The 720×480 minimum leaves room for the fixed 220-wide
            // sidebar plus the content area and its 32-unit side margins.
            Width = 960;
            Height = 620;
            MinWidth = 720;
            MinHeight = 480;
            Title = "fennefen";
            // The icon is read from an embedded avares resource. AssetLoader.Open throws if
            // nothing is embedded at that URI, so renaming the asset breaks window construction.
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://fennefen-gui/Assets/fennefen.ico")));
            // The ! indexer turns the extension into a binding, so the window background follows
            // changes to the Surface resource.
            this[!BackgroundProperty] = new DynamicResourceExtension("Surface");
            // Requests an opaque window; what shows behind the content is the Surface brush bound
            // just above.
            TransparencyLevelHint = new[] { WindowTransparencyLevel.None };
            SystemDecorations = SystemDecorations.Full;

            // KeyBinding is not a visual and does not inherit DataContext, so the command path
            // starts at the window itself (Source = this) and goes through DataContext. It
            // re-resolves whenever the window's DataContext changes.
            var refreshKey = new KeyBinding { Gesture = KeyGesture.Parse("Ctrl+R") };
            refreshKey.Bind(KeyBinding.CommandProperty, new Binding("DataContext.RefreshCurrentCommand") { Source = this }, this);
            KeyBindings.Add(refreshKey);
            // F5 is a second gesture for the same refresh command, bound the same way.
            var refreshF5 = new KeyBinding { Gesture = KeyGesture.Parse("F5") };
            refreshF5.Bind(KeyBinding.CommandProperty, new Binding("DataContext.RefreshCurrentCommand") { Source = this }, this);
            KeyBindings.Add(refreshF5);

            // ---- Sidebar ------------------------------------------------------
            var serverList = new ListBox
            {
                Name = "ServerList",
                [!ItemsControl.ItemsSourceProperty] = new Binding("Servers"),
                [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedServer"),
                Margin = new Thickness(8, 8, 8, 8),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                ItemTemplate = new FuncDataTemplate<ServerListItem>((_, _) => BuildServerListItem()),
            };
            // These container styles are scoped to this ListBox. The corner radius is looked up
            // once with FindResource at build time, unlike the brushes, which stay dynamic.
            serverList.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 9, 12, 9)),
                    new Setter(TemplatedControl.CornerRadiusProperty, this.FindResource("RadiusLg")),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 2, 0, 2)),
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                }
            });
            // Hover and selection target the ContentPresenter inside each ListBoxItem's template,
            // where the item background is painted. These setters therefore replace the theme's
            // own hover and selected colours at that spot.
            serverList.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("SurfaceHover")) }
            });
            serverList.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("Accent")) }
            });
            // On a selected item, every descendant TextBlock switches to TextOnAccent, so the text
            // stays readable on the Accent fill set by the previous style.
            serverList.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Descendant().OfType<TextBlock>())
            {
                Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextOnAccent")) }
            });

            // The sidebar is a DockPanel whose children dock in the order listed. The last child,
            // the ScrollViewer holding the server list, fills whatever space remains because
            // LastChildFill is true.
            var sidebar = new Border
            {
                [Grid.RowProperty] = 0,
                [Grid.ColumnProperty] = 0,
                [!Border.BackgroundProperty] = new DynamicResourceExtension("SurfaceAlt"),
                [!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderSubtle"),
                BorderThickness = new Thickness(0, 0, 1, 0),
                Child = new DockPanel
                {
                    LastChildFill = true,
                    Children =
                    {
                        new Border
                        {
                            // This bar is docked to the bottom before the add-server button, so it
                            // sits lowest and the button stacks above it. The section title then
                            // docks to the top.
                            [DockPanel.DockProperty] = Dock.Bottom,
                            Padding = new Thickness(14, 10, 14, 10),
                            BorderThickness = new Thickness(0, 1, 0, 0),
                            [!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderSubtle"),
                            Child = new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                Children =
                                {
                                    new StackPanel
                                    {
                                        // The status text on the left takes the star column, so
                                        // the settings button in the Auto column stays at the
                                        // right edge.
                                        [Grid.ColumnProperty] = 0,
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 6,
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Children =
                                        {
                                            new Ellipse
                                            {
                                                // The dot's fill is a fixed StatusSuccess resource
                                                // and is not bound to any state; the part that
                                                // changes is the StatusText beside it.
                                                Width = 6,
                                                Height = 6,
                                                [!Shape.FillProperty] = new DynamicResourceExtension("StatusSuccess"),
                                                VerticalAlignment = VerticalAlignment.Center,
                                            },
                                            new TextBlock
                                            {
                                                [!TextBlock.TextProperty] = new Binding("StatusText"),
                                                Classes = { "xs", "muted" },
                                                VerticalAlignment = VerticalAlignment.Center,
                                            },
                                        }
                                    },
                                    Tr(new Button
                                    {
                                        [Grid.ColumnProperty] = 1,
                                        Classes = { "icon" },
                                        Width = 24,
                                        Height = 24,
                                        [!Button.CommandProperty] = new Binding("OpenSettingsCommand"),
                                        Content = new Path
                                        {
                                            Width = 14,
                                            Height = 14,
                                            Stretch = Stretch.Uniform,
                                            [!Shape.FillProperty] = new DynamicResourceExtension("TextSecondary"),
                                            Data = Geometry.Parse(GearIconData),
                                        },
                                    }, ToolTip.TipProperty, "Main_Settings"),
                                }
                            }
                        },
                        new Button
                        {
                            [DockPanel.DockProperty] = Dock.Bottom,
                            Margin = new Thickness(12, 4, 12, 8),
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            HorizontalContentAlignment = HorizontalAlignment.Left,
                            Classes = { "ghost" },
                            [!Button.CommandProperty] = new Binding("AddServerCommand"),
                            Content = new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 10,
                                Children =
                                {
                                    new TextBlock { Text = "+", FontSize = 18, Classes = { "medium", "accent" } },
                                    Tr(new TextBlock { Classes = { "base", "medium" } }, TextBlock.TextProperty, "Main_AddServer"),
                                }
                            },
                        },
                        Tr(new TextBlock
                        {
                            [DockPanel.DockProperty] = Dock.Top,
                            Classes = { "xs", "muted" },
                            FontWeight = FontWeight.Medium,
                            Margin = new Thickness(16, 20, 16, 4),
                            Opacity = 0.75,
                        }, TextBlock.TextProperty, "Main_Servers"),
                        new ScrollViewer { Content = serverList },
                    }
                }
            };

            // ---- Welcome (no servers yet) ----------------------------------------
            var welcome = new StackPanel
            {
                [!Visual.IsVisibleProperty] = new Binding("IsEmpty"),
                Spacing = 24,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new Border
                    {
                        // Decorative badge for the empty state. The welcome panel shows only while
                        // IsEmpty is true and the device panel uses !IsEmpty, so the two take
                        // turns in the same cell.
                        Width = 72,
                        Height = 72,
                        CornerRadius = new CornerRadius(18),
                        [!Border.BackgroundProperty] = new DynamicResourceExtension("AccentSubtle"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Child = new TextBlock
                        {
                            Text = "⚯",
                            FontSize = 36,
                            Classes = { "accent" },
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                    },
                    new StackPanel
                    {
                        Spacing = 6,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Children =
                        {
                            Tr(new TextBlock { Classes = { "xl", "semibold" }, HorizontalAlignment = HorizontalAlignment.Center },
                                TextBlock.TextProperty, "Main_Welcome"),
                            Tr(new TextBlock { Classes = { "sm", "secondary" }, HorizontalAlignment = HorizontalAlignment.Center },
                                TextBlock.TextProperty, "Main_WelcomeSub"),
                        }
                    },
                    new StackPanel
                    {
                        Spacing = 8,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Children =
                        {
                            new Button
                            {
                                // The first-server and import buttons bind to view model commands
                                // and share a 240 minimum width, so they line up in the centred
                                // stack.
                                Classes = { "primary" },
                                [!Button.CommandProperty] = new Binding("AddServerCommand"),
                                MinWidth = 240,
                                Padding = new Thickness(16, 10, 16, 10),
                                Content = Tr(new TextBlock
                                {
                                    Classes = { "base", "medium" },
                                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextOnAccent"),
                                }, TextBlock.TextProperty, "Main_AddFirstServer"),
                            },
                            new Button
                            {
                                Classes = { "ghost" },
                                [!Button.CommandProperty] = new Binding("ImportConfigCommand"),
                                MinWidth = 240,
                                Content = Tr(new TextBlock { Classes = { "sm", "secondary" } },
                                    TextBlock.TextProperty, "Main_ImportConfig"),
                            },
                        }
                    },
                }
            };

            // ---- Selected server ---------------------------------------------------
            var header = new Grid
            {
                [DockPanel.DockProperty] = Dock.Top,
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 0, 0, 16),
                Children =
                {
                    new StackPanel
                    {
                        // The left header column shows the selected server's Name and HostPort.
                        // The view toggle on the right shows with HasDevices and holds two
                        // overlaid labels bound to opposite values of UseCompactView, so it names
                        // the view it would switch to: with UseCompactView false it shows the
                        // Main_ViewCompact text.
                        [Grid.ColumnProperty] = 0,
                        Spacing = 2,
                        Children =
                        {
                            new TextBlock
                            {
                                // FallbackValue applies when the path cannot resolve, for example
                                // while SelectedServer is null. The header then reads "No server"
                                // with an empty second line instead of showing blank bindings.
                                [!TextBlock.TextProperty] = new Binding("SelectedServer.Name") { FallbackValue = "No server" },
                                Classes = { "xl", "semibold" },
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("SelectedServer.HostPort") { FallbackValue = "" },
                                Classes = { "sm", "secondary" },
                            },
                        }
                    },
                    Tr(new Button
                    {
                        [Grid.ColumnProperty] = 1,
                        Classes = { "ghost" },
                        [!Visual.IsVisibleProperty] = new Binding("HasDevices"),
                        [!Button.CommandProperty] = new Binding("ToggleCompactViewCommand"),
                        Content = new Panel
                        {
                            Children =
                            {
                                Tr(new TextBlock
                                {
                                    Classes = { "sm" },
                                    [!Visual.IsVisibleProperty] = new Binding("!UseCompactView"),
                                }, TextBlock.TextProperty, "Main_ViewCompact"),
                                Tr(new TextBlock
                                {
                                    Classes = { "sm" },
                                    [!Visual.IsVisibleProperty] = new Binding("UseCompactView"),
                                }, TextBlock.TextProperty, "Main_ViewCards"),
                            }
                        },
                    }, ToolTip.TipProperty, "Main_ToggleView"),
                }
            };

            // The loading, failure, banner and no-updates panels are all docked Top in the devices
            // DockPanel, in the order they are listed there, so several can stack above the device
            // list at once.
            var loading = new StackPanel
            {
                [DockPanel.DockProperty] = Dock.Top,
                [!Visual.IsVisibleProperty] = new Binding("IsLoadingDevices"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 12,
                Children =
                {
                    new ProgressBar { IsIndeterminate = true, Width = 140, Height = 4 },
                    Tr(new TextBlock { Classes = { "sm", "secondary" }, HorizontalAlignment = HorizontalAlignment.Center },
                        TextBlock.TextProperty, "Main_LoadingDevices"),
                }
            };

            // Shown when HasFatalError is true. It reuses the card class with a danger border and
            // shows DevicesErrorText, wrapped, below the localized title.
            var loadFailed = new Border
            {
                [DockPanel.DockProperty] = Dock.Top,
                [!Visual.IsVisibleProperty] = new Binding("HasFatalError"),
                Classes = { "card" },
                [!Border.BorderBrushProperty] = new DynamicResourceExtension("StatusDanger"),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        Tr(new TextBlock { Classes = { "base", "semibold" } }, TextBlock.TextProperty, "Main_LoadFailed"),
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("DevicesErrorText"),
                            Classes = { "sm", "secondary" },
                            TextWrapping = TextWrapping.Wrap,
                        },
                    }
                }
            };

            // Three danger banners share one look through CreateDangerBanner; each passes its own
            // visibility flag, title key and detail text binding.
            var rebootRequired = CreateDangerBanner("RebootRequired", "Main_RebootRequiredTitle",
                new TextBlock { [!TextBlock.TextProperty] = new Binding("RebootRequiredText") });

            var engineHeld = CreateDangerBanner("IsEngineHeld", "Main_EngineHeldTitle",
                new TextBlock { [!TextBlock.TextProperty] = new Binding("EngineHeldBanner") });

            // The stale-devices banner shows DevicesErrorText as its detail, the same text the
            // load-failure card shows.
            var staleDevices = CreateDangerBanner("HasStaleDevices", "Main_StaleDevices",
                new TextBlock { [!TextBlock.TextProperty] = new Binding("DevicesErrorText") });

            // This neutral notice needs all three inputs true: the selected server's data is
            // stale, there are devices, and HasStaleDevices is false. With no SelectedServer,
            // IsDataStale falls back to false, so the And is false and the notice stays hidden.
            // Because it requires !HasStaleDevices, it and the stale-devices banner do not show
            // together.
            var noUpdates = new Border
            {
                [DockPanel.DockProperty] = Dock.Top,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 12),
                [!Border.BackgroundProperty] = new DynamicResourceExtension("SurfaceAlt"),
                [!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderSubtle"),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Top,
                [!Visual.IsVisibleProperty] = new MultiBinding
                {
                    Converter = BoolConverters.And,
                    Bindings =
                    {
                        new Binding("SelectedServer.IsDataStale") { FallbackValue = false },
                        new Binding("HasDevices") { FallbackValue = false },
                        new Binding("!HasStaleDevices") { FallbackValue = true },
                    }
                },
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    Children =
                    {
                        new TextBlock
                        {
                            // The icon, the wrapped text and a refresh button fill the Auto, star
                            // and Auto columns. The button runs the same RefreshCurrentCommand as
                            // Ctrl+R and F5.
                            [Grid.ColumnProperty] = 0,
                            Text = "⌛",
                            Classes = { "sm" },
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(0, 0, 10, 0),
                            Opacity = 0.7,
                        },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 1,
                            Spacing = 1,
                            VerticalAlignment = VerticalAlignment.Center,
                            Children =
                            {
                                Tr(new TextBlock { Classes = { "sm", "semibold" } }, TextBlock.TextProperty, "Main_NoUpdates"),
                                Tr(new TextBlock { Classes = { "xs", "secondary" }, TextWrapping = TextWrapping.Wrap },
                                    TextBlock.TextProperty, "Main_NoUpdatesSub"),
                            }
                        },
                        new Button
                        {
                            [Grid.ColumnProperty] = 2,
                            Classes = { "ghost" },
                            [!Button.CommandProperty] = new Binding("RefreshCurrentCommand"),
                            VerticalAlignment = VerticalAlignment.Center,
                            Padding = new Thickness(12, 6, 12, 6),
                            Content = new TextBlock { Text = "↻ Refresh", Classes = { "sm" } },
                        },
                    }
                }
            };

            // Shown when SelectedIsEmpty is true. It shares a Grid cell with the two device
            // scrollers, which need HasDevices, so which one shows depends on those two flags.
            var noDevices = new StackPanel
            {
                [!Visual.IsVisibleProperty] = new Binding("SelectedIsEmpty"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 12,
                Children =
                {
                    new Border
                    {
                        Width = 56,
                        Height = 56,
                        CornerRadius = new CornerRadius(14),
                        [!Border.BackgroundProperty] = new DynamicResourceExtension("SurfaceAlt"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Child = new TextBlock
                        {
                            Text = "◌",
                            FontSize = 28,
                            Classes = { "muted" },
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                    },
                    Tr(new TextBlock { Classes = { "md", "semibold" }, HorizontalAlignment = HorizontalAlignment.Center },
                        TextBlock.TextProperty, "Main_NoDevices"),
                    Tr(new TextBlock { Classes = { "sm", "secondary" }, HorizontalAlignment = HorizontalAlignment.Center },
                        TextBlock.TextProperty, "Main_NoDevicesSub"),
                }
            };

            // Both device views are always built and bound to GroupedDevices. They differ only in
            // item template and in which value of UseCompactView shows them, so switching the view
            // flips visibility instead of rebuilding the tree.
            var cardsView = CreateDeviceScroller(
                new Binding("!UseCompactView"),
                new FuncDataTemplate<DeviceGroup>((_, _) => BuildDeviceGroupCards()));

            var compactView = CreateDeviceScroller(
                new Binding("UseCompactView"),
                new FuncDataTemplate<DeviceGroup>((_, _) => BuildDeviceGroupCompact()));

            // The header and the status panels are docked Top in the order listed. The final Grid,
            // as the last child, fills the remaining height and overlays the empty message and
            // both scrollers in one cell.
            var devices = new DockPanel
            {
                [!Visual.IsVisibleProperty] = new Binding("!IsEmpty"),
                LastChildFill = true,
                Children =
                {
                    header,
                    loading,
                    loadFailed,
                    rebootRequired,
                    engineHeld,
                    staleDevices,
                    noUpdates,
                    new Grid { Children = { noDevices, cardsView, compactView } },
                }
            };

            // The right-hand area sits in row 0, column 1. The welcome and devices panels share
            // this cell and are switched by IsEmpty.
            var content = new Grid
            {
                [Grid.RowProperty] = 0,
                [Grid.ColumnProperty] = 1,
                Margin = new Thickness(32, 24, 32, 24),
                Children = { welcome, devices }
            };

            // ---- Footer ------------------------------------------------------------
            var footer = new Border
            {
                [Grid.RowProperty] = 1,
                [Grid.ColumnSpanProperty] = 2,
                Padding = new Thickness(16, 8, 16, 8),
                [!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderSubtle"),
                BorderThickness = new Thickness(0, 1, 0, 0),
                [!Border.BackgroundProperty] = new DynamicResourceExtension("Surface"),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                    Children =
                    {
                        new TextBlock
                        {
                            // The footer spans both columns of row 1. The mode label takes the
                            // star column and trims with an ellipsis, so the build version and the
                            // diagnostics button in the Auto columns keep their full width. The
                            // version tooltip formats AppVersion with a format string taken from
                            // the Main_BuildFmt resource, resolved once at build time.
                            [Grid.ColumnProperty] = 0,
                            [!TextBlock.TextProperty] = new Binding("ModeLabel"),
                            Classes = { "xs", "secondary" },
                            VerticalAlignment = VerticalAlignment.Center,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                        },
                        new SelectableTextBlock
                        {
                            [Grid.ColumnProperty] = 1,
                            [!TextBlock.TextProperty] = new Binding("AppVersion"),
                            Classes = { "xs", "muted", "mono" },
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(0, 0, 12, 0),
                            [!ToolTip.TipProperty] = new Binding("AppVersion")
                            {
                                StringFormat = (string?)new TrExtension("Main_BuildFmt").ProvideValue(NoServices),
                            },
                        },
                        Tr(new Button
                        {
                            [Grid.ColumnProperty] = 2,
                            Classes = { "icon" },
                            Width = 28,
                            Height = 28,
                            [!Button.CommandProperty] = new Binding("ShowDiagnosticsCommand"),
                            Content = new TextBlock { Text = "ⓘ", FontSize = 14, Classes = { "secondary" } },
                        }, ToolTip.TipProperty, "Main_ConnDetails"),
                    }
                }
            };

            // ---- Toast -------------------------------------------------------------
            var toastDot = new Ellipse
            {
                [Grid.ColumnProperty] = 0,
                Width = 8,
                Height = 8,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Four flags each set one style class on the dot. The styles below give success
            // StatusSuccess, info StatusNeutral, and both error and detached the same StatusDanger
            // fill. The flags resolve against the toast object, since the toast Border's
            // DataContext is bound to Toast.
            toastDot.BindClass("success", new Binding("IsSuccess"), null!);
            toastDot.BindClass("error", new Binding("IsError"), null!);
            toastDot.BindClass("info", new Binding("IsInfo"), null!);
            toastDot.BindClass("detached", new Binding("IsDetached"), null!);
            toastDot.Styles.Add(new Style(x => x.OfType<Ellipse>().Class("success"))
            {
                Setters = { new Setter(Shape.FillProperty, new DynamicResourceExtension("StatusSuccess")) }
            });
            toastDot.Styles.Add(new Style(x => x.OfType<Ellipse>().Class("error"))
            {
                Setters = { new Setter(Shape.FillProperty, new DynamicResourceExtension("StatusDanger")) }
            });
            toastDot.Styles.Add(new Style(x => x.OfType<Ellipse>().Class("info"))
            {
                Setters = { new Setter(Shape.FillProperty, new DynamicResourceExtension("StatusNeutral")) }
            });
            toastDot.Styles.Add(new Style(x => x.OfType<Ellipse>().Class("detached"))
            {
                Setters = { new Setter(Shape.FillProperty, new DynamicResourceExtension("StatusDanger")) }
            });

            // Dismissal uses a Click handler rather than a command. Tr returns the button itself,
            // so the handler is attached to the same instance that is placed in the toast grid.
            var dismissButton = Tr(new Button
            {
                [Grid.ColumnProperty] = 2,
                Classes = { "icon" },
                Width = 22,
                Height = 22,
                VerticalAlignment = VerticalAlignment.Center,
                Content = new TextBlock { Text = "×", FontSize = 14 },
            }, ToolTip.TipProperty, "Main_Dismiss");
            dismissButton.Click += OnToastDismissClick;

            // Binding DataContext to Toast makes every binding inside this Border, including its
            // own IsVisible, resolve against the toast object. The toast is visible only while
            // Message is neither null nor empty, and the 52 bottom margin lifts it above the
            // footer.
            var toast = new Border
            {
                [!DataContextProperty] = new Binding("Toast"),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 16, 52),
                MaxWidth = 420,
                Padding = new Thickness(14, 10, 14, 10),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                [!Visual.IsVisibleProperty] = new Binding("Message") { Converter = StringConverters.IsNotNullOrEmpty },
                [!Border.BackgroundProperty] = new DynamicResourceExtension("Surface"),
                [!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderStrong"),
                BoxShadow = BoxShadows.Parse("0 4 16 0 #20000000"),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    Children =
                    {
                        toastDot,
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 1,
                            Margin = new Thickness(10, 0, 10, 0),
                            [!TextBlock.TextProperty] = new Binding("Message"),
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextPrimary"),
                            Classes = { "sm" },
                            VerticalAlignment = VerticalAlignment.Center,
                            TextWrapping = TextWrapping.Wrap,
                        },
                        dismissButton,
                    }
                }
            };

            // The Panel overlays its children in one cell. The toast is added after the main grid,
            // so it draws on top of the content and the footer.
            Content = new Panel
            {
                Children =
                {
                    new Grid
                    {
                        // Two rows: the content, then the Auto-height footer. Two columns: the
                        // 220-wide sidebar, then the content taking the rest. The footer spans
                        // both columns.
                        RowDefinitions = new RowDefinitions("*,Auto"),
                        ColumnDefinitions = new ColumnDefinitions("220,*"),
                        Children = { sidebar, content, footer }
                    },
                    toast,
                }
            };

            // Because the tree is built in code, there is no XAML name scope, and setting Name
            // alone does not make ServerList findable. A NameScope is created here, ServerList is
            // registered in it and the scope is attached to the window; Complete marks
            // registration finished once the whole tree exists.
            var names = new NameScope();
            names.Register("ServerList", serverList);
            NameScope.SetNameScope(this, names);
            names.Complete();
        }

        /// <summary>
        /// Builds a danger-coloured warning strip docked Top and shown while the bool at
        /// visibilityPath is true. It holds a warning glyph, a localized title from titleKey and
        /// the caller's detail TextBlock beneath it.
        /// </summary>
        private static Border CreateDangerBanner(string visibilityPath, string titleKey, TextBlock detail)
        {
            // The caller's TextBlock is changed in place, gaining the xs and secondary classes and
            // wrapping. A control can have only one visual parent, so each call needs its own
            // TextBlock.
            detail.Classes.Add("xs");
            detail.Classes.Add("secondary");
            detail.TextWrapping = TextWrapping.Wrap;

            return new Border
            {
                [DockPanel.DockProperty] = Dock.Top,
                [!Visual.IsVisibleProperty] = new Binding(visibilityPath),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 12),
                [!Border.BackgroundProperty] = new DynamicResourceExtension("StatusDangerSubtle"),
                [!Border.BorderBrushProperty] = new DynamicResourceExtension("StatusDanger"),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "⚠",
                            Classes = { "sm" },
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("StatusDanger"),
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                        new StackPanel
                        {
                            Spacing = 1,
                            VerticalAlignment = VerticalAlignment.Center,
                            Children =
                            {
                                Tr(new TextBlock { Classes = { "sm", "semibold" } }, TextBlock.TextProperty, titleKey),
                                detail,
                            }
                        },
                    }
                }
            };
        }

        /// <summary>
        /// Builds one scrollable device list over GroupedDevices with the given item template. It
        /// is visible only when HasDevices and the view-mode binding are both true; for the compact
        /// view, that means devices are present and UseCompactView is true.
        /// </summary>
        private static ScrollViewer CreateDeviceScroller(Binding viewModeBinding, IDataTemplate itemTemplate)
        {
            var items = new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding("GroupedDevices"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ItemTemplate = itemTemplate,
            };
            // Stretches each item's ContentPresenter container to the full width, so group
            // templates fill the row instead of sizing to their content.
            items.Styles.Add(new Style(x => x.OfType<ContentPresenter>())
            {
                Setters = { new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch) }
            });

            // Horizontal scrolling is disabled so items are measured against the viewport width
            // and must fit it instead of scrolling sideways; vertical scrolling appears only when
            // needed.
            var scroller = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(0, 0, 12, 0),
                [!Visual.IsVisibleProperty] = new MultiBinding
                {
                    Converter = BoolConverters.And,
                    Bindings = { new Binding("HasDevices"), viewModeBinding }
                },
                Content = items,
            };
            // While HasStaleDevices is true, the stale class dims the whole list to 0.55 opacity.
            scroller.BindClass("stale", new Binding("HasStaleDevices"), null!);
            scroller.Styles.Add(new Style(x => x.OfType<ScrollViewer>().Class("stale"))
            {
                Setters = { new Setter(Visual.OpacityProperty, 0.55) }
            });
            return scroller;
        }

        /// <summary>
        /// Attaches localized text to any property. The TrExtension for the key yields either a
        /// binding, which is bound to the property, or a plain value, which is set directly. It
        /// returns the same target so calls can sit inline inside object initializers, as they do
        /// throughout BuildLayout.
        /// </summary>
        private static T Tr<T>(T target, AvaloniaProperty property, string key) where T : AvaloniaObject
        {
            var value = new TrExtension(key).ProvideValue(NoServices);
            if (value is IBinding binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
            return target;
        }
    }
}
