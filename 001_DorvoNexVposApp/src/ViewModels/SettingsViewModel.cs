using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorvoNex.Vpos.App.Services;
using DorvoNex.Vpos.Core.Cat;
using DorvoNex.Vpos.Core.Printing;
using DorvoNex.Vpos.Core.Serial;
using Velopack;

namespace DorvoNex.Vpos.App.ViewModels;

/// <summary>포트 목록 항목 — 값은 Name, 보이는 글은 Display.</summary>
public sealed record PortItem(string Name, string Display);

/// <summary>자동 찾기의 한 칸(포트×속도)의 진행.</summary>
public sealed record DetectRow(string PortName, int BaudRate, CatProbeState State, string? Detail)
{
    public string Display => $"{PortName} · {BaudRate:#,0}bps — {StateText}";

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

/// <summary>이 학원의 기기 한 대.</summary>
public sealed record DeviceRow(DeviceInfo Info)
{
    public bool IsIdle => Info.IsOnline;
    public string UserName => string.IsNullOrWhiteSpace(Info.Label) ? "이름 없는 기기" : Info.Label;
    public string StationDisplay => Info.IsThisDevice ? "이 PC" : Info.VposId[..Math.Min(8, Info.VposId.Length)];
    public bool HasRemoteSession => !Info.IsThisDevice && Info.LoggedOutAt is null;

    public string StatusSummary => string.Join(" · ", new[]
    {
        Info.IsOnline ? "연결됨" : "연결 안 됨",
        Info.AppVersion is { Length: > 0 } v ? "v" + v : null,
        Info.PortName is { Length: > 0 } p ? p : null,
        Info.LoggedOutAt is { } o ? $"로그아웃 {o:MM-dd HH:mm}" : Info.LastSeen is { } s ? $"마지막 접속 {s:MM-dd HH:mm}" : null,
    }.Where(x => x is not null));
}

public partial class SettingsViewModel : ViewModelBase
{
    private readonly VposApiClient _api;
    private readonly AppSettings _s;
    private UpdateInfo? _update;

