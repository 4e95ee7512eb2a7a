using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using DorvoNex.Vpos.App.ViewModels;

namespace DorvoNex.Vpos.App.Views;

/// <summary>
/// 머리글의 탭과 탭 칸. 같은 묶음의 탭은 함께 열리고, Ctrl+클릭은 탭을 분할에 더하거나 뺀다.
/// 4분할이면 3·4개를 2×2 로 놓는다. UI 배율은 내용 전체에, 창 모드면 창 크기에도 적용된다.
/// </summary>
public partial class MainWindow : Window
{
    private static readonly string[] TabNames = ["청구서", "터미널", "결제내역", "설정"];
    private readonly Control?[] _views = new Control?[TabNames.Length];
    private readonly Button[] _tabButtons;
    private List<int> _open = [0];
    private List<int> _before = [0];
    private Size _baseSize;
    private bool _ctrlPress;

    public MainWindow()
    {
        InitializeComponent();
        _baseSize = new Size(Width, Height);
        _tabButtons = TabNames.Select((name, i) =>
        {
            var b = new Button { Content = name, FontSize = 16, Padding = new Thickness(14, 6) };
            b.Classes.Add("tab");
            b.AddHandler(PointerPressedEvent, (_, e) => _ctrlPress = e.KeyModifiers.HasFlag(KeyModifiers.Control), RoutingStrategies.Tunnel);
            b.Click += (_, _) =>
            {
                OnTabPressed(i, _ctrlPress);
                _ctrlPress = false;
            };
            return b;
        }).ToArray();
        TabBar.Children.AddRange(_tabButtons);
        KeyDown += OnWindowKeyDown;
        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainWindowViewModel vm) vm.PropertyChanged += OnViewModelChanged;
            Rebuild();
        };
    }

    private MainWindowViewModel? Vm => DataContext as MainWindowViewModel;

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainWindowViewModel.Settings)) Rebuild();
    }

    // 로그인할 때마다 탭 화면을 새 뷰모델로 만든다.
    private void Rebuild()
    {
        Array.Clear(_views);
        if (Vm?.Settings is { } settings)
        {
            settings.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(SettingsViewModel.UiScalePercent) or nameof(SettingsViewModel.QuadSplit)) ApplyLayout();
            };
            _views[0] = new BillingView { DataContext = Vm.Billing };
            _views[1] = new TerminalView { DataContext = Vm.Terminal };
            _views[2] = new HistoryView { DataContext = Vm.History };
            _views[3] = new SettingsView { DataContext = settings };
        }
        _open = _before = [0];
        ApplyLayout();
    }

    private void OnTabPressed(int tab, bool ctrl)
    {
        var groups = Vm?.Settings?.TabGroups ?? new int[TabNames.Length];
        List<int> next;
        if (ctrl)
            next = _open.Contains(tab) ? (_open.Count > 1 ? _open.Where(t => t != tab).ToList() : _open) : [.. _open.Append(tab).Order()];
        else
            next = groups[tab] == 0 ? [tab] : [.. Enumerable.Range(0, TabNames.Length).Where(t => groups[t] == groups[tab])];
        Open(next);
    }

    private void Open(List<int> tabs)
    {
        if (tabs.SequenceEqual(_open)) return;
        (_before, _open) = (_open, tabs);
        ApplyLayout();
    }

    /// <summary>Esc 로 이전 탭(묶음)으로 돌아간다.</summary>
    public void GoBackTab() => Open(_before);

    private void ApplyLayout()
    {
        var scale = (Vm?.Settings?.UiScalePercent ?? 100) / 100.0;
        Scaler.LayoutTransform = new ScaleTransform(scale, scale);
        var quad = Vm?.Settings?.QuadSplit == true && _open.Count >= 3;
        int cols = quad ? 2 : _open.Count, rows = quad ? 2 : 1;
        TabHost.Children.Clear();
        TabHost.ColumnDefinitions.Clear();
        TabHost.RowDefinitions.Clear();
        for (var c = 0; c < cols; c++)
        {
            if (c > 0) TabHost.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            TabHost.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        }
        for (var r = 0; r < rows; r++)
        {
            if (r > 0) TabHost.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            TabHost.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
        }
        for (var k = 0; k < _open.Count; k++)
        {
            if (_views[_open[k]] is not { } view) continue; // 로그인 전에는 탭 화면이 없다.
            Grid.SetColumn(view, k % cols * 2);
            Grid.SetRow(view, k / cols * 2);
            TabHost.Children.Add(view);
        }
        for (var c = 1; c < cols; c++)
            TabHost.Children.Add(Splitter(c * 2 - 1, null, rows * 2 - 1));
        if (rows > 1) TabHost.Children.Add(Splitter(null, 1, cols * 2 - 1));
        for (var i = 0; i < _tabButtons.Length; i++) _tabButtons[i].Classes.Set("active", _open.Contains(i));

        // 창 모드면 창 크기를 배율과 칸 수에 맞춘다(화면을 넘지 않게).
        if (WindowState == WindowState.Normal)
        {
            var area = Screens.ScreenFromWindow(this)?.WorkingArea.Size.ToSize(RenderScaling) ?? new Size(double.MaxValue, double.MaxValue);
            Width = Math.Min(area.Width, _baseSize.Width * scale * cols);
            Height = Math.Min(area.Height, _baseSize.Height * scale * rows);
        }
    }

    private GridSplitter Splitter(int? column, int? row, int span)
    {
        var s = new GridSplitter { Background = (IBrush?)this.FindResource("LineBrush") };
        if (column is { } c)
        {
            (s.Width, s.ResizeDirection) = (4, GridResizeDirection.Columns);
            Grid.SetColumn(s, c);
            Grid.SetRowSpan(s, span);
        }
        if (row is { } r)
        {
            (s.Height, s.ResizeDirection) = (4, GridResizeDirection.Rows);
            Grid.SetRow(s, r);
            Grid.SetColumnSpan(s, span);
        }
        return s;
    }

    // Ctrl+1~4 그 탭만 보기, Ctrl+Tab · Ctrl+←/→ 분할 칸 사이 이동.
    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control) || Vm?.IsSignedIn != true) return;
        if (e.Key is >= Key.D1 and <= Key.D4)
            Open([e.Key - Key.D1]);
        else if (e.Key is Key.Tab or Key.Left or Key.Right && _open.Count > 1)
        {
            var focused = Array.FindIndex(_views, v => v?.IsKeyboardFocusWithin == true);
            var k = _open.IndexOf(focused);
            _views[_open[(k + (e.Key == Key.Left ? _open.Count - 1 : 1)) % _open.Count]]?.Focus();
        }
        else
            return;
        e.Handled = true;
    }
}
