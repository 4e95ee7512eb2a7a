using System;

namespace DorvoNex.Vpos.Core.Billing;

/// <summary>
/// 이력 목록의 취소 버튼을 누를 수 있는가.
/// </summary>
public static class HistoryCancelRules
{
    /// <summary>
    /// 손으로 적는 결제코드(1824·1825)인가.
    /// </summary>
    public static bool IsHandWrittenTerminalCode(string codePayCode) =>
        codePayCode == "1824" || codePayCode == "1825";

    /// <summary>
    /// 취소버튼을 그릴지 — 세 입력을 한곳에서 본다.
    /// </summary>
    public static bool CanCancelRow(bool isCancelled, string approvalNo, bool serverCanCancel) =>
        !isCancelled && !string.IsNullOrEmpty(approvalNo) && serverCanCancel;

    /// <summary>
    /// This covers the case with no server flag: a row is cancellable only if it is not cancelled,
    /// has an approval number and is not one of the hand-written codes 1824 or 1825.
    /// </summary>
    public static bool FallbackDirectCanCancel(
        DateTime? cancelledAt,
        string approvalNo,
        string codePayCode) =>
        cancelledAt is null
        && !string.IsNullOrEmpty(approvalNo)
        && !IsHandWrittenTerminalCode(codePayCode);
}
