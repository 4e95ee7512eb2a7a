using DorvoNex.Vpos.Core.Cat;

namespace DorvoNex.Vpos.App.Services;

/// <summary>The terminal's exchange results in words a person reads.</summary>
public static class CatWords
{
    public static string Describe(CatStatus status) => status switch
    {
        CatStatus.Ok => "정상",
        CatStatus.PortOpenError => "포트를 열 수 없어요. 포트 이름과 다른 프로그램이 쓰고 있지 않은지 확인해 주세요.",
        CatStatus.AckTimeout => "단말기가 응답하지 않아요(ACK 없음). 속도·LRC 설정과 단말기 화면을 확인해 주세요.",
        CatStatus.LrcErrorOrCancelled => "전문 오류이거나 단말기에서 취소됐어요.",
        CatStatus.Nak => "단말기가 전문을 거부했어요(NAK). LRC 설정을 바꿔 보세요.",
        CatStatus.ResponseTimeout => "응답 전문을 받지 못했어요(시간 초과).",
        CatStatus.Cancelled => "요청이 취소됐어요.",
        CatStatus.TerminalAborted => "단말기에서 거래를 끝냈어요.",
        CatStatus.PosAborted => "이쪽에서 거래를 중단했어요.",
        _ => status.ToString(),
    };

    /// <summary>With a reply, the approval or refusal text; without one, the exchange status.</summary>
    public static string Describe(CatResult result) => result.Response is { } response
        ? response.IsApproved ? "승인" : $"거절: {response.RejectMessage1} {response.RejectMessage2}".Trim()
        : Describe(result.Status);
}
