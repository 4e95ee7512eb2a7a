using System.Text.Json;
using DorvoNex.Vpos.App.ViewModels;
using DorvoNex.Vpos.Core.Billing;
using DorvoNex.Vpos.Core.Cat;
using DorvoNex.Vpos.Core.Printing;
using Microsoft.AspNetCore.SignalR.Client;

namespace DorvoNex.Vpos.App.Services;

/// <summary>
/// While signed in, stays connected to the server's hub, carries out the pay and print commands that the academy's
/// web sends to this PC and answers each with its ReqId. When cut off, it connects again at
/// <see cref="ReconnectRules.NextHubBackoff"/> intervals.
/// </summary>
public sealed class CommandHub(VposApiClient api, RemoteCommands commands)
{
    private HubConnection? _connection;
    private CancellationTokenSource? _stop;

    public async Task StartAsync()
    {
        await StopAsync().ConfigureAwait(false);
        var stop = new CancellationTokenSource();
        _stop = stop;
        var hubUrl = new Uri(new Uri(api.Settings.ServerUrl), "hubs/vpos");
        var connection = new HubConnectionBuilder()
            .WithUrl(hubUrl, options => options.AccessTokenProvider = () => Task.FromResult(api.Settings.AccessToken))
            .WithAutomaticReconnect(new Backoff())
            .Build();
        _connection = connection;
        // The client runs one handler at a time: each command goes on by itself, so a second pay
        // while one is out can be answered busy.
        connection.On<ServerCommand>("Command", received =>
        {
            var command = received with { Payload = received.Payload.Clone() };
            _ = Task.Run(async () =>
            {
                var answer = await commands.RunAsync(command).ConfigureAwait(false);
                await connection.InvokeAsync("Answer", command.ReqId, answer).ConfigureAwait(false);
            });
            return Task.CompletedTask;
        });
        // When the automatic reconnect gives up (or the first connection fails), it connects again at the same
        // intervals.
        connection.Closed += _ => ConnectAsync(connection, stop.Token);
        await ConnectAsync(connection, stop.Token).ConfigureAwait(false);
    }

    private static async Task ConnectAsync(HubConnection connection, CancellationToken stop)
    {
        var delay = TimeSpan.Zero;
        while (!stop.IsCancellationRequested && connection.State == HubConnectionState.Disconnected)
        {
            try
            {
                await connection.StartAsync(stop).ConfigureAwait(false);
                return;
            }
            catch (Exception) when (!stop.IsCancellationRequested)
            {
                delay = ReconnectRules.NextHubBackoff(delay, reset: false);
                try { await Task.Delay(delay, stop).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
            catch (OperationCanceledException) { return; }
        }
    }

    public async Task StopAsync()
    {
        _stop?.Cancel();
        if (_connection is { } connection)
        {
            _connection = null;
            await connection.DisposeAsync().ConfigureAwait(false);
        }
    }

    // The first retry waits 1 second, each next one twice as long up to 60 seconds; it never gives up.
    private sealed class Backoff : IRetryPolicy
    {
        private TimeSpan _current;

        public TimeSpan? NextRetryDelay(RetryContext context) =>
            _current = ReconnectRules.NextHubBackoff(_current, reset: context.PreviousRetryCount == 0);
    }
}

/// <summary>
/// Commands from the web: pay approves and records a card payment as one line of the terminal tab does; print prints
/// one receipt.
/// </summary>
public sealed class RemoteCommands(VposApiClient api, Outbox outbox)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private int _paying;

    public async Task<object> RunAsync(ServerCommand command)
    {
        try
        {
            return command.Action switch
            {
                "pay" => await PayAsync(command.Payload).ConfigureAwait(false),
                "print" => await PrintAsync(command.Payload).ConfigureAwait(false),
                _ => new { ok = false, message = $"모르는 명령이에요: {command.Action}" },
            };
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return new { ok = false, message = $"명령을 읽지 못했어요: {ex.Message}" };
        }
    }

    private async Task<object> PayAsync(JsonElement payload)
    {
        if (Interlocked.Exchange(ref _paying, 1) == 1)
            return new { ok = false, busy = true, message = "다른 결제가 진행 중이에요." };
        try
        {
            var terminal = new TerminalViewModel(api, outbox);
            await terminal.LoadAsync().ConfigureAwait(false);
            var catId = payload.TryGetProperty("catId", out var catIdValue) ? catIdValue.GetString() : null;
            var line = terminal.Lines
                .FirstOrDefault(candidate => catId is not null && candidate.Business.CatId == catId)
                ?? terminal.Lines.FirstOrDefault();
            if (line is null) return new { ok = false, message = terminal.Message };
            line.Amount = payload.GetProperty("amount").GetInt64();
            if (payload.TryGetProperty("installment", out var months))
                terminal.InstallmentIndex = Math.Max(0, int.Parse(InstallmentRules.ToField(months.ToString())) - 1);
            await terminal.PayCommand.ExecuteAsync(null).ConfigureAwait(false);
            // A line that sent nothing (no amount) has no status: the terminal's message says why.
            var message = line.HasStatus ? line.StatusText : terminal.Message;
            return new { ok = line.IsOk, message, approvalNo = line.ApprovalNo, amount = line.Amount };
        }
        finally { Interlocked.Exchange(ref _paying, 0); }
    }

    private async Task<object> PrintAsync(JsonElement payload)
    {
        var receipt = payload.Deserialize<ReceiptData>(Json) ?? new ReceiptData();
        var status = await Receipts.PrintAsync(api.Settings.Terminal(), receipt, 1).ConfigureAwait(false);
        return new { ok = status == CatStatus.Ok, message = CatWords.Describe(status) };
    }
}
