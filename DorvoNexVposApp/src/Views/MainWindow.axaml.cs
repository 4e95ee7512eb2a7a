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
/// The header's tabs and the tab area. Tabs of one group open together, and Ctrl+click adds a tab to the split or
/// takes it out. With the 4-split, three or four tabs sit 2×2. The UI scale applies to all the content and, in a
/// normal window, to the window's size too.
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
        _tabButtons = TabNames.Select((name, tab) =>
        {
            var button = new Button { Content = name, FontSize = 16, Padding = new Thickness(14, 6) };
            button.Classes.Add("tab");
            button.AddHandler(PointerPressedEvent,
                (_, pressed) => _ctrlPress = pressed.KeyModifiers.HasFlag(KeyModifiers.Control),
                RoutingStrategies.Tunnel);
            button.Click += (_, _) =>
            {
                OnTabPressed(tab, _ctrlPress);
                _ctrlPress = false;
            };
            return button;
        }).ToArray();
        TabBar.Children.AddRange(_tabButtons);
        KeyDown += OnWindowKeyDown;
        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainWindowViewModel viewModel) viewModel.PropertyChanged += OnViewModelChanged;
            Rebuild();
        };
    }

    private MainWindowViewModel? Vm => DataContext as MainWindowViewModel;

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs change)
    {
        if (change.PropertyName == nameof(MainWindowViewModel.Settings)) Rebuild();
    }

    // Each sign-in makes the tab screens anew over the new view models.
    private void Rebuild()
    {
        Array.Clear(_views);
        if (Vm?.Settings is { } settings)
        {
            settings.PropertyChanged += (_, change) =>
            {
                var property = change.PropertyName;
                if (property is nameof(SettingsViewModel.UiScalePercent) or nameof(SettingsViewModel.QuadSplit))
                    ApplyLayout();
            };
            _views[0] = new BillingView { DataContext = Vm.Billing };
            _views[1] = new TerminalView { DataContext = Vm.Terminal };
            _views[2] = new HistoryView { DataContext = Vm.History };
            _views[3] = new SettingsView { DataContext = settings };
        }
        _open = [0];
        _before = _open;
        ApplyLayout();
    }

    private void OnTabPressed(int tab, bool ctrl)
    {
        var groups = Vm?.Settings?.TabGroups ?? new int[TabNames.Length];
        List<int> next;
        if (ctrl && _open.Contains(tab))
            next = _open.Count > 1 ? _open.Where(open => open != tab).ToList() : _open;
        else if (ctrl)
            next = [.. _open.Append(tab).Order()];
        else if (groups[tab] == 0)
            next = [tab];
        else
            next = [.. Enumerable.Range(0, TabNames.Length).Where(other => groups[other] == groups[tab])];
        Open(next);
    }

    private void Open(List<int> tabs)
    {
        if (tabs.SequenceEqual(_open)) return;
        _before = _open;
        _open = tabs;
        // A tab change shows its screens anew, so a screen that takes the keyboard when shown takes it.
        TabHost.Children.Clear();
        ApplyLayout();
    }

    /// <summary>Esc goes back to the tab (or group) shown before.</summary>
    public void GoBackTab() => Open(_before);

    private void ApplyLayout()
    {
        var scale = (Vm?.Settings?.UiScalePercent ?? 100) / 100.0;
        Scaler.LayoutTransform = new ScaleTransform(scale, scale);
        var quad = Vm?.Settings?.QuadSplit == true && _open.Count >= 3;
        var columns = quad ? 2 : _open.Count;
        var rows = quad ? 2 : 1;
        // Screens that stay open stay in the grid, so the control that has the keyboard keeps it.
        var openViews = _open.Select(tab => _views[tab]).ToList();
        TabHost.Children.RemoveAll(TabHost.Children.Where(child => !openViews.Contains(child)).ToList());
        TabHost.ColumnDefinitions.Clear();
        TabHost.RowDefinitions.Clear();
        for (var column = 0; column < columns; column++)
        {
            if (column > 0) TabHost.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            TabHost.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        }
        for (var row = 0; row < rows; row++)
        {
            if (row > 0) TabHost.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            TabHost.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
        }
        for (var cell = 0; cell < _open.Count; cell++)
        {
            if (_views[_open[cell]] is not { } view) continue; // There are no tab screens before sign-in.
            Grid.SetColumn(view, cell % columns * 2);
            Grid.SetRow(view, cell / columns * 2);
            if (!TabHost.Children.Contains(view)) TabHost.Children.Add(view);
        }
        for (var column = 1; column < columns; column++)
            TabHost.Children.Add(Splitter(column * 2 - 1, null, rows * 2 - 1));
        if (rows > 1) TabHost.Children.Add(Splitter(null, 1, columns * 2 - 1));
        for (var tab = 0; tab < _tabButtons.Length; tab++) _tabButtons[tab].Classes.Set("active", _open.Contains(tab));

        // A normal window fits its size to the scale and the number of cells (within the screen).
        if (WindowState == WindowState.Normal)
        {
            var area = Screens.ScreenFromWindow(this)?.WorkingArea.Size.ToSize(RenderScaling)
                ?? new Size(double.MaxValue, double.MaxValue);
            Width = Math.Min(area.Width, _baseSize.Width * scale * columns);
            Height = Math.Min(area.Height, _baseSize.Height * scale * rows);
        }
    }

    private GridSplitter Splitter(int? column, int? row, int span)
    {
        var splitter = new GridSplitter { Background = (IBrush?)this.FindResource("LineBrush") };
        if (column is { } splitColumn)
        {
            splitter.Width = 4;
            splitter.ResizeDirection = GridResizeDirection.Columns;
            Grid.SetColumn(splitter, splitColumn);
            Grid.SetRowSpan(splitter, span);
        }
        if (row is { } splitRow)
        {
            splitter.Height = 4;
            splitter.ResizeDirection = GridResizeDirection.Rows;
            Grid.SetRow(splitter, splitRow);
            Grid.SetColumnSpan(splitter, span);
        }
        return splitter;
    }

    // Ctrl+1 to 4 show that tab alone; Ctrl+Tab and Ctrl+Left or Right move between the split's cells.
    private void OnWindowKeyDown(object? sender, KeyEventArgs keys)
    {
        if (!keys.KeyModifiers.HasFlag(KeyModifiers.Control) || Vm?.IsSignedIn != true) return;
        if (keys.Key is >= Key.D1 and <= Key.D4)
        {
            Open([keys.Key - Key.D1]);
        }
        else if (keys.Key is Key.Tab or Key.Left or Key.Right && _open.Count > 1)
        {
            var focused = Array.FindIndex(_views, view => view?.IsKeyboardFocusWithin == true);
            var cell = _open.IndexOf(focused);
            var step = keys.Key == Key.Left ? _open.Count - 1 : 1;
            _views[_open[(cell + step) % _open.Count]]?.Focus();
        }
        else
        {
            return;
        }
        keys.Handled = true;
    }
}
