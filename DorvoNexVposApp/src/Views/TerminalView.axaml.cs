/*
 * Builds the terminal tab entirely in code, with every control bound by property name to a
 * TerminalViewModel set as DataContext. The lines list takes its panel and per-line template from
 * ItemTemplates, passing this view along. Keyboard input is caught at the view itself. OnKeyDown
 * maps digits, Backspace and arrows to the view model's editing methods, unless the key came from
 * a TextBox, and maps Enter and Escape to its pay and abort commands. A new DataContext triggers
 * LoadAsync. The view answers IServiceProvider lookups as its own root object.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using DorvoNex.Vpos.App.Services;
using DorvoNex.Vpos.App.ViewModels;

namespace DorvoNex.Vpos.App.Views;

/// <summary>
/// The terminal tab: one line for each business; amounts are typed on the keypad and card payments and cash
/// receipts approved on the terminal. Digits and Backspace edit the target line's amount, Up and Down choose the
/// target line, Enter pays and Esc stops.
/// </summary>
public partial class TerminalView : UserControl, IServiceProvider, IRootObjectProvider
{
    public TerminalView()
    {
        // The view must be focusable so Focus() on load and on a line press can succeed and
        // KeyDown reaches OnKeyDown when no text box holds focus.
        Focusable = true;
        var page = new DockPanel { Margin = new Thickness(24) };
        Content = page;

        var top = new StackPanel { Spacing = 10 };
        DockPanel.SetDock(top, Dock.Top);
        page.Children.Add(top);
        top.Children.Add(new TextBlock { Text = "터미널", Classes = { "h1" } });
        top.Children.Add(new TextBlock { Text = "숫자 금액 · ↑/↓ 줄 · Enter 결제 · Esc 중단", Classes = { "keys" } });

        var modes = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        var card = new RadioButton { Content = "카드", GroupName = "pay" };
        // The two radios share group "pay"; card shows the inverse of IsCash, while the cash
        // radio's binding carries the choice into IsCash.
        card.Bind(ToggleButton.IsCheckedProperty, new Binding("!IsCash"));
        var cash = new RadioButton { Content = "현금영수증", GroupName = "pay" };
        cash.Bind(ToggleButton.IsCheckedProperty, new Binding("IsCash"));
        modes.Children.Add(card);
        modes.Children.Add(cash);
        top.Children.Add(modes);

        var lines = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel>(() => ItemTemplates.BuildLinesPanel(this)),
            ItemTemplate = new FuncDataTemplate<BatchLine>((_, _) => ItemTemplates.BuildLine(this)),
            Margin = new Thickness(0, 8),
        };
        lines.Bind(ItemsControl.ItemsSourceProperty, new Binding("Lines"));
        top.Children.Add(lines);

        var options = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var installment = new ComboBox { Width = 140 };
        installment.Bind(ItemsControl.ItemsSourceProperty, new Binding("Installments"));
        installment.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("InstallmentIndex"));
        // Installments apply only to card payments and the customer number only to cash receipts,
        // so each is shown by the opposite sense of IsCash.
        installment.Bind(IsVisibleProperty, new Binding("!IsCash"));
        options.Children.Add(installment);
        var customer = new TextBox { Width = 260, PlaceholderText = "휴대폰·사업자·주민번호 (비우면 단말기에서 입력)" };
        customer.Bind(TextBox.TextProperty, new Binding("CustomerNo"));
        customer.Bind(IsVisibleProperty, new Binding("IsCash"));
        ImeMode.SetHangul(customer, false);
        options.Children.Add(customer);
        var pay = new Button { Content = "결제", Padding = new Thickness(28, 8), Classes = { "primary" } };
        pay.Bind(Button.CommandProperty, new Binding("PayCommand"));
        // Pay is disabled and Abort shown exactly while IsBusy is true, so only one of the two is
        // usable at a time.
        pay.Bind(IsEnabledProperty, new Binding("!IsBusy"));
        KeyHint.SetText(pay, "Enter");
        options.Children.Add(pay);
        var abort = new Button { Content = "중단", Classes = { "danger" } };
        abort.Bind(Button.CommandProperty, new Binding("AbortCommand"));
        abort.Bind(IsVisibleProperty, new Binding("IsBusy"));
        KeyHint.SetText(abort, "Esc");
        options.Children.Add(abort);
        top.Children.Add(options);

        var message = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(0, 8) };
        message.Bind(TextBlock.TextProperty, new Binding("Message"));
        // Adds the "bad" style class while IsMessageBad is true and removes it when false.
        message.BindClass("bad", new Binding("IsMessageBad"), null!);
        top.Children.Add(message);

        // KeyDown bubbles up from child controls, including the customer number box, which is why
        // OnKeyDown checks where the key came from.
        KeyDown += OnKeyDown;
        // When the tab is shown, its active line takes the keyboard.
        Loaded += (_, _) => Focus();
        // Runs for every DataContext change; null or other types are skipped by the cast. The task
        // is discarded, so the handler does not wait for loading.
        DataContextChanged += (_, _) => _ = (DataContext as TerminalViewModel)?.LoadAsync();
    }

    /// <summary>
    /// Anything resolving services through this view, as markup extensions do, gets the view itself
    /// as root object; every other service type gets null.
    /// </summary>
    object? IServiceProvider.GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
    object IRootObjectProvider.RootObject => this;
    object IRootObjectProvider.IntermediateRootObject => this;

    /// <summary>
    /// The sender's DataContext is the BatchLine its item template was built for. Focus is taken
    /// back afterwards so that, even after typing in the customer box, the next digit goes to the
    /// chosen line's amount.
    /// </summary>
    private void OnBatchLinePressed(object? sender, PointerPressedEventArgs e)
    {
        if ((sender as Control)?.DataContext is BatchLine line && DataContext is TerminalViewModel vm)
        {
            vm.SelectLine(line);
            Focus();
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Ctrl/Alt keys belong to the window (Ctrl+1~4 tabs), not to the amount.
        var windowKeys = KeyModifiers.Control | KeyModifiers.Alt;
        // Returning without Handled leaves Ctrl and Alt combinations for the window to process.
        if (DataContext is not TerminalViewModel vm || (e.KeyModifiers & windowKeys) != 0) return;
        // Digits, Backspace and arrows typed into a TextBox stay there, but Enter and Escape still
        // pay or abort from any source.
        var inText = e.Source is TextBox;
        // Key values are contiguous, so subtracting the first gives the digit: D7 − D0 = 7, and
        // NumPad7 − NumPad0 = 7 likewise.
        if (e.Key is >= Key.D0 and <= Key.D9 && !inText) vm.TypeDigit(e.Key - Key.D0);
        else if (e.Key is >= Key.NumPad0 and <= Key.NumPad9 && !inText) vm.TypeDigit(e.Key - Key.NumPad0);
        else if (e.Key == Key.Back && !inText) vm.Backspace();
        else if (e.Key is Key.Up or Key.Down && !inText) vm.MoveTarget(e.Key == Key.Up ? -1 : 1);
        else if (e.Key == Key.Enter) vm.PayCommand.Execute(null);
        else if (e.Key == Key.Escape && vm.IsBusy) vm.AbortCommand.Execute(null);
        else return;
        // Reached only for keys acted on above; every other key returns first and stays unhandled.
        e.Handled = true;
    }
}
