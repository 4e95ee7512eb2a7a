/*
 * Backs the settings screen. The constructor copies the stored AppSettings into observable fields,
 * the user edits them, and SaveAsync writes every field back, saves the file, applies the
 * autostart key and then tells the server. Detection sweeps every listed port at every default
 * speed, streams each cell's state into DetectRows, and selects the first pair that answered. The
 * connection and print tests borrow the shared terminal's HoldAsync gate, and IsBusy keeps the
 * sweep and both tests from overlapping. Admins list and log out devices through the API in two
 * steps, and updates are checked, downloaded and applied through Velopack's UpdateManager.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorvoNex.Vpos.App.Services;
using DorvoNex.Vpos.Core.Cat;
using DorvoNex.Vpos.Core.Printing;
using DorvoNex.Vpos.Core.Serial;
using Velopack;

namespace DorvoNex.Vpos.App.ViewModels;

/// <summary>An item of the port list: the value is Name, the text shown is Display.</summary>
public sealed record PortItem(string Name, string Display);

/// <summary>The progress of one cell (port × speed) of the detection sweep.</summary>
public sealed record DetectRow(string PortName, int BaudRate, CatProbeState State, string? Detail)
{
    /// <summary>
    /// The speed uses a grouping format, so port COM3 at 115200 shows "COM3 · 115,200bps — "
    /// followed by the state text.
    /// </summary>
    public string Display => $"{PortName} · {BaudRate:#,0}bps — {StateText}";

    /// <summary>
    /// Any state not named here falls to the waiting text.
    /// </summary>
    public string StateText => State switch
    {
        CatProbeState.Probing => "확인 중…",
        CatProbeState.Responded => "응답함",
        CatProbeState.NoResponse => "응답 없음",
        CatProbeState.PortOpenError => "열 수 없음",
        CatProbeState.Skipped => "건너뜀",
        _ => "대기",
    };
}

/// <summary>One device of this academy.</summary>
public sealed record DeviceRow(DeviceInfo Info)
{
    public bool IsIdle => Info.IsOnline;
    public string UserName => string.IsNullOrWhiteSpace(Info.Label) ? "이름 없는 기기" : Info.Label;
    /// <summary>
    /// Other devices show at most the first 8 characters of VposId; Math.Min keeps a shorter id
    /// from throwing on the range slice.
    /// </summary>
    public string StationDisplay => Info.IsThisDevice ? "이 PC" : Info.VposId[..Math.Min(8, Info.VposId.Length)];
    /// <summary>
    /// A session counts as open while the device has no logout time, and this PC never offers one.
    /// </summary>
    public bool HasRemoteSession => !Info.IsThisDevice && Info.LoggedOutAt is null;

    /// <summary>
    /// Null parts are dropped before joining, so a missing version or port leaves no empty " · "
    /// segment. A logout time wins over the last-seen time, so only one of the two ever shows.
    /// </summary>
    public string StatusSummary => string.Join(" · ", new[]
    {
        Info.IsOnline ? "연결됨" : "연결 안 됨",
        Info.AppVersion is { Length: > 0 } version ? "v" + version : null,
        Info.PortName is { Length: > 0 } portName ? portName : null,
        Info.LoggedOutAt is { } loggedOutAt
            ? $"로그아웃 {loggedOutAt:MM-dd HH:mm}"
            : Info.LastSeen is { } lastSeen ? $"마지막 접속 {lastSeen:MM-dd HH:mm}" : null,
    }.Where(part => part is not null));
}

public partial class SettingsViewModel : ViewModelBase
{
    private readonly VposApiClient _api;
    private readonly AppSettings _settings;
    /// <summary>
    /// Set only by CheckUpdateAsync after a download finishes, and RestartToApply does nothing
    /// while it is null.
    /// </summary>
    private UpdateInfo? _update;

    public SettingsViewModel(VposApiClient api)
    {
        _api = api;
        _settings = api.Settings;
        // The backing fields are assigned directly rather than through the generated properties,
        // so no change notifications fire while the object is built.
        terminalLabel = _settings.TerminalLabel;
        selectedPort = _settings.PortName;
        selectedBaud = _settings.BaudRate;
        appendLrc = _settings.AppendLrc;
        cardAutoPrintCopies = _settings.CardAutoPrintCopies;
        cashAutoPrintCopies = _settings.CashAutoPrintCopies;
        autoStart = _settings.AutoStart;
        uiScalePercent = _settings.UiScalePercent;
        // TabGroups must hold at least four entries; indexes 0 to 3 map to the billing, terminal,
        // history and settings tabs.
        invoiceTabGroup = _settings.TabGroups[0];
        terminalTabGroup = _settings.TabGroups[1];
        historyTabGroup = _settings.TabGroups[2];
        settingsTabGroup = _settings.TabGroups[3];
        quadSplit = _settings.QuadSplit;
        // Runs after selectedPort is set, so the saved port stays in the list even when the system
        // no longer reports it.
        LoadPorts();
    }

    /// <summary>
    /// The picker offers the same speeds that the detection sweep tries.
    /// </summary>
    public IReadOnlyList<int> BaudRates { get; } = CatAutoDetector.DefaultBaudRates;
    public ObservableCollection<PortItem> Ports { get; } = new();
    public ObservableCollection<DetectRow> DetectRows { get; } = new();
    public ObservableCollection<DeviceRow> Devices { get; } = new();

    [ObservableProperty] private string terminalLabel;
    [ObservableProperty] private string? selectedPort;
    [ObservableProperty] private int selectedBaud;
    [ObservableProperty] private bool appendLrc;
    [ObservableProperty] private int cardAutoPrintCopies;
    [ObservableProperty] private int cashAutoPrintCopies;
    [ObservableProperty] private bool autoStart;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UiScaleText))] private int uiScalePercent;
    [ObservableProperty] private int invoiceTabGroup;
    [ObservableProperty] private int terminalTabGroup;
    [ObservableProperty] private int historyTabGroup;
    [ObservableProperty] private int settingsTabGroup;
    [ObservableProperty] private bool quadSplit;

    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool isDetecting;
    [ObservableProperty] private int? runningBaud;
    /// <summary>
    /// MessageLevel 0, 1 and 2 select the ok, warn and bad flags, and both fields re-raise all
    /// three flags.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsMessageOk), nameof(IsMessageWarn), nameof(IsMessageBad))]
    private string message = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsMessageOk), nameof(IsMessageWarn), nameof(IsMessageBad))]
    private int messageLevel;
    /// <summary>
    /// Kept apart from Message, so save feedback never overwrites a detection or test result.
    /// </summary>
    [ObservableProperty] private string saveMessage = "";

    [ObservableProperty] private bool isLoadingDevices;
    [ObservableProperty] private DeviceRow? pendingLogout;
    [ObservableProperty] private string logoutConfirmText = "";

    [ObservableProperty] private bool isCheckingUpdate;
    [ObservableProperty] private bool isUpdateReady;
    [ObservableProperty] private string updateReadyText = "";
    [ObservableProperty] private string updateStatus = "";

    public bool IsMessageOk => MessageLevel == 0;
    public bool IsMessageWarn => MessageLevel == 1;
    public bool IsMessageBad => MessageLevel == 2;
    public string UiScaleText => $"{UiScalePercent}%";
    /// <summary>
    /// RefreshDevicesAsync returns early unless the role is exactly "admin".
    /// </summary>
    public bool CanManageDevices => _settings.Role == "admin";
    public string AcademyName => _settings.AaName ?? "";
    public string DeviceId => _settings.DeviceId;
    public string AppVersion => VposApiClient.AppVersion;
    /// <summary>
    /// Builds a new UpdateManager on every read. A null manager, which comes from a failed
    /// construction, counts as not installed.
    /// </summary>
    public string InstallInfo =>
        Updates() is { IsInstalled: true } ? "설치된 앱 (자동 업데이트)" : "설치되지 않은 실행본 — 자동 업데이트 없음";

    /// <summary>The group number of each tab (billing, terminal, history, settings in that order).</summary>
    public int[] TabGroups => [InvoiceTabGroup, TerminalTabGroup, HistoryTabGroup, SettingsTabGroup];

    private void Say(string text, int level)
    {
        Message = text;
        MessageLevel = level;
    }

    // A saved port that the list doesn't hold (a pty, say) is added so that it can be chosen.
    private void LoadPorts()
    {
        // Both the current choice and the saved port are re-added if missing. The All check skips
        // a name already present, so the same name never appears twice.
        var keep = SelectedPort;
        // The port box keeps its value but loses its choice when the list is cleared: it is emptied
        // first, so that setting the port again shows it.
        SelectedPort = null;
        Ports.Clear();
        foreach (var port in SerialPortCatalog.List())
        {
            var display = port.Description is { } description ? $"{port.PortName} ({description})" : port.PortName;
            Ports.Add(new PortItem(port.PortName, display));
        }
        foreach (var name in new[] { keep, _settings.PortName })
        {
            if (!string.IsNullOrEmpty(name) && Ports.All(port => port.Name != name))
                Ports.Add(new PortItem(name, name));
        }
        SelectedPort = keep;
    }

    [RelayCommand]
    private async Task DetectAsync()
    {
        // Shares IsBusy with the tests, so a sweep never starts while a test holds the port, and
        // the reverse.
        if (IsBusy) return;
        IsBusy = true;
        IsDetecting = true;
        DetectRows.Clear();
        Say("단말기를 찾고 있어요…", 1);
        try
        {
            // Re-reads the ports so the sweep also covers devices plugged in since the screen
            // opened.
            LoadPorts();
            var detector = new CatAutoDetector();
            // Set under the same lock as the final rebuild, so a progress callback that arrives
            // after the sweep returns cannot add stale rows.
            var done = false;
            // Without a UI thread, progress reports come from several threads and late: they are locked, and
            // those after the end are dropped.
            var progress = new Progress<CatSweepCell>(cell =>
            {
                lock (DetectRows)
                {
                    if (done) return;
                    // Shows the speed being probed right now; other states keep the previous
                    // value.
                    RunningBaud = cell.State == CatProbeState.Probing ? cell.BaudRate : RunningBaud;
                    var row = new DetectRow(cell.PortName, cell.BaudRate, cell.State, cell.Detail);
                    // Rows are keyed by port and speed, so each pair has one row that moves from
                    // Probing to its final state instead of piling up entries.
                    var index = DetectRows.ToList()
                        .FindIndex(shown => shown.PortName == cell.PortName && shown.BaudRate == cell.BaudRate);
                    if (index < 0)
                        DetectRows.Add(row);
                    else
                        DetectRows[index] = row;
                }
            });
            var portNames = Ports.Select(port => port.Name).ToList();
            // ConfigureAwait(true) resumes on the captured context before the collections and
            // properties are touched again.
            var sweep = await detector.SweepAsync(portNames, BaudRates, progress).ConfigureAwait(true);
            lock (DetectRows)
            {
                done = true;
                // The table is rebuilt from sweep.Cells, which count as the final word over
                // whatever progress arrived.
                DetectRows.Clear();
                foreach (var cell in sweep.Cells)
                    DetectRows.Add(new DetectRow(cell.PortName, cell.BaudRate, cell.State, cell.Detail));
            }
            if (sweep.First is { } found)
            {
                // Only the fields change here; the pair is written to settings when SaveAsync
                // runs.
                SelectedPort = found.PortName;
                SelectedBaud = found.BaudRate;
                Say($"{found.PortName} · {found.BaudRate:#,0}bps 에서 단말기를 찾았어요. 저장하면 이 설정으로 결제해요.", 0);
            }
            else
            {
                // TimedOut tells an overall time limit apart from a sweep in which no port
                // answered.
                Say(sweep.TimedOut
                    ? "시간 안에 단말기를 찾지 못했어요."
                    : "응답하는 단말기를 찾지 못했어요. 케이블과 전원을 확인해 주세요.", 2);
            }
        }
        finally
        {
            // Runs even if the sweep throws, so the buttons are never left disabled.
            RunningBaud = null;
            IsBusy = false;
            IsDetecting = false;
        }
    }

    // A test runs on the chosen port and speed under the gate of the app's one terminal, so that no other
    // request opens the port meanwhile.
    private Task<T> OnChosenTerminalAsync<T>(Func<SerialCatTerminal, Task<T>> test)
    {
        var terminal = _settings.Terminal();
        // Uses the port and speed now on screen, which may be unsaved; a null port becomes an
        // empty name.
        var chosen = terminal.Options with { PortName = SelectedPort ?? "", BaudRate = SelectedBaud };
        // Record equality picks the shared terminal when nothing changed. Otherwise a temporary
        // terminal with the chosen options runs the test, still inside the shared terminal's gate.
        return terminal.HoldAsync(() => test(chosen == terminal.Options ? terminal : new SerialCatTerminal(chosen)));
    }

    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            var result = await OnChosenTerminalAsync(terminal =>
                terminal.SendAsync(CatRequest.StatusCheck(AppendLrc), TimeSpan.FromSeconds(5))).ConfigureAwait(true);
            // Success needs both an OK status and a reply for the status-check service. An OK
            // reply for another service reports its service code, and a failed send reports the
            // described status.
            if (result.IsOk && result.Response!.Matches(CatService.StatusCheck))
            {
                var reply = result.Response;
                Say($"단말기가 응답했어요 — {reply.RejectMessage1} ({reply.ServiceCode} {reply.RejectCode})", 0);
            }
            else
            {
                Say(result.IsOk ? $"다른 응답이 왔어요: {result.Response!.ServiceCode}" : CatWords.Describe(result.Status), 2);
            }
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task TestPrintAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            // The test receipt is stamped with the current local time in yyMMddHHmmss form.
            var receipt = ReceiptComposer.Compose(new ReceiptData
            {
                Title = "테스트 인쇄",
                BusinessName = AcademyName,
                PrintMessage = "프린터 연결 확인용 인쇄입니다.",
                ApprovedAt = DateTime.Now.ToString("yyMMddHHmmss"),
            });
            // The composed receipt goes straight to the terminal, and only CatStatus.Ok counts as
            // sent.
            var status = await OnChosenTerminalAsync(terminal => terminal.WriteRawAsync(receipt)).ConfigureAwait(true);
            if (status == CatStatus.Ok)
                Say("테스트 영수증을 보냈어요.", 0);
            else
                Say(CatWords.Describe(status), 2);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void ResetUiScale() => UiScalePercent = 100;

    [RelayCommand]
    private async Task SaveAsync()
    {
        // The label is stored trimmed.
        _settings.TerminalLabel = TerminalLabel.Trim();
        _settings.PortName = SelectedPort ?? "";
        _settings.BaudRate = SelectedBaud;
        _settings.AppendLrc = AppendLrc;
        _settings.CardAutoPrintCopies = CardAutoPrintCopies;
        _settings.CashAutoPrintCopies = CashAutoPrintCopies;
        _settings.AutoStart = AutoStart;
        _settings.UiScalePercent = UiScalePercent;
        _settings.TabGroups = TabGroups;
        _settings.QuadSplit = QuadSplit;
        // Saves locally before the server call, so a network failure never loses the local
        // settings.
        _settings.Save();
        AutoStartKey.Apply(AutoStart);
        SaveMessage = "저장했어요.";
        // Only HttpRequestException is caught here, and it only changes the message; any other
        // exception propagates out of the command.
        try { await _api.UpdateThisDeviceAsync().ConfigureAwait(true); }
        catch (HttpRequestException) { SaveMessage = "저장했어요. (서버에는 다음에 알려요)"; }
    }

    [RelayCommand]
    private async Task RefreshDevicesAsync()
    {
        // Also returns while a load is in flight, so two refreshes never interleave their Clear
        // and Add calls.
        if (!CanManageDevices || IsLoadingDevices) return;
        IsLoadingDevices = true;
        try
        {
            var devices = await _api.GetDevicesAsync().ConfigureAwait(true);
            // The list is cleared only after the fetch succeeds, so a failed refresh keeps the
            // rows already shown.
            Devices.Clear();
            foreach (var device in devices) Devices.Add(new DeviceRow(device));
        }
        catch (HttpRequestException ex) { LogoutConfirmText = $"기기 목록을 불러오지 못했어요: {ex.Message}"; }
        finally { IsLoadingDevices = false; }
    }

    [RelayCommand]
    private void Logout(DeviceRow row)
    {
        // Nothing is sent yet; the request happens only when ConfirmLogoutAsync runs.
        PendingLogout = row;
        LogoutConfirmText =
            $"「{row.UserName}」({row.StationDisplay})을 로그아웃할까요? 그 기기는 다시 로그인해야 결제할 수 있어요.";
    }

    [RelayCommand]
    private async Task ConfirmLogoutAsync()
    {
        // The pending row is cleared before the request, so a second confirm click finds nothing
        // and returns.
        if (PendingLogout is not { } row) return;
        CancelLogout();
        try
        {
            await _api.LogoutDeviceAsync(row.Info.VposId).ConfigureAwait(true);
        }
        catch (HttpRequestException ex)
        {
            LogoutConfirmText = $"로그아웃하지 못했어요: {ex.Message}";
            // Returns here so the error text is not wiped by the refresh below.
            return;
        }
        // Refreshes after success so the device's logout time shows.
        await RefreshDevicesAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private void CancelLogout()
    {
        PendingLogout = null;
        LogoutConfirmText = "";
    }

    private UpdateManager? Updates() => Updates(_settings);

    /// <summary>Velopack's manager for the feed address; App's schedule uses it as the manual check does.</summary>
    internal static UpdateManager? Updates(AppSettings settings)
    {
        // Whether the copy is installed is known without an address; a check needs one.
        var feedUrl = string.IsNullOrWhiteSpace(settings.UpdateFeedUrl) ? "about:blank" : settings.UpdateFeedUrl;
        // Any failure to build the manager gives null, which callers treat as not installed.
        try { return new UpdateManager(feedUrl); }
        catch (Exception) { return null; }
    }

    [RelayCommand]
    private async Task CheckUpdateAsync()
    {
        IsCheckingUpdate = true;
        try
        {
            var updates = Updates();
            // Checks installation before the feed address, so an uninstalled copy always gets the
            // not-installed message.
            if (updates is not { IsInstalled: true })
            {
                UpdateStatus = "설치된 앱이 아니어서 업데이트를 확인할 수 없어요.";
                return;
            }
            if (string.IsNullOrWhiteSpace(_settings.UpdateFeedUrl))
            {
                UpdateStatus = "설정 파일에 업데이트 주소(updateFeedUrl)가 없어요.";
                return;
            }
            // A null result means no newer release on the feed.
            _update = await updates.CheckForUpdatesAsync().ConfigureAwait(true);
            if (_update is null)
            {
                UpdateStatus = "최신 버전이에요.";
                return;
            }
            UpdateStatus = "새 버전을 내려받고 있어요…";
            await updates.DownloadUpdatesAsync(_update).ConfigureAwait(true);
            // Only after the download finishes does RestartToApply have a release to apply.
            IsUpdateReady = true;
            UpdateReadyText = $"v{_update.TargetFullRelease.Version} 준비됨";
            UpdateStatus = "";
        }
        catch (Exception ex) { UpdateStatus = $"업데이트를 확인하지 못했어요: {ex.Message}"; }
        finally { IsCheckingUpdate = false; }
    }

    [RelayCommand]
    private void RestartToApply()
    {
        // Builds a fresh manager and does nothing if no update was downloaded or the manager can't
        // be built.
        if (_update is not null) Updates()?.ApplyUpdatesAndRestart(_update);
    }
}
