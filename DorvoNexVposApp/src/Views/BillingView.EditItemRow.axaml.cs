/*
 * Builds the visual row for one billing item in code, with two layers that share the same three
 * grid columns: editable text boxes and a remove button shown through IsEditable, and read-only
 * text with a badge shown through IsPaid. Every binding holds only a path, so the row takes its
 * values from whatever DataContext it inherits when placed in the view. The remove button reaches
 * past that item context to the enclosing UserControl's DataContext for its command and passes the
 * item itself as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using DorvoNex.Vpos.App.Services;
using DorvoNex.Vpos.App.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace DorvoNex.Vpos.App.Views;

public partial class BillingView : UserControl
{
    private Control BuildItemRow()
    {
        var card = new Border { Padding = new Thickness(12, 10, 12, 10) };
        card.Classes.Add("card");

        // Column 0 stretches for the name, column 1 is fixed at 130 for the amount, and column 2
        // sizes to its content for the remove button or the spacer.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,130,Auto"),
            ColumnSpacing = 8
        };
        card.Child = grid;

        // Editable item name
        var nameBox = new TextBox { MinHeight = 34, PlaceholderText = "항목 이름" };
        nameBox.Classes.Add("edit-name");
        // The edit box and the read-only panel both sit in column 0, and each one's visibility
        // follows its own flag independently of the other.
        nameBox.Bind(TextBox.TextProperty, new Binding("Name"));
        nameBox.Bind(IsVisibleProperty, new Binding("IsEditable"));
        ImeMode.SetHangul(nameBox, true);
        grid.Children.Add(nameBox);

        // Read-only item name with paid badge
        var paidPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        paidPanel.Bind(IsVisibleProperty, new Binding("IsPaid"));

        var nameText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        paidPanel.Children.Add(nameText);

        // The brushes are looked up from this view's resources when the row is built; the as-cast
        // yields null if the resource is not an IBrush.
        var badge = new Border { Background = this.FindResource("Paper2Brush") as IBrush };
        badge.Classes.Add("badge");
        badge.Child = new TextBlock
        {
            Text = "결제됨",
            Foreground = this.FindResource("Ink3Brush") as IBrush
        };
        paidPanel.Children.Add(badge);
        grid.Children.Add(paidPanel);

        // Editable amount
        var costBox = new TextBox
        {
            TextAlignment = TextAlignment.Right,
            MinHeight = 34,
            PlaceholderText = "금액"
        };
        Grid.SetColumn(costBox, 1);
        costBox.Classes.Add("edit-cost");
        costBox.Bind(TextBox.TextProperty, new Binding("AmountText"));
        costBox.Bind(IsVisibleProperty, new Binding("IsEditable"));
        ImeMode.SetHangul(costBox, false);
        // Listening with both Direct and Bubble routing lets the handler receive focus raised on
        // the box itself as well as focus bubbling up from elements inside its template.
        costBox.AddHandler(InputElement.GotFocusEvent, OnAmountGotFocus, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        grid.Children.Add(costBox);

        // Read-only amount
        var amountText = new TextBlock
        {
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold
        };
        Grid.SetColumn(amountText, 1);
        amountText.Bind(TextBlock.TextProperty, new Binding("AmountDisplay"));
        amountText.Bind(IsVisibleProperty, new Binding("IsPaid"));
        grid.Children.Add(amountText);

        // Remove button
        var removeButton = new Button
        {
            MinWidth = 36,
            Padding = new Thickness(0)
        };
        Grid.SetColumn(removeButton, 2);
        removeButton.Classes.Add("ghost");
        removeButton.Bind(IsVisibleProperty, new Binding("IsEditable"));
        KeyHint.SetText(removeButton, "Ctrl+Del");
        KeyHint.SetFocusScoped(removeButton, true);
        // The row's own DataContext is the item, so this binding climbs to the nearest UserControl
        // ancestor and reads RemoveEditItemCommand from that control's DataContext.
        removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveEditItemCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // An empty Binding resolves to the current DataContext, so the command receives the row's
        // item as its parameter.
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(removeButton, "이 항목을 뺀다");
        // The geometry is two diagonals across a 12 by 12 box, drawing an X with rounded ends.
        removeButton.Content = new Path
        {
            Data = Geometry.Parse("M 0,0 L 12,12 M 12,0 L 0,12"),
            Stroke = this.FindResource("Ink2Brush") as IBrush,
            StrokeThickness = 1.8,
            StrokeLineCap = PenLineCap.Round,
            Width = 12,
            Height = 12,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.Children.Add(removeButton);

        // Spacer keeping the column width for paid rows
        var spacer = new Panel { Width = 36 };
        Grid.SetColumn(spacer, 2);
        spacer.Bind(IsVisibleProperty, new Binding("IsPaid"));
        grid.Children.Add(spacer);

        return card;
    }
}
