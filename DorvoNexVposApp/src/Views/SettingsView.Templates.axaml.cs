/*
 * Builds, in code, the item templates for the settings screen's speed list, detection sweep list
 * and device list. Each method takes a service provider and returns either a panel that lays out
 * the items or a control for one item. Item controls bind to the item as their data context, and
 * some also reach the view model of the enclosing UserControl through an ancestor binding.
 */
namespace DorvoNex.Vpos.App.Views {
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Shapes;
    using Avalonia.Data;
    using Avalonia.Data.Converters;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Avalonia.Media.Immutable;
    
    
    public partial class SettingsView : UserControl {
        
        private static class ItemTemplates {

            /// <summary>Panel of the running speed row: the speeds side by side.</summary>
            public static Panel BuildBaudRatesPanel(IServiceProvider serviceProvider) =>
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

            /// <summary>One speed of the running row; it is marked while the sweep probes at that speed.</summary>
            public static Control BuildBaudRateChip(IServiceProvider serviceProvider) {
                var chip = new Border { Padding = new Thickness(8, 2), CornerRadius = new CornerRadius(6) };
                chip.Classes.Add("badge");
                // The converter gets the chip's own speed and the view model's RunningBaud and
                // returns true when Distinct leaves one value, that is when the two are equal. For
                // example, with 9600 and 9600 it returns true, and with 9600 and 115200 it returns
                // false. Two nulls also count as equal.
                var running = new MultiBinding {
                    Converter = new FuncMultiValueConverter<object?, bool>(
                        speeds => speeds.Distinct().Count() == 1),
                    Bindings = {
                        new Binding(),
                        new Binding("DataContext.RunningBaud") {
                            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) {
                                AncestorType = typeof(UserControl),
                            },
                        },
                    },
                };
                // Adds the "running" style class while the converter returns true and removes it
                // when it returns false, so styles can highlight the speed being probed.
                chip.BindClass("running", running, null!);
                var text = new TextBlock();
                // The empty path binds the item itself. The format adds group separators, so
                // 115200 shows as 115,200 under a culture that groups with commas.
                text.Bind(TextBlock.TextProperty, new Binding() { StringFormat = "{0:#,0}" });
                chip.Child = text;
                return chip;
            }

            /// <summary>Panel of the detection rows: one under another.</summary>
            public static Panel BuildDetectRowsPanel(IServiceProvider serviceProvider) => new StackPanel { Spacing = 2 };

            /// <summary>One port × speed cell of the sweep, with its state.</summary>
            public static Control BuildDetectRow(IServiceProvider serviceProvider) {
                var text = new TextBlock { FontSize = 12 };
                text.Classes.Add("desc");
                text.Bind(TextBlock.TextProperty, new Binding("Display"));
                return text;
            }

            /// <summary>Panel of the device list: one card under another.</summary>
            public static Panel BuildDevicesPanel(IServiceProvider serviceProvider) => new StackPanel { Spacing = 8 };
            
            /// <summary>
            /// Builds one device row: a status dot, the user, station and summary in the middle
            /// column, and a logout button in the last.
            /// </summary>
            public static Control BuildDeviceRow(IServiceProvider serviceProvider) {
                var card = new Border {
                    Padding = new Thickness(14, 12, 14, 12)
                };
                card.Classes.Add("card");

                // The columns hold the status dot, the details and the button. The middle column
                // takes the remaining width.
                var grid = new Grid {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    ColumnSpacing = 12
                };
                card.Child = grid;

                // Both dots sit in the same cell of this panel and overlap. Their visibility
                // bindings, IsIdle and its negation, show one of them at a time.
                var statusDot = new Panel {
                    VerticalAlignment = VerticalAlignment.Center
                };
                grid.Children.Add(statusDot);

                var idleDot = new Ellipse {
                    Width = 10,
                    Height = 10,
                    Fill = new ImmutableSolidColorBrush(Color.FromArgb(255, 34, 197, 94))
                };
                statusDot.Children.Add(idleDot);
                idleDot.Bind(Visual.IsVisibleProperty, new Binding("IsIdle"));

                var busyDot = new Ellipse {
                    Width = 10,
                    Height = 10
                };
                statusDot.Children.Add(busyDot);
                // The fill comes from the Ink4Brush resource through an observable, so it follows
                // the resource if it changes, for example on a theme switch.
                busyDot.Bind(Shape.FillProperty, busyDot.GetResourceObservable("Ink4Brush"));
                busyDot.Bind(Visual.IsVisibleProperty, new Binding("!IsIdle"));

                var info = new StackPanel {
                    Spacing = 2,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(info, 1);
                grid.Children.Add(info);

                var header = new StackPanel {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8
                };
                info.Children.Add(header);

                var userName = new TextBlock {
                    FontWeight = FontWeight.SemiBold
                };
                header.Children.Add(userName);
                userName.Bind(TextBlock.TextProperty, new Binding("UserName"));

                var badge = new Border {
                    VerticalAlignment = VerticalAlignment.Center
                };
                badge.Classes.Add("badge");
                header.Children.Add(badge);
                // The background and the foreground at 124 are resource lookups, like the busy
                // dot's fill, rather than fixed colours.
                badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("Paper2Brush"));

                var station = new TextBlock();
                badge.Child = station;
                station.Bind(TextBlock.TextProperty, new Binding("StationDisplay"));
                station.Bind(TextBlock.ForegroundProperty, station.GetResourceObservable("Ink3Brush"));

                var summary = new TextBlock {
                    FontSize = 12
                };
                summary.Classes.Add("note");
                info.Children.Add(summary);
                summary.Bind(TextBlock.TextProperty, new Binding("StatusSummary"));

                var logoutButton = new Button {
                    Content = "원격 로그아웃",
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(logoutButton, 2);
                logoutButton.Classes.Add("danger");
                grid.Children.Add(logoutButton);
                // The button shows only for devices whose HasRemoteSession is true.
                logoutButton.Bind(Visual.IsVisibleProperty, new Binding("HasRemoteSession"));
                // The item's own data context is the device, not the view model, so the command is
                // found on the DataContext of the nearest ancestor UserControl.
                logoutButton.Bind(Button.CommandProperty, new Binding("DataContext.LogoutCommand") {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) {
                        AncestorType = typeof(UserControl)
                    }
                });
                // The empty binding passes the device item itself as the parameter, so the shared
                // command knows which device to log out.
                logoutButton.Bind(Button.CommandParameterProperty, new Binding());

                return card;
            }
        }
    }
}