    public SettingsViewModel(VposApiClient api)
    {
        _api = api;
        _s = api.Settings;
        terminalLabel = _s.TerminalLabel;
        selectedPort = _s.PortName;
        selectedBaud = _s.BaudRate;
        appendLrc = _s.AppendLrc;
        cardAutoPrintCopies = _s.CardAutoPrintCopies;
        cashAutoPrintCopies = _s.CashAutoPrintCopies;
        autoStart = _s.AutoStart;
        uiScalePercent = _s.UiScalePercent;
        (invoiceTabGroup, terminalTabGroup, historyTabGroup, settingsTabGroup) = (_s.TabGroups[0], _s.TabGroups[1], _s.TabGroups[2], _s.TabGroups[3]);
        quadSplit = _s.QuadSplit;
        LoadPorts();
    }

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
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsMessageOk), nameof(IsMessageWarn), nameof(IsMessageBad))]
    private string message = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsMessageOk), nameof(IsMessageWarn), nameof(IsMessageBad))]
    private int messageLevel;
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
    public bool CanManageDevices => _s.Role == "admin";
    public string AcademyName => _s.AaName ?? "";
    public string DeviceId => _s.DeviceId;
    public string AppVersion => VposApiClient.AppVersion;
    public string InstallInfo => Updates() is { IsInstalled: true } ? "설치된 앱 (자동 업데이트)" : "설치되지 않은 실행본 — 자동 업데이트 없음";

    /// <summary>탭마다 묶음 번호(청구서·터미널·결제내역·설정 순).</summary>
    public int[] TabGroups => [InvoiceTabGroup, TerminalTabGroup, HistoryTabGroup, SettingsTabGroup];

    private void Say(string text, int level) => (Message, MessageLevel) = (text, level);

    // 목록에 없는 설정 포트(pty 등)도 고를 수 있게 붙인다.
    private void LoadPorts()
    {
        var keep = SelectedPort;
        // The port box keeps its value but loses its choice when the list is cleared: it is emptied
        // first, so that setting the port again shows it.
        SelectedPort = null;
        Ports.Clear();
        foreach (var p in SerialPortCatalog.List())
            Ports.Add(new PortItem(p.PortName, p.Description is { } d ? $"{p.PortName} ({d})" : p.PortName));
        foreach (var name in new[] { keep, _s.PortName })
        {
            if (!string.IsNullOrEmpty(name) && Ports.All(p => p.Name != name))
                Ports.Add(new PortItem(name, name));
        }
        SelectedPort = keep;
    }

    [RelayCommand]
    private async Task DetectAsync()
    {
        if (IsBusy) return;
        IsBusy = IsDetecting = true;
        DetectRows.Clear();
        Say("단말기를 찾고 있어요…", 1);
        try
        {
            LoadPorts();
            var detector = new CatAutoDetector();
            var done = false;
            // 진행 보고는 UI 스레드가 없으면 여러 스레드에서, 늦게도 온다: 잠그고, 끝난 뒤의 보고는 버린다.
            var progress = new Progress<CatSweepCell>(c =>
            {
                lock (DetectRows)
                {
                    if (done) return;
                    RunningBaud = c.State == CatProbeState.Probing ? c.BaudRate : RunningBaud;
                    var row = new DetectRow(c.PortName, c.BaudRate, c.State, c.Detail);
                    var i = DetectRows.ToList().FindIndex(r => r.PortName == c.PortName && r.BaudRate == c.BaudRate);
                    if (i < 0) DetectRows.Add(row); else DetectRows[i] = row;
                }
            });
            var r = await detector.SweepAsync(Ports.Select(p => p.Name).ToList(), BaudRates, progress).ConfigureAwait(true);
            lock (DetectRows)
            {
                done = true;
                DetectRows.Clear();
                foreach (var c in r.Cells) DetectRows.Add(new DetectRow(c.PortName, c.BaudRate, c.State, c.Detail));
            }
            if (r.First is { } f)
            {
                (SelectedPort, SelectedBaud) = (f.PortName, f.BaudRate);
                Say($"{f.PortName} · {f.BaudRate:#,0}bps 에서 단말기를 찾았어요. 저장하면 이 설정으로 결제해요.", 0);
            }
            else
            {
                Say(r.TimedOut ? "시간 안에 단말기를 찾지 못했어요." : "응답하는 단말기를 찾지 못했어요. 케이블과 전원을 확인해 주세요.", 2);
            }
        }
        finally
        {
            RunningBaud = null;
            IsBusy = IsDetecting = false;
        }
    }

    // A test runs on the chosen port and speed under the gate of the app's one terminal, so that no other
    // request opens the port meanwhile.
    private Task<T> OnChosenTerminalAsync<T>(Func<SerialCatTerminal, Task<T>> test)
    {
        var terminal = _s.Terminal();
        var chosen = terminal.Options with { PortName = SelectedPort ?? "", BaudRate = SelectedBaud };
        return terminal.HoldAsync(() => test(chosen == terminal.Options ? terminal : new SerialCatTerminal(chosen)));
    }

    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            var r = await OnChosenTerminalAsync(terminal =>
                terminal.SendAsync(CatRequest.StatusCheck(AppendLrc), TimeSpan.FromSeconds(5))).ConfigureAwait(true);
            if (r.IsOk && r.Response!.Matches(CatService.StatusCheck))
                Say($"단말기가 응답했어요 — {r.Response.RejectMessage1} ({r.Response.ServiceCode} {r.Response.RejectCode})", 0);
            else
                Say(r.IsOk ? $"다른 응답이 왔어요: {r.Response!.ServiceCode}" : CatWords.Describe(r.Status), 2);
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
            var receipt = ReceiptComposer.Compose(new ReceiptData
            {
                Title = "테스트 인쇄", BusinessName = AcademyName, PrintMessage = "프린터 연결 확인용 인쇄입니다.",
                ApprovedAt = DateTime.Now.ToString("yyMMddHHmmss"),
            });
            var status = await OnChosenTerminalAsync(terminal => terminal.WriteRawAsync(receipt)).ConfigureAwait(true);
            if (status == CatStatus.Ok) Say("테스트 영수증을 보냈어요.", 0); else Say(CatWords.Describe(status), 2);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void ResetUiScale() => UiScalePercent = 100;

    [RelayCommand]
    private async Task SaveAsync()
    {
        _s.TerminalLabel = TerminalLabel.Trim();
        (_s.PortName, _s.BaudRate, _s.AppendLrc) = (SelectedPort ?? "", SelectedBaud, AppendLrc);
        (_s.CardAutoPrintCopies, _s.CashAutoPrintCopies) = (CardAutoPrintCopies, CashAutoPrintCopies);
        (_s.AutoStart, _s.UiScalePercent, _s.TabGroups, _s.QuadSplit) = (AutoStart, UiScalePercent, TabGroups, QuadSplit);
        _s.Save();
        AutoStartKey.Apply(AutoStart);
        SaveMessage = "저장했어요.";
        try { await _api.UpdateThisDeviceAsync().ConfigureAwait(true); }
        catch (HttpRequestException) { SaveMessage = "저장했어요. (서버에는 다음에 알려요)"; }
    }

    [RelayCommand]
    private async Task RefreshDevicesAsync()
    {
        if (!CanManageDevices || IsLoadingDevices) return;
        IsLoadingDevices = true;
        try
        {
            var list = await _api.GetDevicesAsync().ConfigureAwait(true);
            Devices.Clear();
            foreach (var d in list) Devices.Add(new DeviceRow(d));
        }
        catch (HttpRequestException ex) { LogoutConfirmText = $"기기 목록을 불러오지 못했어요: {ex.Message}"; }
        finally { IsLoadingDevices = false; }
    }

    [RelayCommand]
    private void Logout(DeviceRow row)
    {
        PendingLogout = row;
        LogoutConfirmText = $"「{row.UserName}」({row.StationDisplay})을 로그아웃할까요? 그 기기는 다시 로그인해야 결제할 수 있어요.";
    }

    [RelayCommand]
    private async Task ConfirmLogoutAsync()
    {
        if (PendingLogout is not { } row) return;
        CancelLogout();
        try { await _api.LogoutDeviceAsync(row.Info.VposId).ConfigureAwait(true); }
        catch (HttpRequestException ex) { LogoutConfirmText = $"로그아웃하지 못했어요: {ex.Message}"; return; }
        await RefreshDevicesAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private void CancelLogout() => (PendingLogout, LogoutConfirmText) = (null, "");

    private UpdateManager? Updates() => Updates(_s);

    /// <summary>Velopack's manager for the feed address; the schedule in App uses it as the manual check does.</summary>
    internal static UpdateManager? Updates(AppSettings settings)
    {
        // 주소가 없어도 설치 여부는 알 수 있다(확인은 주소가 있을 때만 한다).
        var feedUrl = string.IsNullOrWhiteSpace(settings.UpdateFeedUrl) ? "about:blank" : settings.UpdateFeedUrl;
        try { return new UpdateManager(feedUrl); }
        catch (Exception) { return null; }
    }

    [RelayCommand]
    private async Task CheckUpdateAsync()
    {
        IsCheckingUpdate = true;
        try
        {
            var um = Updates();
            if (um is not { IsInstalled: true })
            {
                UpdateStatus = "설치된 앱이 아니어서 업데이트를 확인할 수 없어요.";
                return;
            }
            if (string.IsNullOrWhiteSpace(_s.UpdateFeedUrl))
            {
                UpdateStatus = "설정 파일에 업데이트 주소(updateFeedUrl)가 없어요.";
                return;
            }
            _update = await um.CheckForUpdatesAsync().ConfigureAwait(true);
            if (_update is null)
            {
                UpdateStatus = "최신 버전이에요.";
                return;
            }
            UpdateStatus = "새 버전을 내려받고 있어요…";
            await um.DownloadUpdatesAsync(_update).ConfigureAwait(true);
            (IsUpdateReady, UpdateReadyText, UpdateStatus) = (true, $"v{_update.TargetFullRelease.Version} 준비됨", "");
        }
        catch (Exception ex) { UpdateStatus = $"업데이트를 확인하지 못했어요: {ex.Message}"; }
        finally { IsCheckingUpdate = false; }
    }

    [RelayCommand]
    private void RestartToApply()
    {
        if (_update is not null) Updates()?.ApplyUpdatesAndRestart(_update);
    }
}
