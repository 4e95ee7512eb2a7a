// Stand-in for the academy's web server: the hub that the app keeps open while signed in, and the
// web's commands to a PC (pay, print). The web side is a plain stand-in: one HTTP call that sends a
// command to the connected device and returns its answer.
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

namespace VposServer;

public sealed class VposHub(State state, Commands commands) : Hub
{
    public override Task OnConnectedAsync()
    {
        if (state.Session(Context.GetHttpContext()!.Request) is not { } s)
        {
            Context.Abort();
            return Task.CompletedTask;
        }
        Context.Items["vposId"] = s.VposId;
        commands.Connected(s.VposId, Context.ConnectionId);
        lock (state.Online) state.Online.Add(s.VposId);
        return Task.CompletedTask;
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        if (Context.Items.TryGetValue("vposId", out var id) && id is string vposId && commands.Disconnected(vposId, Context.ConnectionId))
            lock (state.Online) state.Online.Remove(vposId);
        return Task.CompletedTask;
    }

    /// <summary>The device answers a command.</summary>
    public void Answer(string reqId, JsonElement result) => commands.Answered(reqId, result);
}

public sealed class Commands(IHubContext<VposHub> hub)
{
    private readonly ConcurrentDictionary<string, string> _connections = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _waiting = new();

    public void Connected(string vposId, string connectionId) => _connections[vposId] = connectionId;

    public bool Disconnected(string vposId, string connectionId) =>
        _connections.TryRemove(new KeyValuePair<string, string>(vposId, connectionId));

    public void Answered(string reqId, JsonElement result)
    {
        if (_waiting.TryRemove(reqId, out var tcs)) tcs.TrySetResult(result.Clone());
    }

    /// <summary>Sends one command to the device and waits for its answer (null: not connected or no answer in time).</summary>
    public async Task<JsonElement?> SendAsync(string vposId, string action, JsonElement payload, TimeSpan timeout)
    {
        if (!_connections.TryGetValue(vposId, out var connectionId)) return null;
        var reqId = Guid.NewGuid().ToString("N");
        var tcs = _waiting[reqId] = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        await hub.Clients.Client(connectionId).SendAsync("Command", new { reqId, action, payload });
        var done = await Task.WhenAny(tcs.Task, Task.Delay(timeout));
        _waiting.TryRemove(reqId, out _);
        return done == tcs.Task ? tcs.Task.Result : null;
    }
}

public sealed record CommandRequest(string Action, JsonElement Payload);
