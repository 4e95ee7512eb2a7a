/*
 * Builds the visual template for one history entry entirely in code. The result is a bordered card
 * whose grid holds a time/kind column, a status badge, the amount, approval, cancellation and memo
 * details, and the print, reprint and cancel buttons. Nearly every piece is a TextBlock or
 * container bound by path to the row's DataContext. Conditional parts are always created and
 * hidden or shown through IsVisible bindings to boolean flags via ShownWhen. Buttons bind to
 * commands on the enclosing UserControl's DataContext and pass the row's own item as the
 * parameter, so a command acts on the entry it sits in.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using DorvoNex.Vpos.App.Services;

namespace DorvoNex.Vpos.App.Views;

public partial class HistoryView : UserControl
{
    // 내역 한 줄 — 상태 배지, 금액·승인 정보, 취소 정보, 인쇄/재인쇄/취소 버튼.
    private Control BuildHistoryRow()
    {
        var row = new Border
        {
            Classes = { "card", "hrow" },
            Padding = new Thickness(14, 12, 14, 12),
            Focusable = true,
        };
        // Adds or removes the "cancelled" style class as IsCancelled changes, so styles can target
        // cancelled rows as a whole.
        row.BindClass("cancelled", new Binding("IsCancelled"), null!);
        // Listening for both Direct and Bubble routing lets OnRowPressed receive presses raised on
        // the border itself as well as those bubbling up from its children.
        row.AddHandler(PointerPressedEvent, OnRowPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Column 0 is a fixed 76 px time column and column 1 is sized to the status badge. Column
        // 2 takes the remaining width for the details, and columns 3 to 5 fit the three buttons
        // placed by RowButton.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("76,Auto,*,Auto,Auto,Auto"),
            ColumnSpacing = 14,
        };
        row.Child = grid;

        // 시각·구분·청구서/터미널 표시
        var head = new StackPanel { Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        var time = BoundText("TimeText");
        time.FontSize = 17;
        time.FontWeight = FontWeight.Bold;
        head.Children.Add(time);
        head.Children.Add(new Border { Classes = { "chip" }, Child = BoundText("KindText") });
        var invoice = ShownWhen(Badge(Brush(0xFFFFF3C4), new TextBlock { Text = "청구서", Foreground = Brush(0xFF92400E) }), "IsInvoice");
        invoice.HorizontalAlignment = HorizontalAlignment.Left;
        head.Children.Add(invoice);
        var terminal = ShownWhen(Badge(Brush(0xFFE2E8F0), new TextBlock { Text = "터미널", Foreground = Brush(0xFF334155) }), "IsTerminal");
        terminal.HorizontalAlignment = HorizontalAlignment.Left;
        head.Children.Add(terminal);
        // No column is set, so the head stack takes the grid's default column 0.
        grid.Children.Add(head);

        // 상태 배지
        grid.Children.Add(StatusBadge(Brush(0xFFDCFCE7), Brush(0xFF166534), "IsApproved"));
        grid.Children.Add(StatusBadge(Brush(0xFFFFF3C4), Brush(0xFF92400E), "IsPending"));
        // Resource returns null when the key is missing or is not a brush, and the badge then has
        // no background or foreground set.
        grid.Children.Add(StatusBadge(Resource("Paper2Brush"), Resource("Ink4Brush"), "IsCancelled"));

        // 금액·승인·취소 정보
        var body = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(body, 2);

        var amountLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var amount = BoundText("AmountText");
        amount.FontSize = 18;
        amount.FontWeight = FontWeight.Bold;
        amount.VerticalAlignment = VerticalAlignment.Center;
        amountLine.Children.Add(amount);
        amountLine.Children.Add(ShownWhen(BoundText("InvoiceText", "v"), "IsInvoice"));
        var business = ShownWhen(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center }, "HasBusiness");
        ToolTip.SetTip(business, "이 결제를 승인한 사업자예요(다중사업자). 취소도 이 사업자로 나가요.");
        var businessLabel = Label("사업자");
        businessLabel.VerticalAlignment = VerticalAlignment.Center;
        business.Children.Add(businessLabel);
        var businessName = BoundText("BusinessName");
        businessName.Foreground = Brush(0xFF3730A3);
        business.Children.Add(Badge(Brush(0xFFE0E7FF), businessName));
        amountLine.Children.Add(business);
        body.Children.Add(amountLine);

        // A WrapPanel lets the approval items flow onto extra lines when column 2 is narrow. The
        // right margins on each item supply the gaps between them, since the panel itself adds no
        // spacing.
        var approval = new WrapPanel();
        var approvalNo = ShownWhen(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(0, 0, 12, 0) }, "HasApprovalNo");
        approvalNo.Children.Add(Label("승인"));
        approvalNo.Children.Add(BoundText("ApprovalNo", "v", "mono"));
        approval.Children.Add(approvalNo);
        var card = ShownWhen(BoundText("CardText", "v"), "HasCard");
        card.Margin = new Thickness(0, 0, 12, 0);
        approval.Children.Add(card);
        var cardNo = ShownWhen(BoundText("CardNo", "v", "mono"), "HasCardNo");
        cardNo.Margin = new Thickness(0, 0, 12, 0);
        approval.Children.Add(cardNo);
        approval.Children.Add(ShownWhen(new Border { Classes = { "chip" }, Margin = new Thickness(0, 2, 8, 2), Child = BoundText("InstallmentText") }, "HasInstallment"));
        approval.Children.Add(ShownWhen(new Border { Classes = { "chip" }, Margin = new Thickness(0, 2, 8, 2), Child = new TextBlock { Text = "다른 단말기" } }, "IsOtherTerminal"));
        body.Children.Add(approval);

        // The whole cancellation group appears only for cancelled rows. Inside it, the
        // cancel-approval pair also needs HasCancelApprovalNo.
        var cancellation = ShownWhen(new WrapPanel(), "IsCancelled");
        var cancelledAt = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(0, 0, 12, 0) };
        cancelledAt.Children.Add(Label("취소"));
        var cancelledAtText = BoundText("CancelledAtText", "v");
        cancelledAtText.Foreground = Resource("Ink3Brush");
        cancelledAt.Children.Add(cancelledAtText);
        cancellation.Children.Add(cancelledAt);
        var cancelApproval = ShownWhen(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 }, "HasCancelApprovalNo");
        cancelApproval.Children.Add(Label("취소승인"));
        var cancelApprovalNo = BoundText("CancelApprovalNo", "v", "mono");
        cancelApprovalNo.Foreground = Resource("Ink3Brush");
        cancelApproval.Children.Add(cancelApprovalNo);
        cancellation.Children.Add(cancelApproval);
        body.Children.Add(cancellation);

        var warning = ShownWhen(BoundText("WarningText"), "HasWarning");
        warning.Foreground = Resource("WarnBrush");
        warning.FontSize = 12;
        body.Children.Add(warning);

        var details = new StackPanel { Spacing = 1, Margin = new Thickness(0, 2, 0, 0) };
        var items = ShownWhen(BoundText("ItemsText", "v"), "HasItems");
        items.FontWeight = FontWeight.SemiBold;
        details.Children.Add(items);
        var memo = ShownWhen(BoundText("MemoText", "v"), "HasMemo");
        memo.TextWrapping = TextWrapping.Wrap;
        memo.Foreground = Resource("Ink3Brush");
        details.Children.Add(memo);
        body.Children.Add(details);
        grid.Children.Add(body);

        // 인쇄·재인쇄·취소 버튼
        var print = ShownWhen(RowButton(3, "ghost", "PrintPairCommand", "F2"), "CanPrint");
        print.Bind(ContentControl.ContentProperty, new Binding("PrintLabel"));
        grid.Children.Add(print);

        // Reprint has no visibility binding, so it appears on every row.
        var reprint = RowButton(4, "ghost", "ReprintCommand", "Enter");
        reprint.Content = "재인쇄";
        grid.Children.Add(reprint);

        var cancel = ShownWhen(RowButton(5, "danger", "CancelCommand", "Del"), "CanCancel");
        cancel.Content = "취소";
        cancel.MinWidth = 72;
        grid.Children.Add(cancel);

        return row;
    }

    private Border StatusBadge(IBrush? background, IBrush? foreground, string visibleWhen)
    {
        var label = BoundText("StatusText");
        label.Foreground = foreground;
        var badge = ShownWhen(Badge(background, label), visibleWhen);
        badge.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(badge, 1);
        return badge;
    }

    private static Button RowButton(int column, string styleClass, string command, string key)
    {
        var button = new Button { Classes = { styleClass }, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(button, column);
        KeyHint.SetText(button, key);
        KeyHint.SetFocusScoped(button, true);
        // The command is looked up on the DataContext of the nearest UserControl ancestor, not on
        // the row item. For example, "CancelCommand" becomes the path DataContext.CancelCommand.
        button.Bind(Button.CommandProperty, new Binding("DataContext." + command)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        });
        // A Binding with no path yields the button's own DataContext, which is the row's item, so
        // the command receives the entry to act on.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    private static Border Badge(IBrush? background, Control content) =>
        new Border { Classes = { "badge" }, Background = background, Child = content };

    private static TextBlock Label(string text) => new TextBlock { Classes = { "k" }, Text = text };

    /// <summary>
    /// Extra arguments become style classes. For example, BoundText("ApprovalNo", "v", "mono")
    /// gives a block with classes v and mono whose Text follows ApprovalNo, while a call with no
    /// extras adds no class.
    /// </summary>
    private static TextBlock BoundText(string path, params string[] classes)
    {
        var text = new TextBlock();
        text.Classes.AddRange(classes);
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    /// <summary>
    /// Binds IsVisible to the given boolean path and returns the same control with its own type, so
    /// callers can keep setting Margin, Foreground or children afterward.
    /// </summary>
    private static T ShownWhen<T>(T control, string path) where T : Control
    {
        control.Bind(IsVisibleProperty, new Binding(path));
        return control;
    }

    /// <summary>
    /// The value is a packed ARGB colour with alpha in the top byte, so 0xFF… literals are fully
    /// opaque. A new brush is created on each call.
    /// </summary>
    private static IBrush Brush(uint argb) => new ImmutableSolidColorBrush(argb);

    /// <summary>
    /// The lookup happens once, while the row is built, rather than through a resource binding. A
    /// resource that changes later is therefore not reflected in these brushes.
    /// </summary>
    private IBrush? Resource(string key) => this.FindResource(key) as IBrush;
}
