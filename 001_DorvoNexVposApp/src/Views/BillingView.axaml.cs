using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using DorvoNex.Vpos.App.Services;
using DorvoNex.Vpos.App.ViewModels;

namespace DorvoNex.Vpos.App.Views;

public partial class BillingView : UserControl
{
    private Control BuildMonthCard()
    {
        var card = new Border
        {
            Classes = { "card", "month" },
            Padding = new Thickness(12, 8, 12, 8),
            Focusable = true,
        };
        // Adds the "active" class while the bound item's IsSelected is true, so the selected month
        // can be styled.
        card.BindClass("active", new Binding("IsSelected"), null!);
        // Direct and Bubble are both registered so the card sees presses on itself and on its
        // child elements.
        card.AddHandler(PointerPressedEvent, OnMonthPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // The fixed 104 column keeps the buttons aligned from card to card, and the fixed height
        // keeps every card the same size.
        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,104"),
            ColumnSpacing = 8,
            Height = 64,
        };
        card.Child = layout;

        var summary = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 4,
        };
        layout.Children.Add(summary);

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        summary.Children.Add(header);

        var monthText = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 15,
        };
        monthText.Bind(TextBlock.TextProperty, new Binding("MonthLabel"));
        header.Children.Add(monthText);

        var amountText = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        Grid.SetColumn(amountText, 1);
        amountText.Bind(TextBlock.TextProperty, new Binding("AmountText"));
        header.Children.Add(amountText);

        var details = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
        };
        summary.Children.Add(details);

        var noteText = new TextBlock
        {
            Classes = { "note" },
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 120,
            VerticalAlignment = VerticalAlignment.Center,
        };
        noteText.Bind(TextBlock.TextProperty, new Binding("Note"));
        details.Children.Add(noteText);

        var paidText = new TextBlock { Classes = { "v", "dim" } };
        paidText.Bind(TextBlock.TextProperty, new Binding("PaidText"));
        paidText.Bind(IsVisibleProperty, new Binding("HasPaid"));
        details.Children.Add(paidText);

        var unpaidText = new TextBlock
        {
            Classes = { "v", "danger" },
            FontWeight = FontWeight.Bold,
        };
        unpaidText.Bind(TextBlock.TextProperty, new Binding("UnpaidText"));
        unpaidText.Bind(IsVisibleProperty, new Binding("HasUnpaid"));
        details.Children.Add(unpaidText);

        var actions = new StackPanel
        {
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(actions, 1);
        layout.Children.Add(actions);

        // Create-invoice and pay share the Enter hint; each shows only when its flag is true.
        actions.Children.Add(CreateActionButton("청구서 생성", "Enter", "CanCreateInvoice", "CreateInvoiceCommand", "row", "go"));
        actions.Children.Add(CreateActionButton("결제", "Enter", "CanPay", "PayCommand", "row", "go"));
        actions.Children.Add(CreateActionButton("결제내역", "⇧Enter", "HasHistory", "ShowHistoryCommand", "ghost", "row"));

        // Each notice shows on its own flag and explains why a month offers no action.
        actions.Children.Add(CreateNotice("수납설정 없음", "NoPaymentSetting"));
        actions.Children.Add(CreateNotice("청구 항목 없음", "NoBillingItems"));
        actions.Children.Add(CreateNotice("앱에서 다룰 수 없음", "IsUnsupported"));

        return card;
    }

    private static Button CreateActionButton(string content, string keyHint, string visiblePath, string commandPath, params string[] classes)
    {
        var button = new Button { Content = content };
        button.Classes.AddRange(classes);
        button.Bind(IsVisibleProperty, new Binding(visiblePath));
        KeyHint.SetText(button, keyHint);
        KeyHint.SetFocusScoped(button, true);
        // The command comes from the view model, while the parameter is the card's own item, so
        // one command serves every month.
        button.Bind(Button.CommandProperty, ViewModelBinding(commandPath));
        button.Bind(Button.CommandParameterProperty, new Binding());
        // Every action is disabled while the view model is not idle, which keeps a second action
        // from starting mid-operation.
        button.Bind(IsEnabledProperty, ViewModelBinding("IsIdle"));
        return button;
    }

    private static TextBlock CreateNotice(string text, string visiblePath)
    {
        var notice = new TextBlock
        {
            Classes = { "muted" },
            Text = text,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        notice.Bind(IsVisibleProperty, new Binding(visiblePath));
        return notice;
    }

    /// <summary>
    /// Commands and IsIdle live on the view's own view model, not on the month item, so the binding
    /// climbs to the enclosing UserControl and reads its DataContext.
    /// </summary>
    private static Binding ViewModelBinding(string path) =>
        new Binding($"DataContext.{path}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        };

    /// <summary>
    /// Selects the month whose key sits in the Tag of the nearest Border above the pressed element,
    /// then focuses the card so its keyboard hints apply. If no Border with a string Tag is found,
    /// or the view has no BillingViewModel, only the focus step runs.
    /// </summary>
    private void OnMonthPressed(object? sender, PointerPressedEventArgs e)
    {
        if (((Control)e.Source!).FindAncestorOfType<Border>() is { Tag: string t }
            && DataContext is BillingViewModel vm)
            vm.SelectMonth(t);
        ((Control)sender!).Focus();
    }
}
