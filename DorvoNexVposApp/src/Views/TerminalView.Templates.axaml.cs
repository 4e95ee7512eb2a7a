/*
 * Builds, in code, the control shown for one batch line of the terminal and a panel that lays such
 * lines out side by side. BuildLine makes a bordered row with a key badge, a title with an
 * optional status, and a large amount with a caret and a unit suffix, each bound by property name
 * to the item's data context. It finds the hosting TerminalView through the service provider, so
 * presses can reach that view's OnBatchLinePressed handler and brushes can be read from its
 * resources. BuildLinesPanel returns a one-row grid.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace DorvoNex.Vpos.App.Views;

public partial class TerminalView : UserControl
{
    private static class ItemTemplates
    {
        public static Control BuildLine(IServiceProvider serviceProvider)
        {
            // Root is null when there is no IRootObjectProvider or the root is not a TerminalView;
            // the press handler and both brush lookups are then skipped.
            var root = (serviceProvider.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject
                as TerminalView;

            var line = new Border();
            line.Classes.Add("bline");
            // The "target" style class is added or removed as IsTarget changes on the bound item.
            line.BindClass("target", new Binding("IsTarget"), null);
            if (root != null)
            {
                // Handling Bubble as well as Direct lets presses that start on the badge or text
                // inside the border still reach the handler.
                line.AddHandler(InputElement.PointerPressedEvent, root.OnBatchLinePressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            }
            line.Cursor = new Cursor(StandardCursorType.Hand);
            line.Bind(ToolTip.TipProperty, new Binding("ToolTipText"));

            // The key badge and the amount size to their content, and the middle column takes the
            // remaining width.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 10d
            };
            line.Child = grid;

            var keyBadge = new Border
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            keyBadge.Classes.Add("bkey");
            var keyText = new TextBlock();
            keyText.Bind(TextBlock.TextProperty, new Binding("Key"));
            keyBadge.Child = keyText;
            grid.Children.Add(keyBadge);

            var info = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 1d
            };
            Grid.SetColumn(info, 1);
            grid.Children.Add(info);

            var title = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                FontSize = 14d,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            info.Children.Add(title);

            var status = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            status.Classes.Add("bstat");
            status.BindClass("ok", new Binding("IsOk"), null);
            status.BindClass("bad", new Binding("IsBad"), null);
            status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            // The status text takes no space when HasStatus is false, so the title sits alone.
            status.Bind(Visual.IsVisibleProperty, new Binding("HasStatus"));
            info.Children.Add(status);

            var amountPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6d,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(amountPanel, 2);
            grid.Children.Add(amountPanel);

            var amount = new TextBlock
            {
                FontSize = 28d,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Consolas, Pretendard, sans-serif")
            };
            amount.Bind(TextBlock.TextProperty, new Binding("AmountText"));
            // When the resource cannot be found, the amount keeps its default foreground.
            if (root?.FindResource("MangoAmberBrush") is IBrush amberBrush)
            {
                amount.Foreground = amberBrush;
            }
            amountPanel.Children.Add(amount);

            // The negative left and top margins pull the caret up against the end of the amount
            // text.
            var caret = new Border
            {
                Height = 24d,
                Margin = new Thickness(-3d, -4d, 0d, 0d)
            };
            caret.Classes.Add("caret");
            caret.Bind(Visual.IsVisibleProperty, new Binding("IsCaretVisible"));
            amountPanel.Children.Add(caret);

            var unit = new TextBlock
            {
                Text = "원",
                FontSize = 14d,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0d, 0d, 0d, 6d)
            };
            // As with the amount, the unit keeps its default colour when this brush is missing.
            if (root?.FindResource("Ink4Brush") is IBrush inkBrush)
            {
                unit.Foreground = inkBrush;
            }
            amountPanel.Children.Add(unit);

            return line;
        }

        public static Panel BuildLinesPanel(IServiceProvider serviceProvider)
        {
            // With Rows = 1, each line gets an equal share of the width, so three lines each take
            // about a third, less the 6-pixel gaps.
            return new UniformGrid
            {
                Rows = 1,
                ColumnSpacing = 6d
            };
        }
    }
}
