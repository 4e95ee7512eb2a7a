using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using DorvoNex.Vpos.Core.Billing;

namespace DorvoNex.Vpos.App.Services;

/// <summary>
/// 서버에 남길 기록(결제 장부·메모)을 파일에 먼저 쌓고 보낸다. 서버에 닿지 않으면 남겨 두고
/// <see cref="ReconnectRules.RestoreDelaySeconds"/> 간격으로 다시 보낸다.
/// </summary>
public sealed class Outbox
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly VposApiClient _api;
    private readonly string _path;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private List<OutboxItem> _items;
    private int _retries;
    private CancellationTokenSource? _retry;

    public Outbox(VposApiClient api)
    {
        _api = api;
        _path = Path.Combine(Path.GetDirectoryName(api.Settings.FilePath)!, "outbox.json");
        _items = File.Exists(_path) ? JsonSerializer.Deserialize<List<OutboxItem>>(File.ReadAllText(_path), Json) ?? [] : [];
    }

    /// <summary>The direct-payment records that have not reached the server yet.</summary>
    public List<DirectPayItem> PendingDirectPays() =>
        _items.ToArray()
            .Where(item => item.Kind == "ledger")
            .Select(item => item.Body.Deserialize<DirectPayItem>(Json)!)
            .ToList();

    /// <summary>기록을 쌓고 바로 보내 본다. 보냈으면 true.</summary>
    public async Task<bool> EnqueueAsync(string kind, string path, object body)
    {
        var item = new OutboxItem(kind, path, JsonSerializer.SerializeToNode(body, Json)!);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            _items.Add(item);
            Save();
        }
        finally { _gate.Release(); }
        await FlushAsync().ConfigureAwait(false);
        return !_items.Contains(item);
    }

    /// <summary>남은 기록을 차례로 보낸다. 남은 것이 있으면 다음 시도를 예약한다.</summary>
    public async Task FlushAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            foreach (var item in _items.ToList())
            {
                var (jsonOk, status, code) = await _api.PostRecordAsync(item.Path, item.Body).ConfigureAwait(false);
                var outcome = item.Kind == "memo"
                    ? OutboxRules.MemoOutcome(jsonOk, status, code, item.Attempts + 1)
                    : OutboxRules.LedgerOutcome(jsonOk, code);
                if (outcome.Sent) _items.Remove(item);
                else if (outcome.Burn) item.Attempts++;
            }
            Save();
        }
        finally { _gate.Release(); }
        ScheduleRetry();
    }

    private void ScheduleRetry()
    {
        _retry?.Cancel();
        if (_items.Count == 0)
        {
            _retries = 0;
            return;
        }
        var cts = _retry = new CancellationTokenSource();
        var delay = TimeSpan.FromSeconds(ReconnectRules.RestoreDelaySeconds(++_retries));
        _ = Task.Delay(delay, cts.Token).ContinueWith(t => t.IsCanceled ? Task.CompletedTask : FlushAsync(), TaskScheduler.Default);
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(_items, Json));
    }

    public sealed record OutboxItem(string Kind, string Path, JsonNode Body)
    {
        public int Attempts { get; set; }
    }
}
