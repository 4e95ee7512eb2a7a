/*
 * Builds in code the templates for the billing view's lists (month cards with their action buttons
 * and notices, and payment lines) and drives the keyboard through them. Controls are found on
 * demand by walking the visible visual tree and filtering by style class, so focus order follows
 * visual order. Each move or focus records a string focus key in the view model's LastFocusKey.
 * After a pane opens or a command ends, the code waits for a Loaded-priority dispatcher pass and
 * then calls RestoreFocusAsync. JoinLayout must run first to install the templates and the key,
 * double-tap and DataContext hooks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using DorvoNex.Vpos.App.Services;
using DorvoNex.Vpos.App.ViewModels;

namespace DorvoNex.Vpos.App.Views;

public partial class BillingView : UserControl
{
    /// <summary>
    /// One card per BillMonthRow: the list sets the card's DataContext to the row, so the plain
    /// bindings below read row properties, and the "month" class is what MonthCards() searches for.
    /// </summary>
    private Control BuildMonthCard()
    {
        var card = new Border
        {
            Classes = { "card", "month" },
            Padding = new Thickness(12, 8, 12, 8),
            Focusable = true,
        };
        // The "active" class follows the row's IsSelected, so styling tracks selection without
        // code.
        card.BindClass("active", new Binding("IsSelected"), null!);
        // OnMonthPressed reads the month's key from the card's Tag.
        card.Bind(TagProperty, new Binding("Key"));
        // Direct plus Bubble lets presses on the card or its children reach the handler, but
        // presses a child marks handled (such as on a button) do not.
        card.AddHandler(PointerPressedEvent, OnMonthPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // The summary column stretches while the actions column is fixed at 104, and the fixed
        // height keeps every card the same size.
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

        // Auto then star: the month label takes its own width, and the amount sits right-aligned
        // in the rest.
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

        // Capped at 120 with an ellipsis so a long note cannot push the paid and unpaid figures
        // out of the row.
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

        // Which buttons and notices show depends on the row's flags. Both the create and pay
        // buttons hint Enter, because EnterOnMonthAsync tries create before pay.
        actions.Children.Add(CreateActionButton("청구서 생성", "Enter", "CanCreateInvoice", "CreateInvoiceCommand", "row", "go"));
        actions.Children.Add(CreateActionButton("결제", "Enter", "CanPay", "PayCommand", "row", "go"));
        actions.Children.Add(CreateActionButton("결제내역", "⇧Enter", "HasHistory", "ShowHistoryCommand", "ghost", "row"));

        actions.Children.Add(CreateNotice("수납설정 없음", "NoPaymentSetting"));
        actions.Children.Add(CreateNotice("청구 항목 없음", "NoBillingItems"));
        actions.Children.Add(CreateNotice("앱에서 다룰 수 없음", "IsUnsupported"));

        return card;
    }

    /// <summary>
    /// The visibility path is read from the row, but the command comes from the view model through
    /// ViewModelBinding, because the row holds no commands. All buttons are disabled whenever the
    /// view model's IsIdle is false.
    /// </summary>
    private static Button CreateActionButton(string content, string keyHint, string visiblePath, string commandPath, params string[] classes)
    {
        var button = new Button { Content = content };
        button.Classes.AddRange(classes);
        button.Bind(IsVisibleProperty, new Binding(visiblePath));
        KeyHint.SetText(button, keyHint);
        KeyHint.SetFocusScoped(button, true);
        button.Bind(Button.CommandProperty, ViewModelBinding(commandPath));
        // A Binding with no path yields the DataContext itself, so the command receives the whole
        // BillMonthRow, the same argument EnterOnMonthAsync passes.
        button.Bind(Button.CommandParameterProperty, new Binding());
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
    /// Reads a path from the DataContext of the nearest UserControl ancestor instead of the item's
    /// own DataContext. For example, "IsIdle" becomes "DataContext.IsIdle".
    /// </summary>
    private static Binding ViewModelBinding(string path) =>
        new Binding($"DataContext.{path}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        };

    /// <summary>
    /// The pressed element may be a child TextBlock, so the nearest Border above it is taken as the
    /// card and its Tag, bound to Key, names the month. The card is focused even when no month
    /// matched.
    /// </summary>
    private void OnMonthPressed(object? sender, PointerPressedEventArgs e)
    {
        if (((Control)e.Source!).FindAncestorOfType<Border>() is { Tag: string t }
            && DataContext is BillingViewModel vm)
            vm.SelectMonth(t);
        ((Control)sender!).Focus();
    }

    private BillingViewModel? Vm => DataContext as BillingViewModel;

    /// <summary>
    /// Null when the view is not in a window or the focused element is not a Control.
    /// </summary>
    private Control? Focused => TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Control;

    /// <summary>
    /// True only when every bit of flag is set. For example, modifiers Ctrl|Shift with flag Shift
    /// gives true.
    /// </summary>
    private static bool Has(KeyModifiers modifiers, KeyModifiers flag) => (modifiers & flag) == flag;

    // The layout's lists take the card builders as their templates; keys are seen before the controls.
    private void JoinLayout()
    {
        // The data argument is ignored, because the list assigns each built control its
        // DataContext.
        MonthList.ItemTemplate = new FuncDataTemplate<BillMonthRow>((_, _) => BuildMonthCard());
        PayItemsList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildItemsPanel());
        PayItemsList.ItemTemplate = new FuncDataTemplate<PayItemRow>((_, _) => BuildBillingCard());
        EditItemsList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildItemsPanel());
        EditItemsList.ItemTemplate = new FuncDataTemplate<EditItemRow>((_, _) => BuildItemRow());
        PaymentsList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildItemsPanel());
        PaymentsList.ItemTemplate = new FuncDataTemplate<BillPaymentRow>((_, _) => BuildPaymentCard());
        UnpaidSummaryHost.Content = BuildUnpaidSummary();
        AddHandler(KeyDownEvent, OnViewKeyDown, RoutingStrategies.Tunnel);
        StudentList.DoubleTapped += async (_, _) =>
        {
            if (Vm is { } vm) await EnterFromSearchAsync(vm);
        };
        // Runs on every DataContext change so the current view model's commands get the focus
        // hook.
        DataContextChanged += (_, _) => RestoreFocusAfterCommands();
    }

    // After create, save and delete, however they were started, the keyboard goes back to the
    // view's focus key (the month's card), as after Esc.
    private void RestoreFocusAfterCommands()
    {
        if (Vm is not { } vm)
            return;
        var commands = new IAsyncRelayCommand[] { vm.ConfirmCreateCommand, vm.SaveEditCommand, vm.DeleteBillCommand };
        foreach (var command in commands)
        {
            command.PropertyChanged += async (_, change) =>
            {
                // Reacts only when IsRunning falls back to false, so the focus is restored whether
                // the command succeeded or threw.
                if (change.PropertyName == nameof(IAsyncRelayCommand.IsRunning) && !command.IsRunning)
                    await RestoreFocusAsync();
            };
        }
    }

    /// <summary>
    /// Recomputed on each call from the live tree, so only controls in currently visible panes
    /// count, in visual-tree order.
    /// </summary>
    private List<Control> Descendants(Func<Control, bool> match) =>
        this.GetVisualDescendants().OfType<Control>().Where(control => control.IsEffectivelyVisible && match(control))
            .ToList();

    private List<Control> MonthCards() =>
        Descendants(control => control is Border card && card.Classes.Contains("month"));

    private List<Control> AmountBoxes() =>
        Descendants(control => control is TextBox box && box.Classes.Contains("amount"));

    private List<Control> PaymentCards() =>
        Descendants(control => control is Border card && card.Classes.Contains("payment"));

    /// <summary>
    /// Name and cost boxes come out interleaved in row order; MoveEditFocus filters them down to
    /// one column.
    /// </summary>
    private List<Control> EditBoxes() =>
        Descendants(control => control is TextBox box
            && (box.Classes.Contains("edit-name") || box.Classes.Contains("edit-cost")));

    /// <summary>Moves focus by delta within the list; with wrap it goes round, else it stops at the ends.</summary>
    private void MoveFocus(List<Control> list, int delta, bool wrap)
    {
        if (list.Count == 0) return;
        // If focus is outside the list, index is -1 and the first item is chosen whatever the
        // delta.
        var index = list.IndexOf(Focused!);
        // With 4 items and focus on the last, delta +1 gives (3+1+4)%4=0 when wrapping and clamps
        // to 3 otherwise. Adding Count keeps (0-1+4)%4=3 from going negative.
        var next = index < 0
            ? 0
            : wrap ? (index + delta + list.Count) % list.Count : Math.Clamp(index + delta, 0, list.Count - 1);
        list[next].Focus();
        list[next].BringIntoView();
        // Recording the key lets RestoreFocusAsync return here later; moving onto a month card
        // also selects that month.
        if (FocusKeyOf(list[next]) is { } key && Vm is { } vm) vm.LastFocusKey = key;
        if (list[next].DataContext is BillMonthRow month) Vm?.SelectMonth(month.Key);
    }

    // Up/down in the edit pane stays in the same column (name or amount).
    private void MoveEditFocus(Control focused, int delta)
    {
        // Any box without "edit-cost" is treated as being in the name column.
        var column = focused.Classes.Contains("edit-cost") ? "edit-cost" : "edit-name";
        MoveFocus(EditBoxes().Where(box => box.Classes.Contains(column)).ToList(), delta, false);
    }

    private static EditItemRow? EditRowOf(Control focused) => focused.DataContext as EditItemRow;

    /// <summary>
    /// Builds keys such as "month:&lt;Key&gt;" or "amount:&lt;item Id&gt;". Edit keys use the row's
    /// position, so the second row's cost box is "edit:1:cost", and inserting or deleting rows
    /// shifts which row a stored key points to.
    /// </summary>
    private string? FocusKeyOf(Control control) => control.DataContext switch
    {
        BillMonthRow month => "month:" + month.Key,
        PayItemRow item => "amount:" + item.Item.Id,
        BillPaymentRow payment => "payment:" + payment.Payment.Id,
        EditItemRow editRow when Vm is { } vm =>
            $"edit:{vm.EditItems.IndexOf(editRow)}:{(control.Classes.Contains("edit-cost") ? "cost" : "name")}",
        _ => null,
    };

    private Control? EditBoxByKey(string key) => EditBoxes().FirstOrDefault(box => FocusKeyOf(box) == key);

    private void FocusSearch()
    {
        SearchBox.Focus();
        // Selecting all means typing replaces the whole query.
        SearchBox.SelectAll();
    }

    private void FocusAmount(PayItemRow? row)
    {
        // Matches the box by its DataContext reference; nothing happens if no visible amount box
        // belongs to the row.
        if (AmountBoxes().FirstOrDefault(candidate => candidate.DataContext == row) is TextBox box)
        {
            box.Focus();
            box.SelectAll();
        }
    }

    private async Task FocusEditRowAsync(int index)
    {
        // A negative index is ignored. Otherwise the key targets the row's name box and waits for
        // layout so a newly added row's boxes exist before focus is restored.
        if (Vm is { } vm && index >= 0)
        {
            vm.LastFocusKey = $"edit:{index}:name";
            await AfterLayoutAsync();
            await RestoreFocusAsync();
        }
    }

    // A pane that has just opened is laid out before its controls can take focus.
    private static Task AfterLayoutAsync() =>
        Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Loaded).GetTask();

    private async Task EscapeAsync(BillingViewModel vm)
    {
        // The pane closes first so that restoring focus lands on a control that is still visible.
        vm.ClosePane();
        await RestoreFocusAsync();
    }

    private async Task EnterFromSearchAsync(BillingViewModel vm)
    {
        await vm.OpenSelectedStudentAsync();
        await RestoreFocusAsync();
    }

    // Enter on a month creates its invoice or pays it; Shift+Enter shows its payments.
    private async Task EnterOnMonthAsync(BillingViewModel vm, BillMonthRow month, bool ctrl, bool shift)
    {
        // Shift wins over everything. When both create and pay are possible, Enter creates, and
        // when neither is, focus is left alone.
        if (shift) vm.ShowHistoryCommand.Execute(month);
        else if (month.CanCreateInvoice) vm.CreateInvoiceCommand.Execute(month);
        else if (month.CanPay) vm.PayCommand.Execute(month);
        else return;
        // Opening the Pay pane moves the remembered focus to the first payable item's amount box.
        if (vm.Pane == BillingPane.Pay && vm.PayItems.FirstOrDefault(item => item.IsPayable) is { } first)
            vm.LastFocusKey = "amount:" + first.Item.Id;
        await AfterLayoutAsync();
        await RestoreFocusAsync();
    }

    // Enter inside a pane: pay from an amount, save from an edit box, open or close a payment.
    private async Task<bool> EnterInPaneAsync(BillingViewModel vm, Control focused)
    {
        switch (vm.Pane)
        {
            case BillingPane.Pay when focused is TextBox:
                // Breaks rather than returning so focus is restored after paying.
                await vm.ConfirmPayCommand.ExecuteAsync(null);
                break;
            case BillingPane.Edit when focused is TextBox:
                // The save command's end already gives the focus back (RestoreFocusAfterCommands).
                await vm.SaveEditCommand.ExecuteAsync(null);
                return true;
            case BillingPane.History when focused.DataContext is BillPaymentRow row:
                // Opening a payment's detail returns without restoring focus.
                vm.DetailPaymentCommand.Execute(row);
                return true;
            default:
                return false;
        }
        await RestoreFocusAsync();
        return true;
    }

    // A press on a bill card ticks or unticks its item.
    private void OnPayItemPressed(object? sender, PointerPressedEventArgs e)
    {
        // Items whose check is disabled ignore presses.
        if ((sender as Control)?.DataContext is PayItemRow { IsCheckEnabled: true } row) row.IsChecked = !row.IsChecked;
    }

    /// <summary>
    /// Marks the press handled so bubbling handlers registered without handledEventsToo never see
    /// it.
    /// </summary>
    private static void OnSwallowPress(object? sender, PointerPressedEventArgs e) => e.Handled = true;

    /// <summary>
    /// Selecting all on focus lets a new amount replace the old one, and recording the key makes
    /// the box the focus target after later commands, whether it was reached by mouse or keys.
    /// </summary>
    private void OnAmountGotFocus(object? sender, FocusChangedEventArgs e)
    {
        if (sender is not TextBox box) return;
        box.SelectAll();
        if (FocusKeyOf(box) is { } key && Vm is { } vm) vm.LastFocusKey = key;
    }

    private static Panel? BuildPaymentLinesPanel() => new StackPanel { Spacing = 4 };

    private static Control BuildPaymentLine()
    {
        // Name fills the left and the amount takes only its own width on the right, so the amounts
        // line up right-aligned.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var name = new TextBlock { Classes = { "k" } };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        row.Children.Add(name);
        var amount = new TextBlock { Classes = { "v" } };
        Grid.SetColumn(amount, 1);
        amount.Bind(TextBlock.TextProperty, new Binding("AmountText"));
        row.Children.Add(amount);
        return row;
    }
}
