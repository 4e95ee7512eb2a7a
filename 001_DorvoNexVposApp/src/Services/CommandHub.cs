using System.Text.Json;
using DorvoNex.Vpos.App.ViewModels;
using DorvoNex.Vpos.Core.Billing;
using DorvoNex.Vpos.Core.Cat;
using DorvoNex.Vpos.Core.Printing;
using Microsoft.AspNetCore.SignalR.Client;

namespace DorvoNex.Vpos.App.Services;

/// <summary>
/// 로그인한 동안 서버 허브에 붙어 있으면서 학원 웹이 이 PC 로 보낸 결제·인쇄 명령을 받아 처리하고
/// ReqId 와 함께 답한다. 끊기면 <see cref="ReconnectRules.NextHubBackoff"/> 간격으로 다시 붙는다.
/// </summary>
public sealed class CommandHub(VposApiClient api, RemoteCommands commands)
{
    private HubConnection? _connection;
    private CancellationTokenSource? _stop;

    public async Task StartAsync()
    {
        await StopAsync().ConfigureAwait(false);
        var stop = _stop = new CancellationTokenSource();
        var connection = _connection = new HubConnectionBuilder()
            .WithUrl(new Uri(new Uri(api.Settings.ServerUrl), "hubs/vpos"), o => o.AccessTokenProvider = () => Task.FromResult(api.Settings.AccessToken))
            .WithAutomaticReconnect(new Backoff())
            .Build();
        // The client runs one handler at a time: each command goes on by itself, so a second pay
        // while one is out can be answered busy.
        connection.On<ServerCommand>("Command", cmd =>
        {
            var command = cmd with { Payload = cmd.Payload.Clone() };
            _ = Task.Run(async () =>
            {
                var answer = await commands.RunAsync(command).ConfigureAwait(false);
                await connection.InvokeAsync("Answer", command.ReqId, answer).ConfigureAwait(false);
            });
            return Task.CompletedTask;
        });
        // 자동 재연결이 포기하면(또는 처음 연결이 안 되면) 같은 간격으로 다시 붙는다.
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
        if (_connection is { } c)
        {
            _connection = null;
            await c.DisposeAsync().ConfigureAwait(false);
        }
    }

    // 첫 재시도는 1초, 그 뒤로 두 배씩 60초까지 — 포기하지 않는다.
    private sealed class Backoff : IRetryPolicy
    {
        private TimeSpan _current;

        public TimeSpan? NextRetryDelay(RetryContext context) =>
            _current = ReconnectRules.NextHubBackoff(_current, reset: context.PreviousRetryCount == 0);
    }
}

/// <summary>웹에서 온 명령: pay 는 터미널 탭의 한 줄처럼 카드 승인·기록, print 는 영수증 1매.</summary>
public sealed class RemoteCommands(VposApiClient api, Outbox outbox)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private int _paying;

    public async Task<object> RunAsync(ServerCommand cmd)
    {
        try
        {
            return cmd.Action switch
            {
                "pay" => await PayAsync(cmd.Payload).ConfigureAwait(false),
                "print" => await PrintAsync(cmd.Payload).ConfigureAwait(false),
                _ => new { ok = false, message = $"모르는 명령이에요: {cmd.Action}" },
            };
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return new { ok = false, message = $"명령을 읽지 못했어요: {ex.Message}" };
        }
    }

    private async Task<object> PayAsync(JsonElement payload)
    {
        if (Interlocked.Exchange(ref _paying, 1) == 1) return new { ok = false, busy = true, message = "다른 결제가 진행 중이에요." };
        try
        {
            var terminal = new TerminalViewModel(api, outbox);
            await terminal.LoadAsync().ConfigureAwait(false);
            var catId = payload.TryGetProperty("catId", out var c) ? c.GetString() : null;
            var line = terminal.Lines.FirstOrDefault(l => catId is not null && l.Business.CatId == catId) ?? terminal.Lines.FirstOrDefault();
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
