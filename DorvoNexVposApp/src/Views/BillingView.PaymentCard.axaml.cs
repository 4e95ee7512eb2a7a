/*
 * Builds, in code, the card that shows one payment inside the billing view. The card's controls
 * bind to the data context the card receives, which the press handler expects to be a
 * BillPaymentRow. A header grid shows the title, optional metadata, a status badge and the amount.
 * A section shown only when expanded lists the method, the payment lines and a cancel row.
 * Pressing the card sends the row to the view model's DetailPaymentCommand, while the cancel
 * button reaches up to the enclosing UserControl's view model for CancelPaymentCommand and IsIdle.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using DorvoNex.Vpos.App.Services;
using DorvoNex.Vpos.App.ViewModels;

namespace DorvoNex.Vpos.App.Views;

public partial class BillingView : UserControl
{
    public BillingView()
    {
        InitializeComponent();

        // Makes the view reachable with Tab so it can take keyboard focus, setting the flag only
        // when it is not already on.
        if (!KeyboardNavigation.GetIsTabStop(this))
            KeyboardNavigation.SetIsTabStop(this, true);
        // Runs after InitializeComponent, so the XAML-declared content already exists when it is
        // called.
        JoinLayout();
    }

    private void OnPaymentPressed(object? sender, PointerPressedEventArgs e)
    {
        // The handler only acts when the pressed Border's DataContext is a payment row and the view
        // has a BillingViewModel. For any other sender or context the press is left unhandled.
        if (sender is not Border { DataContext: BillPaymentRow row }
            || DataContext is not BillingViewModel vm) return;
        // The row itself is the command parameter; marking the event handled stops it bubbling
        // further, so ancestors of the card do not react to the same press.
        vm.DetailPaymentCommand.Execute(row);
        e.Handled = true;
    }

    private Control BuildPaymentCard()
    {
        // Focusable lets the card itself take keyboard focus.
        var card = new Border
        {
            Focusable = true,
            Padding = new Thickness(14, 12, 14, 12)
        };
        card.Classes.Add("card");
        card.Classes.Add("payment");
        // Adds the "cancelled" style class while the row's IsCancelled is true and removes it when
        // false, so styles can restyle cancelled cards.
        card.BindClass("cancelled", new Binding("IsCancelled"), null);
        // Direct plus Bubble runs the handler for presses on the border and for presses bubbling
        // up from its children, such as the text blocks. A child that marks the press handled
        // first does not trigger it.
        card.AddHandler(PointerPressedEvent, OnPaymentPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var body = new StackPanel { Spacing = 8 };
        card.Child = body;

        // Header: summary, status badge and amount
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 10
        };
        body.Children.Add(header);

        var summary = new StackPanel
        {
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };
        header.Children.Add(summary);

        var title = new TextBlock();
        title.Classes.Add("value");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        summary.Children.Add(title);

        var meta = new WrapPanel();
        // The whole metadata row is hidden when HasMeta is false, and each item inside it also has
        // its own visibility flag.
        meta.Bind(IsVisibleProperty, new Binding("HasMeta"));
        summary.Children.Add(meta);

        var approval = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(0, 0, 12, 0)
        };
        approval.Bind(IsVisibleProperty, new Binding("HasApprovalNo"));
        meta.Children.Add(approval);

        var approvalLabel = new TextBlock { Text = "승인" };
        approvalLabel.Classes.Add("k");
        approval.Children.Add(approvalLabel);

        var approvalNo = new TextBlock();
        approvalNo.Classes.Add("v");
        approvalNo.Classes.Add("mono");
        approvalNo.Bind(TextBlock.TextProperty, new Binding("ApprovalNo"));
        approval.Children.Add(approvalNo);

        var paidAt = new TextBlock { Margin = new Thickness(0, 0, 12, 0) };
        paidAt.Classes.Add("v");
        paidAt.Bind(TextBlock.TextProperty, new Binding("PaidAtText"));
        paidAt.Bind(IsVisibleProperty, new Binding("HasPaidAt"));
        meta.Children.Add(paidAt);

        var cardNumber = new TextBlock { Margin = new Thickness(0, 0, 12, 0) };
        cardNumber.Classes.Add("v");
        cardNumber.Classes.Add("mono");
        cardNumber.Bind(TextBlock.TextProperty, new Binding("CardNumber"));
        cardNumber.Bind(IsVisibleProperty, new Binding("HasCardNumber"));
        meta.Children.Add(cardNumber);

        var installment = new Border { Margin = new Thickness(0, 2, 0, 2) };
        installment.Classes.Add("chip");
        installment.Bind(IsVisibleProperty, new Binding("HasInstallment"));
        var installmentText = new TextBlock();
        installmentText.Bind(TextBlock.TextProperty, new Binding("InstallmentText"));
        installment.Child = installmentText;
        meta.Children.Add(installment);

        // Brushes come from resources looked up once when the card is built. A missing resource or
        // a non-brush value becomes null through the as cast.
        var badge = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            Background = this.FindResource("Paper2Brush") as IBrush
        };
        Grid.SetColumn(badge, 1);
        badge.Classes.Add("badge");
        var badgeText = new TextBlock { Foreground = this.FindResource("Ink3Brush") as IBrush };
        badgeText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        badge.Child = badgeText;
        header.Children.Add(badge);

        var amount = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(amount, 2);
        amount.Bind(TextBlock.TextProperty, new Binding("AmountText"));
        // The "!" prefix negates the binding. This plain amount and the struck-through one below
        // share column 2 with opposite visibility, so exactly one shows: for IsCancelled true,
        // only the struck-through copy is visible.
        amount.Bind(IsVisibleProperty, new Binding("!IsCancelled"));
        header.Children.Add(amount);

        var cancelledAmount = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            TextDecorations = TextDecorations.Strikethrough,
            Foreground = this.FindResource("Ink4Brush") as IBrush
        };
        Grid.SetColumn(cancelledAmount, 2);
        cancelledAmount.Bind(TextBlock.TextProperty, new Binding("AmountText"));
        cancelledAmount.Bind(IsVisibleProperty, new Binding("IsCancelled"));
        header.Children.Add(cancelledAmount);

        // Details shown when the payment is expanded
        var details = new StackPanel { Spacing = 6 };
        // Everything below the header appears only while the row's IsExpanded is true.
        details.Bind(IsVisibleProperty, new Binding("IsExpanded"));
        body.Children.Add(details);

        var divider = new Border
        {
            Height = 1,
            Background = this.FindResource("LineBrush") as IBrush
        };
        details.Children.Add(divider);

        var methodRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        details.Children.Add(methodRow);

        var methodLabel = new TextBlock { Text = "결제수단" };
        methodLabel.Classes.Add("k");
        methodRow.Children.Add(methodLabel);

        var method = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(method, 1);
        method.Classes.Add("v");
        method.Bind(TextBlock.TextProperty, new Binding("MethodText"));
        methodRow.Children.Add(method);

        // Each BillPaymentLine in the row's Lines collection gets a fresh control from
        // BuildPaymentLine, laid out in the panel that BuildPaymentLinesPanel returns.
        var lines = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildPaymentLinesPanel),
            ItemTemplate = new FuncDataTemplate<BillPaymentLine>((_, _) => BuildPaymentLine())
        };
        lines.Bind(ItemsControl.ItemsSourceProperty, new Binding("Lines"));
        details.Children.Add(lines);

        var cancelRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        // The cancel row is shown only when the payment row reports CanCancel.
        cancelRow.Bind(IsVisibleProperty, new Binding("CanCancel"));
        details.Children.Add(cancelRow);

        var cancelNote = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Text = "단말기로 취소 거래를 보냅니다."
        };
        cancelNote.Classes.Add("note");
        cancelRow.Children.Add(cancelNote);

        var cancelButton = new Button
        {
            Content = "결제 취소",
            MinWidth = 92
        };
        Grid.SetColumn(cancelButton, 1);
        cancelButton.Classes.Add("ghost");
        cancelButton.Classes.Add("row");
        KeyHint.SetText(cancelButton, "Enter");
        KeyHint.SetFocusScoped(cancelButton, true);
        // The cancel command lives on the view's view model rather than on the row. The binding
        // therefore climbs to the nearest UserControl ancestor and reads CancelPaymentCommand from
        // its DataContext.
        cancelButton.Bind(Button.CommandProperty, new Binding("DataContext.CancelPaymentCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // An empty Binding passes the card's own DataContext, the payment row, as the command
        // parameter.
        cancelButton.Bind(Button.CommandParameterProperty, new Binding());
        // The button is enabled only while the view model's IsIdle is true, using the same
        // ancestor lookup as the command.
        cancelButton.Bind(IsEnabledProperty, new Binding("DataContext.IsIdle")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        cancelRow.Children.Add(cancelButton);

        return card;
    }
}
