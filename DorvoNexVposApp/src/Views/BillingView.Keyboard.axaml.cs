/*
 * Routes keyboard input for the billing screen and puts focus back after the screen refreshes.
 * OnViewKeyDown first works out where focus sits: the search box, a month card, a control inside
 * PanePanel, or a button. It then tries the Pay-pane shortcuts before a general key switch, and
 * each branch calls view-model commands and focus helpers. RestoreFocusAsync turns the view
 * model's LastFocusKey, a "prefix:rest" string, back into a control, polling while bills load. The
 * two Build methods create small panels whose bindings resolve against the surrounding
 * DataContext.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using DorvoNex.Vpos.App.ViewModels;

namespace DorvoNex.Vpos.App.Views;

public partial class BillingView : UserControl
{
    /// <summary>
    /// Because this handler is async void, each branch sets e.Handled before its first await, so
    /// routing that resumes at that await already sees the key as taken.
    /// </summary>
    private async void OnViewKeyDown(object? sender, KeyEventArgs e)
    {
        var vm = Vm;
        // Without a view model or a login, every key is left unhandled and bubbles on.
        if (vm == null || !vm.IsLoggedIn)
        {
            return;
        }

        var focused = Focused;
        bool ctrl = Has(e.KeyModifiers, KeyModifiers.Control);
        bool shift = Has(e.KeyModifiers, KeyModifiers.Shift);
        bool inSearch = focused is TextBox searchBox && searchBox == SearchBox;
        // A month is found only when focus is a Border with the "month" class and a BillMonthRow
        // DataContext; any other focus leaves it null.
        BillMonthRow? month = focused is Border card && focused.DataContext is BillMonthRow row && card.Classes.Contains("month") ? row : null;
        // This is true for anything nested in PanePanel, buttons included, which is why Enter also
        // checks onButton.
        bool inPane = focused != null && PanePanel.IsVisualAncestorOf(focused);
        bool onButton = focused is Button;

        // These checks run before the general switch, so in the Pay pane Ctrl+Insert and
        // Ctrl+Delete act here and never reach the Insert and Delete cases below.
        if (vm.Pane == BillingPane.Pay)
        {
            if (ctrl && e.Key == Key.Z && !shift)
            {
                e.Handled = true;
                FocusAmount(vm.UndoAmount());
                return;
            }

            // && binds tighter than ||, so this matches Ctrl+Y, or Ctrl+Shift+Z.
            if (ctrl && (e.Key == Key.Y || e.Key == Key.Z && shift))
            {
                e.Handled = true;
                FocusAmount(vm.RedoAmount());
                return;
            }

            // Unmodified F-keys map to a month count by their offset from F1, so F1 gives 1 and F3
            // gives 3.
            if (e.Key >= Key.F1 && e.Key <= Key.F12 && e.KeyModifiers == KeyModifiers.None)
            {
                e.Handled = true;
                vm.SelectInstallmentMonths(e.Key - Key.F1 + 1);
                return;
            }

            if (e.Key == Key.OemTilde && e.KeyModifiers == KeyModifiers.None)
            {
                e.Handled = true;
                vm.SelectInstallmentMonths(1);
                return;
            }

            if (ctrl && e.Key == Key.Insert)
            {
                e.Handled = true;
                vm.OpenEditCommand.Execute(null);
                // Passing null opens the editor without a month row; focus then goes to the first
                // edit row.
                await FocusEditRowAsync(0);
                return;
            }

            if (ctrl && e.Key == Key.Delete)
            {
                e.Handled = true;
                vm.DeleteBillCommand.Execute(null);
                return;
            }
        }

        switch (e.Key)
        {
            case Key.Escape:
                // With no pane open, Escape stays unhandled so it can reach outer handlers.
                if (vm.Pane == BillingPane.None)
                {
                    return;
                }

                e.Handled = true;
                await EscapeAsync(vm);
                return;

            case Key.Up:
            case Key.Down:
            {
                // Up gives -1 and Down gives +1. In the search box this moves the student
                // selection while focus stays in the box.
                int delta = e.Key == Key.Up ? -1 : 1;
                if (inSearch)
                {
                    e.Handled = true;
                    vm.MoveStudent(delta);
                    return;
                }

                if (month != null)
                {
                    e.Handled = true;
                    MoveFocus(MonthCards(), delta, false);
                    return;
                }

                // Arrows outside the search box, month cards and pane are left to default
                // handling.
                if (!inPane)
                {
                    return;
                }

                switch (vm.Pane)
                {
                    case BillingPane.Pay:
                        e.Handled = true;
                        MoveFocus(AmountBoxes(), delta, false);
                        break;
                    case BillingPane.Edit:
                        e.Handled = true;
                        MoveEditFocus(focused!, delta);
                        break;
                    case BillingPane.History:
                        e.Handled = true;
                        MoveFocus(PaymentCards(), delta, true);
                        break;
                }

                return;
            }

            case Key.Enter:
                if (inSearch)
                {
                    e.Handled = true;
                    await EnterFromSearchAsync(vm);
                    return;
                }

                if (month != null)
                {
                    e.Handled = true;
                    await EnterOnMonthAsync(vm, month, ctrl, shift);
                    return;
                }

                // Buttons are skipped so Enter keeps activating them in the usual way.
                if (inPane && !onButton)
                {
                    // Enter is marked handled before the pane's first await. A pane that doesn't act on
                    // the key answers false at once, before routing goes on, and so leaves it unhandled.
                    e.Handled = true;
                    e.Handled = await EnterInPaneAsync(vm, focused!);
                }

                return;

            case Key.Space:
                // Space toggles the row's check only on an amount box in the Pay pane, and only
                // when checking is enabled. It is still marked handled when checking is disabled.
                if (vm.Pane == BillingPane.Pay
                    && focused is TextBox amountBox
                    && focused.DataContext is PayItemRow item
                    && amountBox.Classes.Contains("amount"))
                {
                    e.Handled = true;
                    if (item.IsCheckEnabled)
                    {
                        item.IsChecked = !item.IsChecked;
                    }
                }

                return;

            case Key.Insert:
                // Ctrl+Insert is taken only by the Pay-pane shortcut above; in any other pane it
                // does nothing here.
                if (ctrl)
                {
                    return;
                }

                if (month != null)
                {
                    e.Handled = true;
                    vm.OpenEditCommand.Execute(month);
                    await FocusEditRowAsync(0);
                    return;
                }

                if (inPane && vm.Pane == BillingPane.Edit)
                {
                    e.Handled = true;
                    vm.AddEditItemCommand.Execute(null);
                    // A new edit item is appended, so focus goes to the last row, Count - 1.
                    await FocusEditRowAsync(vm.EditItems.Count - 1);
                }

                return;

            case Key.Delete:
                // Plain Delete deletes the bill on a focused month card, or cancels the payment on
                // a focused History payment card.
                if (!ctrl)
                {
                    if (month != null)
                    {
                        e.Handled = true;
                        vm.DeleteBillCommand.Execute(month);
                        return;
                    }

                    if (inPane && vm.Pane == BillingPane.History && focused is Border
                        && focused.DataContext is BillPaymentRow payment)
                    {
                        e.Handled = true;
                        vm.CancelPaymentCommand.Execute(payment);
                    }

                    return;
                }

                // Ctrl+Delete outside the Pay pane removes only the edit row holding focus, and
                // only in the Edit pane.
                if (!inPane || vm.Pane != BillingPane.Edit)
                {
                    return;
                }

                var editRow = EditRowOf(focused!);
                if (editRow == null)
                {
                    return;
                }

                e.Handled = true;
                // The index is read before removal so focus stays at the same position, clamped to
                // the new end. For example, removing index 2 of 3 items leaves 2, and focus goes
                // to Min(2, 1) = 1.
                int index = vm.EditItems.IndexOf(editRow);
                vm.RemoveEditItemCommand.Execute(editRow);
                await FocusEditRowAsync(Math.Min(index, vm.EditItems.Count - 1));
                return;
        }
    }

    /// <summary>
    /// A missing view model, a missing key, or the key "search" sends focus straight to the search
    /// box.
    /// </summary>
    private async Task RestoreFocusAsync()
    {
        var vm = Vm;
        var key = vm?.LastFocusKey;
        if (vm == null || key == null || key == "search")
        {
            FocusSearch();
            return;
        }

        Control? target = null;
        // The loop makes at most 25 tries with 80 ms waits, about two seconds, before it gives up.
        for (int attempt = 0; attempt < 25 && target == null; attempt++)
        {
            // No lookup happens while bills load; that try only waits.
            if (!vm.IsLoadingBills)
            {
                // The text before the first colon picks the control family. A key whose pane is
                // not open yields null.
                target = key.Split(':')[0] switch
                {
                    "month" => MonthCards().FirstOrDefault(c => FocusKeyOf(c) == key),
                    "amount" => vm.Pane == BillingPane.Pay ? AmountBoxes().FirstOrDefault(c => FocusKeyOf(c) == key) : null,
                    "payment" => vm.Pane == BillingPane.History ? PaymentCards().FirstOrDefault(c => FocusKeyOf(c) == key) : null,
                    "edit" => vm.Pane == BillingPane.Edit ? EditBoxByKey(key) : null,
                    "create" => vm.Pane == BillingPane.Create ? CreateButton : null,
                    "pay" => vm.Pane == BillingPane.Pay ? PayButton : null,
                    _ => null,
                };

                bool isMonthKey = key.StartsWith("month:", StringComparison.Ordinal);
                // Since && binds before ||, the loop gives up at once on a non-month key that is
                // not found. It also gives up on a missing month key once month cards exist. It
                // keeps retrying only while no month cards are present yet.
                if (target == null && isMonthKey && MonthCards().Count > 0 || target == null && !isMonthKey)
                {
                    break;
                }
            }

            // Waiting happens after a load-blocked try and after a month key found no cards.
            if (target == null)
            {
                await Task.Delay(80);
            }
        }

        // When nothing matched in time, focus falls back to the search box.
        if (target == null)
        {
            FocusSearch();
            return;
        }

        target.Focus();
        target.BringIntoView();
        // The whole text is selected so typing replaces the current value.
        if (target is TextBox box)
        {
            box.SelectionStart = 0;
            box.SelectionEnd = box.Text?.Length ?? 0;
        }
    }

    /// <summary>
    /// Both bindings are relative paths, so they resolve against the DataContext of wherever this
    /// panel is placed. The chip's visibility follows UnpaidCount.
    /// </summary>
    private static Control BuildUnpaidSummary()
    {
        return new StackPanel
        {
            Spacing = 1,
            Margin = new Thickness(0, 2, 0, 2),
            Children =
            {
                new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    [!TextBlock.TextProperty] = new Binding("SelectedBill.DisplayUnpaidRemaining"),
                },
                new Border
                {
                    Classes = { "chip" },
                    [!Visual.IsVisibleProperty] = new Binding("UnpaidCount"),
                    Margin = new Thickness(0, 2, 0, 0),
                    Child = new TextBlock { Text = "수납설정 없음" },
                },
            },
        };
    }

    /// <summary>
    /// Returns an empty StackPanel with 8-pixel spacing; it has no children or bindings of its own.
    /// </summary>
    private static Control BuildItemsPanel()
    {
        return new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(3, 3, 3, 3),
        };
    }
}
