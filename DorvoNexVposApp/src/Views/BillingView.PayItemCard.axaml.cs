/*
 * Builds one billing item card in code rather than markup: a Border holding a header row and a
 * footer row, with nearly every text, check state, visibility and tooltip bound by path to the
 * card's inherited DataContext. Nothing is kept in fields, so the returned card works only once it
 * gets a DataContext exposing these paths. Pointer presses are handled on the whole card, and the
 * checkbox and amount box also register their own press handler, which runs before the card's
 * because PointerPressed bubbles.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using DorvoNex.Vpos.App.Services;

namespace DorvoNex.Vpos.App.Views;

public partial class BillingView : UserControl
{
    /// <summary>
    /// 청구서 카드 한 장: 체크박스·제목·청구 금액, 납부/미납·상태 칩, 결제 금액 입력.
    /// </summary>
    private Border BuildBillingCard()
    {
        var card = new Border { Padding = new Thickness(12, 10, 12, 10) };
        card.Classes.Add("card");
        // Registered on the card itself, so any press inside the card bubbles to this handler
        // unless a child handler stops it.
        card.AddHandler(InputElement.PointerPressedEvent, OnPayItemPressed);

        var body = new StackPanel { Spacing = 8 };
        card.Child = body;

        // 1행: 체크박스 | 제목 | 청구 금액
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 8,
        };
        body.Children.Add(header);

        var check = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        // Bindings without an explicit source resolve against the DataContext, so they follow
        // whichever item is assigned to the card.
        check.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked"));
        check.Bind(InputElement.IsEnabledProperty, new Binding("IsCheckEnabled"));
        // This handler sees presses on the checkbox before they bubble up to the card.
        check.AddHandler(InputElement.PointerPressedEvent, OnSwallowPress);
        header.Children.Add(check);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        header.Children.Add(title);

        var billed = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(billed, 2);
        billed.Children.Add(MakeKey("청구"));
        billed.Children.Add(MakeValue("BilledText"));
        header.Children.Add(billed);

        // 2행: 납부/미납/상태 칩 | 결제 금액
        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
        };
        body.Children.Add(footer);

        // A WrapPanel in the star column lets the paid, unpaid and badge entries move onto extra
        // lines when the Auto pay column leaves little width.
        var summary = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        footer.Children.Add(summary);

        var paid = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(0, 0, 12, 0),
        };
        paid.Children.Add(MakeKey("납부"));
        paid.Children.Add(MakeValue("PaidText", "dim"));
        summary.Children.Add(paid);

        var unpaid = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(0, 0, 12, 0),
        };
        unpaid.Children.Add(MakeKey("미납"));
        unpaid.Children.Add(MakeValue("UnpaidText", "danger"));
        summary.Children.Add(unpaid);

        var chip = new Border { Margin = new Thickness(0, 2, 0, 2) };
        chip.Classes.Add("chip");
        // The chip is hidden, not removed, when HasBadge is false, so the WrapPanel keeps the same
        // children.
        chip.Bind(Visual.IsVisibleProperty, new Binding("HasBadge"));
        var chipText = new TextBlock();
        chipText.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
        chip.Child = chipText;
        summary.Children.Add(chip);

        var pay = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        Grid.SetColumn(pay, 1);
        footer.Children.Add(pay);

        var payLabel = new TextBlock
        {
            Text = "결제",
            VerticalAlignment = VerticalAlignment.Center,
        };
        payLabel.Classes.Add("label");
        pay.Children.Add(payLabel);

        // Width 130 matches payInfo below, so the pay column keeps its width when the view
        // switches between the two.
        var amount = new TextBox
        {
            Width = 130,
            TextAlignment = TextAlignment.Right,
            MinHeight = 34,
        };
        amount.Classes.Add("amount");
        amount.Bind(TextBox.TextProperty, new Binding("PayAmountText"));
        // Bound to IsPayable while payInfo binds to its negation, so exactly one of the two shows
        // in the pay column at a time.
        amount.Bind(Visual.IsVisibleProperty, new Binding("IsPayable"));
        // Called with false for the amount box, the only text input on the card.
        ImeMode.SetHangul(amount, false);
        amount.AddHandler(InputElement.PointerPressedEvent, OnSwallowPress);
        amount.AddHandler(InputElement.GotFocusEvent, OnAmountGotFocus);
        pay.Children.Add(amount);

        var payInfo = new TextBlock
        {
            Width = 130,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
        };
        payInfo.Classes.Add("v");
        payInfo.Classes.Add("dim");
        payInfo.Bind(TextBlock.TextProperty, new Binding("PayInfoText"));
        // The leading "!" negates the boolean value, making this the complement of the amount
        // box's visibility.
        payInfo.Bind(Visual.IsVisibleProperty, new Binding("!IsPayable"));
        payInfo.Bind(ToolTip.TipProperty, new Binding("PayInfoTooltip"));
        pay.Children.Add(payInfo);

        return card;

        static TextBlock MakeKey(string text)
        {
            var key = new TextBlock { Text = text };
            key.Classes.Add("k");
            return key;
        }

        // Every value gets class "v" plus any extras; for example, MakeValue("UnpaidText",
        // "danger") yields classes "v" and "danger" bound to UnpaidText.
        static TextBlock MakeValue(string path, params string[] extraClasses)
        {
            var value = new TextBlock();
            value.Classes.Add("v");
            foreach (var cls in extraClasses) value.Classes.Add(cls);
            value.Bind(TextBlock.TextProperty, new Binding(path));
            return value;
        }
    }
}
