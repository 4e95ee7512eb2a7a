/*
 * Builds the settings screen entirely in code and binds it by property name to a settings view
 * model supplied as the DataContext. The layout is a two-column grid: a fixed sidebar holds the
 * title, keyboard hint, six navigation buttons and a save footer, and a scrolling page holds six
 * sections. PopulateLayout registers every control that is looked up later in a NameScope attached
 * to the view, so the constructor's lookups and the scrolling code only work after it has run.
 * Navigation buttons and Ctrl+Up/Down both go through ShowSection, which measures a section's top
 * inside the scroll content and scrolls it to just below the viewport edge. Each DataContext
 * change asks a settings view model to refresh its device list.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using DorvoNex.Vpos.App.Services;
using DorvoNex.Vpos.App.ViewModels;

namespace DorvoNex.Vpos.App.Views;

public partial class SettingsView : UserControl
{
    /// <summary>The room kept above a section that is scrolled to the top.</summary>
    private const double ScrollPad = 12;

    /// <summary>
    /// Section names in top-to-bottom page order. InitializeComponent pairs them by index with the
    /// nav button names, so both lists must keep the same length and order. Keyboard navigation
    /// also assumes this order matches the layout.
    /// </summary>
    private static readonly string[] Sections =
        ["SecThis", "SecTerminal", "SecAdvanced", "SecDisplay", "SecDevices", "SecAbout"];

    /// <summary>
    /// Builds the whole control tree and wires its handlers, so the named controls can be found as
    /// soon as construction returns.
    /// </summary>
    public SettingsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// PopulateLayout must run first, because every FindControl below resolves through the name
    /// scope it attaches. The section name is copied into a local inside the loop so each click
    /// handler keeps its own value rather than the shared loop index. The DataContextChanged
    /// handler fires on every change; when the new context is null or not a SettingsViewModel, the
    /// null-conditional call skips the refresh.
    /// </summary>
    private void InitializeComponent()
    {
        PopulateLayout(null, this);
        string[] navs = ["NavThis", "NavTerminal", "NavAdvanced", "NavDisplay", "NavDevices", "NavAbout"];
        for (var index = 0; index < navs.Length; index++)
        {
            var section = Sections[index];
            this.FindControl<Button>(navs[index])!.Click += (_, _) => ShowSection(section);
        }
        var scroller = this.FindControl<ScrollViewer>("Scroller")!;
        // The spacer lets the last sections scroll up to the top too.
        scroller.SizeChanged += (_, e) => this.FindControl<Border>("BottomSpacer")!.Height = e.NewSize.Height / 2;
        KeyDown += OnKeyDown;
        DataContextChanged += (_, _) => (DataContext as SettingsViewModel)?.RefreshDevicesCommand.Execute(null);
    }

    /// <summary>
    /// Translates the section's top-left corner (the default point) into the coordinates of the
    /// scroller's content panel, then scrolls so that top sits ScrollPad above the viewport edge.
    /// For example, a section at y=24 gives an offset of 12, and one at y=5 is clamped to 0. When
    /// TranslatePoint yields null, for example because the controls share no visual tree yet,
    /// nothing scrolls. The horizontal offset is always reset to 0.
    /// </summary>
    private void ShowSection(string name)
    {
        var scroller = this.FindControl<ScrollViewer>("Scroller")!;
        var section = this.FindControl<Control>(name)!;
        if (section.TranslatePoint(default, (Visual)scroller.Content!) is { } top)
            scroller.Offset = new Vector(0, Math.Max(0, top.Y - ScrollPad));
    }

    // Ctrl+S saves, Ctrl+Up or Down moves between sections, Esc goes back to the tab before.
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // HasFlag only tests the Control bit, so Ctrl+Shift+S and Ctrl+Alt+Up are also treated as
        // Ctrl combinations.
        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        // When the DataContext is not a SettingsViewModel, Ctrl+S fails here and matches none of
        // the later branches, so it returns without marking the event handled.
        if (ctrl && e.Key == Key.S && DataContext is SettingsViewModel vm)
            vm.SaveCommand.Execute(null);
        else if (ctrl && e.Key is Key.Up or Key.Down)
        {
            var scroller = this.FindControl<ScrollViewer>("Scroller")!;
            // Only visible sections count, so a hidden devices section is skipped when stepping
            // between sections.
            var visible = Sections.Where(name => this.FindControl<Control>(name)!.IsVisible).ToList();
            // The current section is the last visible one whose top lies at or above the offset
            // plus 2×ScrollPad, which is 24 px of tolerance. ShowSection leaves a top exactly
            // ScrollPad below the offset, so a section just jumped to counts as current. A null Y
            // makes the lifted comparison false. If nothing qualifies, the result is -1.
            var current = visible.FindLastIndex(name =>
                this.FindControl<Control>(name)!.TranslatePoint(default, (Visual)scroller.Content!)?.Y
                    <= scroller.Offset.Y + ScrollPad * 2);
            // Steps one section from the current one and clamps to the ends. For example, with six
            // visible sections, Down from index 5 stays at 5, and Up from -1 clamps to 0. Down
            // from -1 lands on index 0, the first section.
            ShowSection(visible[Math.Clamp(current + (e.Key == Key.Up ? -1 : 1), 0, visible.Count - 1)]);
        }
        else if (e.Key == Key.Escape && TopLevel.GetTopLevel(this) is MainWindow main)
            main.GoBackTab();
        else
            return;
        // Reached only by a branch that acted. The final else returns early, so unmatched keys, or
        // Esc when the top level is not MainWindow, keep propagating.
        e.Handled = true;
    }
    /// <summary>
    /// Creates the view's entire layout and a fresh NameScope that receives every control looked up
    /// later by name. The scope is attached and completed only at the end. serviceProvider is used
    /// only inside the item and panel template factories, which run when their lists build items.
    /// </summary>
    private static void PopulateLayout(IServiceProvider? serviceProvider, SettingsView view)
    {
        var names = new NameScope();
        // Lets the view itself take focus so its KeyDown handler can receive the keyboard
        // shortcuts.
        view.Focusable = true;

        // The sidebar column is fixed at 220 px, and the scroller takes all remaining width.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("220,*") };
        view.Content = grid;

        // Left side: navigation and save
        var sideBorder = new Border { BorderThickness = new Thickness(0, 0, 1, 0) };
        // Brushes come from resource observables rather than fixed values, so they follow later
        // changes to those resources.
        sideBorder.Bind(Border.BackgroundProperty, sideBorder.GetResourceObservable("Paper2Brush"));
        sideBorder.Bind(Border.BorderBrushProperty, sideBorder.GetResourceObservable("LineBrush"));
        grid.Children.Add(sideBorder);

        var sideDock = new DockPanel { Margin = new Thickness(14, 20, 14, 16) };
        sideBorder.Child = sideDock;

        var footer = new StackPanel { Spacing = 8 };
        // The footer is docked to the bottom and added before the nav panel. The DockPanel's last
        // child fills the remaining space, which keeps save pinned at the bottom while navigation
        // takes the top.
        DockPanel.SetDock(footer, Dock.Bottom);
        sideDock.Children.Add(footer);

        var saveMessage = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        saveMessage.Bind(TextBlock.TextProperty, new Binding("SaveMessage"));
        saveMessage.Bind(TextBlock.ForegroundProperty, saveMessage.GetResourceObservable("OkBrush"));
        // The save message takes up no space until the view model sets a non-empty SaveMessage.
        saveMessage.Bind(Visual.IsVisibleProperty, new Binding("SaveMessage") { Converter = StringConverters.IsNotNullOrEmpty });
        footer.Children.Add(saveMessage);

        var saveButton = new Button
        {
            Content = "저장",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Height = 46,
            FontSize = 15,
        };
        saveButton.Classes.Add("primary");
        saveButton.Bind(Button.CommandProperty, new Binding("SaveCommand"));
        KeyHint.SetText(saveButton, "Ctrl+S");
        // The leading "!" negates IsBusy, so saving is disabled while the view model reports it is
        // busy. The same pattern guards the detect, port, baud and test controls.
        saveButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
        footer.Children.Add(saveButton);

        var nav = new StackPanel { VerticalAlignment = VerticalAlignment.Top, Spacing = 2 };
        sideDock.Children.Add(nav);

        var title = TextOf("h1", "설정");
        title.Margin = new Thickness(14, 0, 0, 14);
        nav.Children.Add(title);

        var keysRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 6,
            Margin = new Thickness(14, 0, 0, 8),
        };
        var keysTag = new Border { Child = new TextBlock { Text = "키보드" } };
        keysTag.Classes.Add("keys-tag");
        keysRow.Children.Add(keysTag);
        var keysText = TextOf("keys", "Ctrl+↑/↓ 섹션 · Ctrl+S 저장 · Esc 돌아가기");
        Grid.SetColumn(keysText, 1);
        keysRow.Children.Add(keysText);
        nav.Children.Add(keysRow);

        // These six names must match the navs array in InitializeComponent, which looks them up to
        // attach the click handlers.
        nav.Children.Add(NavButton(names, "NavThis", "이 단말기"));
        nav.Children.Add(NavButton(names, "NavTerminal", "결제 단말기 연결"));
        nav.Children.Add(NavButton(names, "NavAdvanced", "고급"));
        nav.Children.Add(NavButton(names, "NavDisplay", "화면"));
        nav.Children.Add(NavButton(names, "NavDevices", "이 학원의 기기"));
        nav.Children.Add(NavButton(names, "NavAbout", "앱 정보 · 업데이트"));

        // Right side: the sections
        var scroller = new ScrollViewer { Name = "Scroller" };
        Grid.SetColumn(scroller, 1);
        // Registered so that InitializeComponent, ShowSection and OnKeyDown can find the scroller
        // through the view's name scope.
        names.Register("Scroller", scroller);
        grid.Children.Add(scroller);

        // Width is capped at 680 and pinned left, so long descriptions wrap instead of stretching
        // across wide windows.
        var page = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 18,
            MaxWidth = 680,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // This panel is the scroller's content, and ShowSection and OnKeyDown cast it to Visual to
        // use as the coordinate space for section positions.
        scroller.Content = page;

        // This terminal
        var secThis = Section(names, "SecThis", 6);
        secThis.Children.Add(TextOf("h2", "이 단말기"));
        secThis.Children.Add(TextOf("label", "단말기 위치 설명"));
        var terminalLabelBox = new TextBox { PlaceholderText = "예) 1층 데스크 / 원장실" };
        terminalLabelBox.Bind(TextBox.TextProperty, new Binding("TerminalLabel"));
        ImeMode.SetHangul(terminalLabelBox, true);
        secThis.Children.Add(terminalLabelBox);
        secThis.Children.Add(TextOf("desc", "학원에 VPOS 가 여러 대면, 망고에듀 웹에서 결제할 단말기를 고를 때 이 이름이 표시돼요."));
        page.Children.Add(secThis);

        page.Children.Add(new Separator());

        // Payment terminal connection
        var secTerminal = Section(names, "SecTerminal", 10);
        secTerminal.Children.Add(TextOf("h2", "결제 단말기 연결"));

        var detectButton = new Button
        {
            Content = "연결된 장비 자동으로 찾기",
            Height = 46,
            FontSize = 15,
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(20, 0, 20, 0),
        };
        detectButton.Classes.Add("primary");
        detectButton.Bind(Button.CommandProperty, new Binding("DetectCommand"));
        detectButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
        secTerminal.Children.Add(detectButton);

        secTerminal.Children.Add(TextOf("desc", "포트 목록만으로는 어떤 장비가 붙어 있는지 알 수 없어서, 후보마다 단말기에 직접 물어봅니다. 시작 전에 단말기 화면을 비워 주세요."));

        var detectPanel = new StackPanel { Spacing = 4 };
        // The detection progress area appears only while IsDetecting is true.
        detectPanel.Bind(Visual.IsVisibleProperty, new Binding("IsDetecting"));

        var runningRow = new Grid { ColumnDefinitions = new ColumnDefinitions("88,*"), ColumnSpacing = 8 };
        var runningLabel = TextOf("label", "포트 · 속도");
        runningLabel.VerticalAlignment = VerticalAlignment.Center;
        runningRow.Children.Add(runningLabel);
        // Lists the BaudRates collection as chips during detection. The same collection also feeds
        // the baud rate ComboBox further down.
        var runningList = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel>(() => ItemTemplates.BuildBaudRatesPanel(serviceProvider!)),
            ItemTemplate = new FuncDataTemplate<int>((_, _) => ItemTemplates.BuildBaudRateChip(serviceProvider!)),
        };
        Grid.SetColumn(runningList, 1);
        runningList.Bind(ItemsControl.ItemsSourceProperty, new Binding("BaudRates"));
        runningRow.Children.Add(runningList);
        detectPanel.Children.Add(runningRow);

        var detectList = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel>(() => ItemTemplates.BuildDetectRowsPanel(serviceProvider!)),
            ItemTemplate = new FuncDataTemplate<DetectRow>((_, _) => ItemTemplates.BuildDetectRow(serviceProvider!)),
        };
        detectList.Bind(ItemsControl.ItemsSourceProperty, new Binding("DetectRows"));
        detectPanel.Children.Add(detectList);
        secTerminal.Children.Add(detectPanel);

        var message = new Border();
        message.Classes.Add("msg");
        // Each class is toggled by its own boolean, so the message border's style follows
        // whichever ok, warn or bad flag the view model raises.
        message.BindClass("ok", new Binding("IsMessageOk"), null!);
        message.BindClass("warn", new Binding("IsMessageWarn"), null!);
        message.BindClass("bad", new Binding("IsMessageBad"), null!);
        // Visibility and text share the Message property, so an empty message hides the whole
        // border.
        message.Bind(Visual.IsVisibleProperty, new Binding("Message") { Converter = StringConverters.IsNotNullOrEmpty });
        var messageText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        messageText.Bind(TextBlock.TextProperty, new Binding("Message"));
        message.Child = messageText;
        secTerminal.Children.Add(message);

        var portRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,140"), ColumnSpacing = 10 };

        var portPanel = new StackPanel { Spacing = 4 };
        portPanel.Children.Add(TextOf("label", "포트"));
        var portCombo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        portCombo.Bind(ItemsControl.ItemsSourceProperty, new Binding("Ports"));
        // SelectedValueBinding is set to "Name", so SelectedPort receives each port's Name while
        // the list shows Display. The view model therefore stores the port's name, not the port
        // object.
        portCombo.Bind(SelectingItemsControl.SelectedValueProperty, new Binding("SelectedPort"));
        portCombo.SelectedValueBinding = new Binding("Name");
        portCombo.DisplayMemberBinding = new Binding("Display");
        portCombo.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
        portPanel.Children.Add(portCombo);
        portRow.Children.Add(portPanel);

        var baudPanel = new StackPanel { Spacing = 4 };
        Grid.SetColumn(baudPanel, 1);
        baudPanel.Children.Add(TextOf("label", "통신 속도"));
        var baudCombo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        baudCombo.Bind(ItemsControl.ItemsSourceProperty, new Binding("BaudRates"));
        // Baud rate items are plain int values, so the selection binds through SelectedItem
        // directly.
        baudCombo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedBaud"));
        baudCombo.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
        baudPanel.Children.Add(baudCombo);
        portRow.Children.Add(baudPanel);
        secTerminal.Children.Add(portRow);

        var testRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 10 };
        var testButton = new Button { Content = "연결 테스트", HorizontalAlignment = HorizontalAlignment.Stretch, Height = 42 };
        testButton.Classes.Add("ghost");
        testButton.Bind(Button.CommandProperty, new Binding("TestConnectionCommand"));
        testButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
        testRow.Children.Add(testButton);
        var printButton = new Button { Content = "테스트 인쇄", HorizontalAlignment = HorizontalAlignment.Stretch, Height = 42 };
        Grid.SetColumn(printButton, 1);
        printButton.Classes.Add("ghost");
        printButton.Bind(Button.CommandProperty, new Binding("TestPrintCommand"));
        printButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
        testRow.Children.Add(printButton);
        secTerminal.Children.Add(testRow);
        page.Children.Add(secTerminal);

        page.Children.Add(new Separator());

        // Advanced
        var secAdvanced = Section(names, "SecAdvanced", 8);
        secAdvanced.Children.Add(TextOf("h2", "고급"));

        // Toggles the view model's AppendLrc setting.
        var lrcCheck = new CheckBox { Content = "전문 끝에 LRC 붙이기" };
        lrcCheck.Bind(ToggleButton.IsCheckedProperty, new Binding("AppendLrc"));
        secAdvanced.Children.Add(lrcCheck);
        var lrcDesc = TextOf("desc", "일부 기종은 이 값이 있어야 응답합니다. 「연결 테스트」가 실패하면 이 항목을 바꿔 다시 시도해 보세요.");
        lrcDesc.Margin = new Thickness(24, 0, 0, 0);
        secAdvanced.Children.Add(lrcDesc);

        var cardPrintPanel = new StackPanel { Spacing = 4, Margin = new Thickness(0, 8, 0, 0) };
        cardPrintPanel.Children.Add(TextOf("label", "승인 후 자동 인쇄 — 카드결제"));
        var cardPrintCombo = ChoiceBox("인쇄 안 함", "1매 (고객용)", "2매 (고객용 + 학원용)");
        // ChoiceBox items have no values of their own, so the selection binds by index. Index 0
        // means no print, and indexes 1 and 2 equal the number of copies.
        cardPrintCombo.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("CardAutoPrintCopies"));
        cardPrintCombo.HorizontalAlignment = HorizontalAlignment.Left;
        cardPrintCombo.Width = 220;
        cardPrintPanel.Children.Add(cardPrintCombo);
        secAdvanced.Children.Add(cardPrintPanel);

        var cashPrintPanel = new StackPanel { Spacing = 4, Margin = new Thickness(0, 4, 0, 0) };
        cashPrintPanel.Children.Add(TextOf("label", "승인 후 자동 인쇄 — 현금영수증"));
        var cashPrintCombo = ChoiceBox("인쇄 안 함", "1매 (고객용)", "2매 (고객용 + 학원용)");
        // The cash receipt combo uses the same three choices and index meaning as the card combo
        // above.
        cashPrintCombo.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("CashAutoPrintCopies"));
        cashPrintCombo.HorizontalAlignment = HorizontalAlignment.Left;
        cashPrintCombo.Width = 220;
        cashPrintPanel.Children.Add(cashPrintCombo);
        secAdvanced.Children.Add(cashPrintPanel);

        var printDesc = TextOf("desc", "이 매수는 «터미널» 탭 결제의 승인 직후 인쇄에 적용돼요. 망고에듀 웹의 영수증 인쇄(결제 화면의 영수증인쇄 체크 포함)는 이 설정과 상관없이 1매 인쇄되고, «청구서» 탭 결제는 자동 인쇄하지 않아요. 안 뽑은 영수증은 결제내역의 재인쇄로 언제든 뽑을 수 있어요.");
        printDesc.Margin = new Thickness(24, 0, 0, 0);
        secAdvanced.Children.Add(printDesc);

        var autoStartCheck = new CheckBox { Content = "윈도우 시작 시 자동 실행 (트레이)", Margin = new Thickness(0, 8, 0, 0) };
        // Binds to the view model's AutoStart flag.
        autoStartCheck.Bind(ToggleButton.IsCheckedProperty, new Binding("AutoStart"));
        secAdvanced.Children.Add(autoStartCheck);
        var autoStartDesc = TextOf("desc", "꺼 두면 부팅 뒤 직접 실행하기 전까지 망고에듀 웹의 단말기 결제·영수증 출력이 이 PC 로 오지 않습니다.");
        autoStartDesc.Margin = new Thickness(24, 0, 0, 0);
        secAdvanced.Children.Add(autoStartDesc);
        page.Children.Add(secAdvanced);

        page.Children.Add(new Separator());

        // Display
        var secDisplay = Section(names, "SecDisplay", 8);
        secDisplay.Children.Add(TextOf("h2", "화면"));
        secDisplay.Children.Add(TextOf("label", "UI 배율"));

        var scaleRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 12 };
        // The range is 80 to 200 percent and snaps to multiples of 5, so a dragged value of 123
        // lands on 125.
        var scaleSlider = new Slider
        {
            Name = "UiScaleSlider",
            Minimum = 80,
            Maximum = 200,
            SmallChange = 5,
            LargeChange = 25,
            TickFrequency = 5,
            IsSnapToTickEnabled = true,
            VerticalAlignment = VerticalAlignment.Center,
        };
        names.Register("UiScaleSlider", scaleSlider);
        // The slider and the percentage text read different properties, UiScalePercent and
        // UiScaleText, so the view model must keep the two in step.
        scaleSlider.Bind(RangeBase.ValueProperty, new Binding("UiScalePercent"));
        scaleRow.Children.Add(scaleSlider);

        var scaleText = new TextBlock
        {
            MinWidth = 48,
            FontWeight = FontWeight.SemiBold,
            FontSize = 15,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
        };
        Grid.SetColumn(scaleText, 1);
        scaleText.Bind(TextBlock.TextProperty, new Binding("UiScaleText"));
        scaleRow.Children.Add(scaleText);

        var resetScaleButton = new Button { Content = "100%" };
        Grid.SetColumn(resetScaleButton, 2);
        resetScaleButton.Classes.Add("ghost");
        // The 100% button only runs ResetUiScaleCommand; it sets no slider value itself.
        resetScaleButton.Bind(Button.CommandProperty, new Binding("ResetUiScaleCommand"));
        scaleRow.Children.Add(resetScaleButton);
        secDisplay.Children.Add(scaleRow);

        secDisplay.Children.Add(TextOf("desc", "막대를 놓으면 적용돼요(키보드 ←/→ 는 한 칸씩 바로). 창 모드면 창 크기도 같은 비율로 바뀌고, 화면을 넘으면 화면에 맞춰요. 메모·확인 창도 같은 배율로 떠요(다음에 뜰 때부터)."));

        var splitLabel = TextOf("label", "화면 분할 — 탭 묶음");
        splitLabel.Margin = new Thickness(0, 10, 0, 0);
        secDisplay.Children.Add(splitLabel);
        secDisplay.Children.Add(TextOf("desc", "헤더 탭을 Ctrl 을 누른 채 누르면 여러 탭이 화면 분할로 함께 떠요(칸 사이 선을 끌어 크기 조절). 같은 묶음으로 정한 탭은 하나만 눌러도 함께 열려요."));

        // One row for each of the four tabs passed to AddGroupRow below.
        var groupGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,160"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            ColumnSpacing = 14,
            RowSpacing = 6,
        };
        // Each row binds a tab's group property to a combo index: 0 means not grouped, 1 means
        // group A and 2 means group B.
        AddGroupRow(groupGrid, 0, "청구서", "InvoiceTabGroup");
        AddGroupRow(groupGrid, 1, "터미널", "TerminalTabGroup");
        AddGroupRow(groupGrid, 2, "결제내역", "HistoryTabGroup");
        AddGroupRow(groupGrid, 3, "설정", "SettingsTabGroup");
        secDisplay.Children.Add(groupGrid);

        var quadCheck = new CheckBox { Content = "4분할 모드 — 탭이 3·4개 열리면 2×2 로 놓기", Margin = new Thickness(0, 6, 0, 0) };
        // Toggles the view model's QuadSplit flag.
        quadCheck.Bind(ToggleButton.IsCheckedProperty, new Binding("QuadSplit"));
        secDisplay.Children.Add(quadCheck);
        var quadDesc = TextOf("desc", "끄면 가로로 나란히 놓아요. 창 모드면 탭 수만큼 창 폭이 늘어나고(4분할이면 높이도), 한 탭으로 돌아오면 원래 크기로 돌아가요. 분할 중 Ctrl+Tab · Ctrl+←/→ 는 칸 사이 이동, Ctrl+1~4 는 그 탭만 보기예요.");
        quadDesc.Margin = new Thickness(24, 0, 0, 0);
        secDisplay.Children.Add(quadDesc);
        page.Children.Add(secDisplay);

        var devicesSeparator = new Separator();
        // The separator and the devices section share CanManageDevices, so they hide together.
        // While hidden, the section also drops out of Ctrl+Up/Down navigation.
        devicesSeparator.Bind(Visual.IsVisibleProperty, new Binding("CanManageDevices"));
        page.Children.Add(devicesSeparator);

        // Devices of this academy
        var secDevices = Section(names, "SecDevices", 10);
        secDevices.Bind(Visual.IsVisibleProperty, new Binding("CanManageDevices"));

        var devicesHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var devicesTitle = new StackPanel { Spacing = 2 };
        devicesTitle.Children.Add(TextOf("h2", "이 학원의 기기"));
        devicesTitle.Children.Add(TextOf("desc", "다른 자리에 로그인해 둔 VPOS 를 여기서 로그아웃할 수 있어요. 로그아웃된 기기는 그 자리에서 다시 로그인해야 합니다."));
        devicesHeader.Children.Add(devicesTitle);

        var refreshButton = new Button { Content = "새로고침", VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumn(refreshButton, 1);
        refreshButton.Classes.Add("ghost");
        refreshButton.Bind(Button.CommandProperty, new Binding("RefreshDevicesCommand"));
        // Refreshing is disabled while a device load is running, so repeated clicks cannot start
        // overlapping loads from this button.
        refreshButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsLoadingDevices"));
        devicesHeader.Children.Add(refreshButton);
        secDevices.Children.Add(devicesHeader);

        var devicesLoading = new ProgressBar { IsIndeterminate = true, Height = 3 };
        devicesLoading.Bind(Visual.IsVisibleProperty, new Binding("IsLoadingDevices"));
        devicesLoading.Bind(TemplatedControl.ForegroundProperty, devicesLoading.GetResourceObservable("MangoAmberBrush"));
        secDevices.Children.Add(devicesLoading);

        var confirmCard = new Border();
        confirmCard.Classes.Add("card");
        // The card shows whenever LogoutConfirmText is non-empty. The buttons inside need
        // PendingLogout to be non-null as well, so the text can appear without any actions.
        confirmCard.Bind(Visual.IsVisibleProperty, new Binding("LogoutConfirmText") { Converter = StringConverters.IsNotNullOrEmpty });
        var confirmPanel = new StackPanel { Spacing = 10 };
        confirmCard.Child = confirmPanel;

        var confirmText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        confirmText.Bind(TextBlock.TextProperty, new Binding("LogoutConfirmText"));
        confirmPanel.Children.Add(confirmText);

        var confirmButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        confirmButtons.Bind(Visual.IsVisibleProperty, new Binding("PendingLogout") { Converter = ObjectConverters.IsNotNull });
        var logoutButton = new Button { Content = "로그아웃 진행" };
        logoutButton.Classes.Add("danger");
        logoutButton.Bind(Button.CommandProperty, new Binding("ConfirmLogoutCommand"));
        confirmButtons.Children.Add(logoutButton);
        var cancelButton = new Button { Content = "아니오" };
        cancelButton.Classes.Add("ghost");
        cancelButton.Bind(Button.CommandProperty, new Binding("CancelLogoutCommand"));
        confirmButtons.Children.Add(cancelButton);
        confirmPanel.Children.Add(confirmButtons);
        secDevices.Children.Add(confirmCard);

        var devicesList = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel>(() => ItemTemplates.BuildDevicesPanel(serviceProvider!)),
            ItemTemplate = new FuncDataTemplate<DeviceRow>((_, _) => ItemTemplates.BuildDeviceRow(serviceProvider!)),
        };
        // Device rows are built by ItemTemplates for each item in the Devices collection.
        devicesList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Devices"));
        secDevices.Children.Add(devicesList);
        page.Children.Add(secDevices);

        page.Children.Add(new Separator());

        // About and updates
        var secAbout = Section(names, "SecAbout", 10);
        secAbout.Children.Add(TextOf("h2", "앱 정보 · 업데이트"));

        var aboutCard = new Border { Padding = new Thickness(12) };
        aboutCard.Classes.Add("card");
        var aboutPanel = new StackPanel { Spacing = 8 };
        aboutCard.Child = aboutPanel;

        var infoPanel = new StackPanel { Spacing = 3 };
        infoPanel.Children.Add(BoundText("muted", new Binding("AcademyName")));
        // StringFormat wraps the bound value in fixed text, so a DeviceId of 7 shows as the label
        // followed by 7.
        infoPanel.Children.Add(BoundText("muted", new Binding("DeviceId") { StringFormat = "기기 ID: {0}" }));
        infoPanel.Children.Add(BoundText("muted", new Binding("AppVersion") { StringFormat = "DorvoNex VPOS v{0}" }));
        infoPanel.Children.Add(BoundText("muted", new Binding("InstallInfo")));
        aboutPanel.Children.Add(infoPanel);

        aboutPanel.Children.Add(TextOf("desc", "새 버전은 시작 30초 뒤와 6시간마다 스스로 확인해 내려받아요. 창을 닫아 둔 동안 결제 중이 아니면 몇 분 뒤 조용히 적용되고 트레이로 돌아오며, 창을 열어 둔 동안 받은 것은 다음 시작 때 적용돼요."));

        var updateRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var checkUpdateButton = new Button { Content = "업데이트 확인" };
        checkUpdateButton.Classes.Add("ghost");
        checkUpdateButton.Bind(Button.CommandProperty, new Binding("CheckUpdateCommand"));
        checkUpdateButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsCheckingUpdate"));
        updateRow.Children.Add(checkUpdateButton);

        var restartButton = new Button
        {
            Content = "재시작해 적용",
            Height = 36,
            FontSize = 13,
            Padding = new Thickness(14, 0, 14, 0),
        };
        restartButton.Classes.Add("primary");
        restartButton.Bind(Button.CommandProperty, new Binding("RestartToApplyCommand"));
        // The restart button and the ready text both follow IsUpdateReady and appear together.
        restartButton.Bind(Visual.IsVisibleProperty, new Binding("IsUpdateReady"));
        updateRow.Children.Add(restartButton);

        var readyText = BoundText("muted", new Binding("UpdateReadyText"));
        readyText.VerticalAlignment = VerticalAlignment.Center;
        readyText.Bind(Visual.IsVisibleProperty, new Binding("IsUpdateReady"));
        updateRow.Children.Add(readyText);
        aboutPanel.Children.Add(updateRow);

        var updateStatus = BoundText("desc", new Binding("UpdateStatus"));
        // The status line is hidden until UpdateStatus holds text.
        updateStatus.Bind(Visual.IsVisibleProperty, new Binding("UpdateStatus") { Converter = StringConverters.IsNotNullOrEmpty });
        aboutPanel.Children.Add(updateStatus);

        secAbout.Children.Add(aboutCard);
        page.Children.Add(secAbout);

        // The spacer starts at zero height and is only resized by the scroller's SizeChanged
        // handler.
        var bottomSpacer = new Border { Name = "BottomSpacer", Height = 0 };
        names.Register("BottomSpacer", bottomSpacer);
        page.Children.Add(bottomSpacer);

        // The scope is attached to the view, then completed. Every Register call has to come
        // before Complete.
        NameScope.SetNameScope(view, names);
        names.Complete();
    }

    /// <summary>
    /// Creates static text whose appearance comes from the given style class.
    /// </summary>
    private static TextBlock TextOf(string cssClass, string text)
    {
        var block = new TextBlock { Text = text };
        block.Classes.Add(cssClass);
        return block;
    }

    /// <summary>
    /// Same as TextOf, except the text comes from a binding against the DataContext.
    /// </summary>
    private static TextBlock BoundText(string cssClass, Binding binding)
    {
        var block = new TextBlock();
        block.Classes.Add(cssClass);
        block.Bind(TextBlock.TextProperty, binding);
        return block;
    }

    /// <summary>
    /// Creates a navigation button registered under its name. InitializeComponent attaches its
    /// click handler.
    /// </summary>
    private static Button NavButton(NameScope names, string name, string text)
    {
        var button = new Button { Name = name, Content = text };
        names.Register(name, button);
        button.Classes.Add("nav");
        return button;
    }

    /// <summary>
    /// Creates a named, registered panel that ShowSection and the keyboard handler find by name.
    /// </summary>
    private static StackPanel Section(NameScope names, string name, double spacing)
    {
        var section = new StackPanel { Name = name, Spacing = spacing };
        names.Register(name, section);
        return section;
    }

    /// <summary>
    /// Fills the combo with fixed ComboBoxItems in the given order, with no ItemsSource, so callers
    /// bind SelectedIndex and rely on this order.
    /// </summary>
    private static ComboBox ChoiceBox(params string[] choices)
    {
        var combo = new ComboBox();
        foreach (var choice in choices)
            combo.Items.Add(new ComboBoxItem { Content = choice });
        return combo;
    }

    /// <summary>
    /// Puts the tab label in column 0 and a three-choice group combo in column 1 of the given row.
    /// indexPath names the view model property that holds the selected index, from 0 to 2.
    /// </summary>
    private static void AddGroupRow(Grid grid, int row, string tabName, string indexPath)
    {
        var label = new TextBlock { Text = tabName, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(label, row);
        grid.Children.Add(label);

        var combo = ChoiceBox("묶지 않음", "묶음 A", "묶음 B");
        Grid.SetRow(combo, row);
        Grid.SetColumn(combo, 1);
        combo.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding(indexPath));
        combo.HorizontalAlignment = HorizontalAlignment.Stretch;
        grid.Children.Add(combo);
    }
}
