using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using DorvoNex.Vpos.Core.Billing;

namespace DorvoNex.Vpos.App.Services;

/// <summary>
/// Records for the server (the payment ledger and memos) are first kept in a file, then sent. While the server
/// can't be reached they stay, and are sent again at <see cref="ReconnectRules.RestoreDelaySeconds"/> intervals.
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
        _items = File.Exists(_path)
            ? JsonSerializer.Deserialize<List<OutboxItem>>(File.ReadAllText(_path), Json) ?? []
            : [];
    }

    /// <summary>The direct-payment records that have not reached the server yet.</summary>
    public List<DirectPayItem> PendingDirectPays() =>
        _items.ToArray()
            .Where(item => item.Kind == "ledger")
            .Select(item => item.Body.Deserialize<DirectPayItem>(Json)!)
            .ToList();

    /// <summary>Keeps a record and tries to send it at once; true when it was sent.</summary>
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

    /// <summary>Sends the kept records in order; when some remain, the next try is scheduled.</summary>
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
        var retry = new CancellationTokenSource();
        _retry = retry;
        _retries++;
        var delay = TimeSpan.FromSeconds(ReconnectRules.RestoreDelaySeconds(_retries));
        _ = Task.Delay(delay, retry.Token)
            .ContinueWith(wait => wait.IsCanceled ? Task.CompletedTask : FlushAsync(), TaskScheduler.Default);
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
