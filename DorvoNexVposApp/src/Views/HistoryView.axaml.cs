/*
 * Builds the payment history screen in code: a header with month navigation, notices, a busy card,
 * and a day index beside scrolling day sections with a sticky header. InitializeComponent
 * registers the named controls in a NameScope, and ShowSection, OnPickerMonthClick and OnLoaded
 * later find them by name. OnInitialized adds tunnelled key handling that forwards navigation and
 * shortcut keys to HistoryViewModel. OnLoaded wires the scroll, size, selection and picker events,
 * the Esc and M keys and the dialog callbacks, and then starts the first load. OnLoaded wires
 * these only when DataContext is a HistoryViewModel at that moment.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using Avalonia.VisualTree;
using DorvoNex.Vpos.App.Services;
using DorvoNex.Vpos.App.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace DorvoNex.Vpos.App.Views;

public partial class HistoryView : UserControl
{
    /// <summary>
    /// The view model is read from DataContext on each key press, not when the handler is added, so
    /// a DataContext set after initialisation is still used.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Tunnel routing lets this handler see keys before the focused child, so a focused button
        // cannot swallow Enter or the arrows first.
        AddHandler(
            KeyDownEvent,
            (_, e) =>
            {
                // With no view model every key keeps routing as usual.
                if (DataContext is not HistoryViewModel vm) return;
                var key = e.Key;
                if (key is Key.Up or Key.Down or Key.Left or Key.Right
                    or Key.PageUp or Key.PageDown or Key.Home or Key.End)
                {
                    // PageUp gives -6 and PageDown +6. Down gives 1, and Up, Left, Right, Home and
                    // End all give -1, so the view model must tell those apart by key.
                    var page =
                        key == Key.PageUp ? -PickerPageSize :
                        key == Key.PageDown ? PickerPageSize :
                        key == Key.Down ? 1 : -1;
                    // The key is marked handled only when the view model uses it; otherwise it
                    // keeps routing to the focused control.
                    if (vm.OnKeyDown(key, page)) e.Handled = true;
                    return;
                }
                // Enter, F2 and Delete are marked handled whether or not a body is shown.
                if (key == Key.Enter) { vm.QuickReprintCommand.Execute(null); e.Handled = true; return; }
                if (key == Key.F2) { vm.QuickMemoCommand.Execute(null); e.Handled = true; return; }
                // The cancel runs without being awaited, so the key is handled at once.
                if (key == Key.Delete) { _ = vm.QuickCancelAsync(); e.Handled = true; return; }
                // The letter and digit shortcuts work only while a body is shown. V also needs a
                // cancelled row, and 2 needs a cash receipt.
                if (vm.HasBody)
                {
                    // The else-if chain runs at most one shortcut per press; V and 2 fall through
                    // unhandled when their extra condition is false.
                    if (key == Key.P) { vm.ReprintRawCommand.Execute(null); e.Handled = true; }
                    else if (key == Key.V && vm.SelectedIsCancelled) { vm.ReprintCommand.Execute(null); e.Handled = true; }
                    else if (key == Key.D1) { vm.SelectApprovalCommand.Execute(null); e.Handled = true; }
                    else if (key == Key.D2 && vm.SelectedHasCashReceipt) { vm.SelectCashCommand.Execute(null); e.Handled = true; }
                }
            },
            RoutingStrategies.Tunnel
        );
    }

    /// <summary>
    /// The row step passed to the view model for PageUp and PageDown; changing it changes both
    /// keys.
    /// </summary>
    private const int PickerPageSize = 6;

    /// <summary>
    /// Both triangles fill an 8×14 box, matching the size set on the arrow path.
    /// </summary>
    private const string LeftArrow = "M 8,0 L 0,7 L 8,14 Z";
    private const string RightArrow = "M 0,0 L 8,7 L 0,14 Z";

    /// <summary>
    /// The scope is attached and completed at the end; the arrows take their height from
    /// MonthButton through a source binding.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();
        Focusable = true;

        var root = new DockPanel { Margin = new Thickness(24, 20, 24, 24) };
        Content = root;

        // Header: title, description, keyboard help and month navigation
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 12),
        };
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var titleBlock = new StackPanel { Spacing = 4 };
        header.Children.Add(titleBlock);

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        titleRow.Children.Add(new TextBlock
        {
            Classes = { "h1" },
            Text = "결제내역",
            VerticalAlignment = VerticalAlignment.Bottom,
        });
        titleRow.Children.Add(new TextBlock
        {
            Classes = { "note" },
            Text = "이 학원의 단말기 결제 — 키패드 즉시결제와 청구서 결제가 함께 보여요",
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 3),
        });
        titleBlock.Children.Add(titleRow);

        titleBlock.Children.Add(new TextBlock
        {
            Classes = { "desc" },
            Text = "카드 취소는 단말기에서 카드를 다시 대면 진행되고, 현금영수증 취소는 거래 내용을 확인한 뒤 진행됩니다. 청구서 결제의 취소는 청구서에도 반영됩니다.",
        });

        var keysRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 8,
        };
        keysRow.Children.Add(new Border
        {
            Classes = { "keys-tag" },
            Child = new TextBlock { Text = "키보드" },
        });
        var keysText = new TextBlock
        {
            Classes = { "keys" },
            Text = "↑/↓ 행 이동 · Enter 재인쇄 · F2 메모 · Del 취소 · ←/→ 달 이동 · M 달 고르기 · Home 최근 · 왼쪽 날짜를 누르면 그날로 이동",
        };
        Grid.SetColumn(keysText, 1);
        keysRow.Children.Add(keysText);
        titleBlock.Children.Add(keysRow);

        var monthNav = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(monthNav, 1);
        header.Children.Add(monthNav);

        var prevMonth = CreateArrowButton(LeftArrow, "PrevMonthCommand", "CanGoPrev");
        prevMonth.Width = 40;
        KeyHint.SetText(prevMonth, "←");
        monthNav.Children.Add(prevMonth);

        var monthButton = new Button
        {
            Name = "MonthButton",
            Classes = { "ghost" },
            Padding = new Thickness(12, 6, 12, 6),
            VerticalAlignment = VerticalAlignment.Center,
        };
        scope.Register("MonthButton", monthButton);
        prevMonth[!HeightProperty] = new Binding("Bounds.Height") { Source = monthButton };
        KeyHint.SetText(monthButton, "M");
        ToolTip.SetTip(monthButton, "달을 골라 바로 보기");
        monthButton.Flyout = CreateMonthPicker();
        monthButton.Content = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("MonthLabel"),
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
        };
        monthNav.Children.Add(monthButton);

        var nextMonth = CreateArrowButton(RightArrow, "NextMonthCommand", "CanGoNext");
        nextMonth.Width = 40;
        nextMonth[!HeightProperty] = new Binding("Bounds.Height") { Source = monthButton };
        KeyHint.SetText(nextMonth, "→");
        monthNav.Children.Add(nextMonth);

        var recentButton = new Button
        {
            Classes = { "ghost" },
            Content = "최근",
            [!Button.CommandProperty] = new Binding("ShowRecentCommand"),
            [!IsVisibleProperty] = new Binding("!IsRecentMode"),
        };
        KeyHint.SetText(recentButton, "Home");
        monthNav.Children.Add(recentButton);

        // Notices
        var billingWarning = new Border
        {
            Classes = { "msg", "warn" },
            Margin = new Thickness(0, 0, 0, 10),
            [!IsVisibleProperty] = new Binding("BillingLoadFailed"),
            Child = new TextBlock
            {
                Text = "청구서 결제 내역을 불러오지 못해 지금은 키패드 즉시결제만 보입니다. 잠시 뒤 다시 열어 주세요.",
                TextWrapping = TextWrapping.Wrap,
            },
        };
        DockPanel.SetDock(billingWarning, Dock.Top);
        root.Children.Add(billingWarning);

        var errorBox = new Border
        {
            Classes = { "msg", "bad" },
            Margin = new Thickness(0, 0, 0, 10),
            [!IsVisibleProperty] = new Binding("ErrorMessage") { Converter = StringConverters.IsNotNullOrEmpty },
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("ErrorMessage"),
                TextWrapping = TextWrapping.Wrap,
            },
        };
        DockPanel.SetDock(errorBox, Dock.Top);
        root.Children.Add(errorBox);

        // Running operation with abort button
        var busyRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12,
        };
        busyRow.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("BusyMessage"),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var abortButton = new Button
        {
            Classes = { "danger" },
            Content = "중단 (Esc)",
            MinWidth = 110,
            VerticalAlignment = VerticalAlignment.Center,
            [!Button.CommandProperty] = new Binding("AbortCommand"),
            [!IsVisibleProperty] = new Binding("CanAbort"),
            Focusable = false,
        };
        KeyHint.SetText(abortButton, "Esc");
        Grid.SetColumn(abortButton, 1);
        busyRow.Children.Add(abortButton);

        var busyProgress = new ProgressBar
        {
            IsIndeterminate = true,
            [!IsVisibleProperty] = new Binding("IsBusy"),
            Height = 4,
        };
        BindResource(busyProgress, ForegroundProperty, "MangoAmberBrush");

        var busyPanel = new StackPanel { Spacing = 10 };
        busyPanel.Children.Add(busyRow);
        busyPanel.Children.Add(busyProgress);

        var busyCard = new Border
        {
            Classes = { "card" },
            Margin = new Thickness(0, 0, 0, 10),
            [!IsVisibleProperty] = new Binding("BusyMessage") { Converter = StringConverters.IsNotNullOrEmpty },
            Child = busyPanel,
        };
        DockPanel.SetDock(busyCard, Dock.Top);
        root.Children.Add(busyCard);

        var loadingBar = new ProgressBar
        {
            IsIndeterminate = true,
            [!IsVisibleProperty] = new Binding("IsLoading"),
            Height = 3,
            Margin = new Thickness(0, 0, 0, 8),
        };
        BindResource(loadingBar, ForegroundProperty, "MangoAmberBrush");
        DockPanel.SetDock(loadingBar, Dock.Top);
        root.Children.Add(loadingBar);

        // Body: empty state or date index beside the sections
        var body = new Panel();
        root.Children.Add(body);

        body.Children.Add(new Border
        {
            Classes = { "card" },
            [!IsVisibleProperty] = new Binding("!HasRows"),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Classes = { "desc" },
                Text = "아직 거래가 없습니다. 단말기 화면에서 결제하거나 청구서를 결제하면 여기에 쌓입니다.",
            },
        });

        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("238,14,*"),
            [!IsVisibleProperty] = new Binding("HasRows"),
        };
        body.Children.Add(content);

        var indexHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,38,38,38") };
        indexHeader.Children.Add(CreateLabel("날짜", 0, TextAlignment.Left));
        indexHeader.Children.Add(CreateLabel("승인", 1, TextAlignment.Right));
        indexHeader.Children.Add(CreateLabel("취소", 2, TextAlignment.Right));
        indexHeader.Children.Add(CreateLabel("합계", 3, TextAlignment.Right));

        var indexHead = new Border { Classes = { "idx-head" }, Child = indexHeader };
        DockPanel.SetDock(indexHead, Dock.Top);

        var indexList = new ItemsControl
        {
            Name = "IndexList",
            [!ItemsControl.ItemsSourceProperty] = new Binding("Sections"),
            ItemsPanel = new FuncTemplate<Panel?>(CreateIndexPanel),
            ItemTemplate = new FuncDataTemplate<HistorySection>((_, _) => BuildIndexRow()),
        };
        scope.Register("IndexList", indexList);

        var indexScroller = new ScrollViewer { Name = "IndexScroller", Content = indexList };
        scope.Register("IndexScroller", indexScroller);

        var indexDock = new DockPanel();
        indexDock.Children.Add(indexHead);
        indexDock.Children.Add(indexScroller);

        content.Children.Add(new Border
        {
            Classes = { "card" },
            Padding = new Thickness(0),
            ClipToBounds = true,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = indexDock,
        });

        var sectionArea = new Panel();
        Grid.SetColumn(sectionArea, 2);
        content.Children.Add(sectionArea);

        var sectionList = new ItemsControl
        {
            Name = "SectionList",
            [!ItemsControl.ItemsSourceProperty] = new Binding("Sections"),
            ItemsPanel = new FuncTemplate<Panel?>(CreateSectionPanel),
            ItemTemplate = new FuncDataTemplate<HistorySection>((_, _) => BuildHistorySection()),
        };
        scope.Register("SectionList", sectionList);

        var bottomSpacer = new Border { Name = "BottomSpacer", Height = 0 };
        scope.Register("BottomSpacer", bottomSpacer);

        var sectionStack = new StackPanel();
        sectionStack.Children.Add(sectionList);
        sectionStack.Children.Add(bottomSpacer);

        var scroller = new ScrollViewer { Name = "Scroller", Content = sectionStack };
        scope.Register("Scroller", scroller);
        sectionArea.Children.Add(scroller);

        var stickyHeader = new Border
        {
            Name = "StickyHeader",
            Classes = { "section-head", "sticky" },
            VerticalAlignment = VerticalAlignment.Top,
            IsVisible = false,
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("StickyTitle"),
                FontWeight = FontWeight.Bold,
                FontSize = 14,
            },
        };
        scope.Register("StickyHeader", stickyHeader);
        sectionArea.Children.Add(stickyHeader);

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// Builds the month picker shown from MonthButton: a year row with arrows, a grid of month
    /// buttons, and a button that shows recent payments.
    /// </summary>
    private Flyout CreateMonthPicker()
    {
        var yearRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        var prevYear = CreateArrowButton(LeftArrow, "PickerPrevYearCommand", "CanPickerPrevYear");
        prevYear.Width = 36;
        // Fixed sizes here, while the month-bar arrows take their height from MonthButton.
        prevYear.Height = 34;
        yearRow.Children.Add(prevYear);

        var yearLabel = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("PickerYearLabel"),
            FontWeight = FontWeight.Bold,
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(yearLabel, 1);
        yearRow.Children.Add(yearLabel);

        var nextYear = CreateArrowButton(RightArrow, "PickerNextYearCommand", "CanPickerNextYear");
        nextYear.Width = 36;
        nextYear.Height = 34;
        Grid.SetColumn(nextYear, 2);
        yearRow.Children.Add(nextYear);

        var months = new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("PickerMonths"),
            ItemsPanel = new FuncTemplate<Panel?>(CreatePickerMonthPanel),
            ItemTemplate = new FuncDataTemplate<PickerMonth>((_, _) => CreatePickerMonthItem()),
        };

        var recent = new Button
        {
            Classes = { "ghost" },
            Content = "최근 30건",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            [!Button.CommandProperty] = new Binding("ShowRecentCommand"),
        };
        // The command comes from the binding; this handler only closes the picker.
        recent.AddHandler(Button.ClickEvent, OnPickerMonthClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(yearRow);
        panel.Children.Add(months);
        panel.Children.Add(recent);

        // Opens below MonthButton, aligned to its right edge.
        return new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedRight,
            ShowMode = FlyoutShowMode.Standard,
            Content = new Border
            {
                Classes = { "card" },
                Padding = new Thickness(12),
                Width = 300,
                Background = Brushes.White,
                Child = panel,
            },
        };
    }

    /// <summary>
    /// Enablement comes from a separate bound property named by canExecute, not from the command;
    /// the caller sets the width and height.
    /// </summary>
    private static Button CreateArrowButton(string geometry, string command, string canExecute)
    {
        return new Button
        {
            Classes = { "ghost" },
            [!Button.CommandProperty] = new Binding(command),
            [!IsEnabledProperty] = new Binding(canExecute),
            Padding = new Thickness(0),
            Content = CreateArrow(geometry),
        };
    }

    private static Path CreateArrow(string geometry)
    {
        // Uniform stretch keeps the triangle's 8 by 14 proportions inside the box.
        var arrow = new Path
        {
            Data = Geometry.Parse(geometry),
            Width = 8,
            Height = 14,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The fill follows the Ink3Brush resource and changes when it changes.
        BindResource(arrow, Shape.FillProperty, "Ink3Brush");
        return arrow;
    }

    /// <summary>
    /// Columns 1 to 3 line up with the "*,38,38,38" index layout, so "승인" passed with column 1 sits
    /// over the ok counts, right-aligned.
    /// </summary>
    private static TextBlock CreateLabel(string text, int column, TextAlignment alignment)
    {
        var label = new TextBlock
        {
            Classes = { "label" },
            Text = text,
        };
        // Column 0 keeps the default left alignment and ignores the passed alignment.
        if (column > 0)
        {
            Grid.SetColumn(label, column);
            label.TextAlignment = alignment;
        }
        return label;
    }

    /// <summary>
    /// Binding to the resource observable updates the brush whenever the resource changes.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));

    /// <summary>
    /// Zero spacing lets index rows touch; the section panel below uses 4.
    /// </summary>
    private static Panel? CreateIndexPanel() => new StackPanel { Spacing = 0 };

    private static Panel? CreateSectionPanel() => new StackPanel { Spacing = 4 };

    /// <summary>
    /// Four columns, so a list of 12 months fills three rows of four.
    /// </summary>
    private static Panel? CreatePickerMonthPanel() =>
        new UniformGrid { Columns = 4, RowSpacing = 6, ColumnSpacing = 6 };

    /// <summary>One month of the picker; a click shows that month and closes the picker.</summary>
    private Control CreatePickerMonthItem()
    {
        // The button's DataContext is the PickerMonth item, and its Label and IsEnabled drive the
        // content and enablement.
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        button.Bind(IsEnabledProperty, new Binding("IsEnabled"));
        // With IsCurrent true the button gets the "primary" class.
        button.BindClass("primary", new Binding("IsCurrent"), null!);
        // Two click handlers run: this one awaits the month load, and the one added below closes
        // the picker at once without waiting for the load.
        button.Click += async (_, _) =>
        {
            // Both contexts are needed: the item from the button and the view model from the view.
            if (button.DataContext is PickerMonth picked && DataContext is HistoryViewModel vm)
                await vm.PickMonthAsync(picked);
        };
        button.AddHandler(Button.ClickEvent, OnPickerMonthClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        return button;
    }

    /// <summary>
    /// Looks up MonthButton in the scope registered during InitializeComponent; if it or its Flyout
    /// is missing, nothing happens.
    /// </summary>
    private void OnPickerMonthClick(object? sender, RoutedEventArgs e) =>
        (this.FindControl<Button>("MonthButton")?.Flyout as Flyout)?.Hide();

    // A press on a row selects it and gives it the focus, so its key hints apply.
    private void OnRowPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a sender whose DataContext is a HistoryRow counts; the event is not marked handled.
        if (sender is Control { DataContext: HistoryRow row } card && DataContext is HistoryViewModel vm)
        {
            vm.SelectRow(row);
            card.Focus();
        }
    }

    /// <summary>Scrolls the sections so that the day's header stands at the top.</summary>
    private void ShowSection(HistorySection section)
    {
        // Searches only inside Scroller; the sticky header is its sibling, so it is never matched.
        var scroller = this.FindControl<ScrollViewer>("Scroller")!;
        var head = scroller.GetVisualDescendants().OfType<Border>()
            .FirstOrDefault(border => border.Classes.Contains("section-head") && border.DataContext == section);
        // TranslatePoint gives the header's position in the scrolled content, so a header at y 420
        // sets the offset to 420. If no matching header is found, the view does not move.
        if (head?.TranslatePoint(default, (Visual)scroller.Content!) is { } top) scroller.Offset = new Vector(0, top.Y);
    }

    // The sticky header names the day at the top of the scrolled sections; the spacer lets the last
    // day scroll up to the top; the selected row is kept in view; Esc aborts and M opens the picker.
    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Without a view model or Scroller, no hooks are attached and LoadAsync is not called.
        if (DataContext is not HistoryViewModel vm || this.FindControl<ScrollViewer>("Scroller") is not { } scroller)
            return;
        var sticky = this.FindControl<Border>("StickyHeader")!;
        // The spacer is kept at 60% of the viewport, so a 500-high viewport gives a 300-high
        // spacer.
        scroller.SizeChanged += (_, size) =>
            this.FindControl<Border>("BottomSpacer")!.Height = size.NewSize.Height * 0.6;
        scroller.ScrollChanged += (_, _) =>
        {
            // The sticky border also carries "section-head", so it is excluded by its class.
            var heads = scroller.GetVisualDescendants().OfType<Border>()
                .Where(border => border.Classes.Contains("section-head") && !border.Classes.Contains("sticky"));
            // Picks the last header found above the offset, relying on headers being found in
            // top-to-bottom order. With headers at 0, 400 and 900 and an offset of 450, the one at
            // 400 is chosen. At offset 0 none qualifies, so the sticky header hides.
            var above = heads.LastOrDefault(head =>
                head.TranslatePoint(default, (Visual)scroller.Content!)?.Y < scroller.Offset.Y);
            vm.StickyTitle = (above?.DataContext as HistorySection)?.Title ?? "";
            sticky.IsVisible = above is not null;
        };
        vm.PropertyChanged += (_, change) =>
        {
            // Reacts only to SelectedRow changes to a non-null row, and scrolls the "hrow" Border
            // whose DataContext is that row into view.
            if (change.PropertyName != nameof(HistoryViewModel.SelectedRow) || vm.SelectedRow is not { } row) return;
            scroller.GetVisualDescendants().OfType<Border>()
                .FirstOrDefault(border => border.Classes.Contains("hrow") && border.DataContext == row)
                ?.BringIntoView();
        };
        var monthButton = this.FindControl<Button>("MonthButton");
        // The picker is refilled each time it opens, so it reflects the view model's state at that
        // time.
        if (monthButton?.Flyout is Flyout picker) picker.Opening += (_, _) => vm.FillPicker();
        // A plain bubbling handler, so it runs after focused children; keys other than the guarded
        // Esc and M are left unhandled.
        KeyDown += (_, keys) =>
        {
            if (keys.Key == Key.Escape && vm.CanAbort)
                vm.AbortCommand.Execute(null);
            else if (keys.Key == Key.M && !vm.IsBusy)
                monthButton?.Flyout?.ShowAt(monthButton);
            else
                return;
            keys.Handled = true;
        };
        // These callbacks let the view model open the memo and confirm windows owned by this
        // view's top-level window, scaled by UiScale; the cast needs that top level to be a
        // Window.
        vm.ShowMemo = memo =>
            new MemoWindow(memo).ShowAtScaleAsync((Window)TopLevel.GetTopLevel(this)!, vm.UiScale);
        vm.Confirm = text => ConfirmWindow.AskAsync((Window)TopLevel.GetTopLevel(this)!, text, vm.UiScale);
        // Loading starts last, after every hook is in place, and is not awaited.
        _ = vm.LoadAsync();
    }
}
