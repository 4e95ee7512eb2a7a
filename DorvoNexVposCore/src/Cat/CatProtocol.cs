/*
 * Frame wraps a payload as STX, data and ETX, optionally followed by LrcMarker and an LRC byte.
 * ComputeLrc produces that byte over the frame built so far. CatService holds the service codes,
 * and ResponsesFor maps a request code to the response codes that are accepted for it.
 */
using System;

namespace DorvoNex.Vpos.Core.Cat;

// CAT 전문 프레이밍과 LRC.
public static class CatProtocol
{
    public const byte STX = 0x02, ETX = 0x03, ACK = 0x06, NAK = 0x15, EOT = 0x04, FS = 0x1C;
    public const byte LrcMarker = 0x17;
    public const int KoreanCodePage = 51949;

    // STX 다음 바이트부터 끝까지 XOR(STX 제외·ETX 포함).
    public static byte ComputeLrc(ReadOnlySpan<byte> frameWithStxEtx)
    {
        byte x = 0;
        for (int i = 1; i < frameWithStxEtx.Length; i++)
        {
            x ^= frameWithStxEtx[i];
        }
        return x;
    }

    // STX data ETX [+ 0x17 LRC]. EOT는 붙이지 않는다.
    public static byte[] Frame(ReadOnlySpan<byte> data, bool appendLrc = true)
    {
        // The payload gets two extra bytes for STX and ETX, plus two more for the marker and the
        // LRC. For example, 3 data bytes give 5 bytes without the LRC or 7 with it.
        int n = data.Length + 2 + (appendLrc ? 2 : 0);
        var b = new byte[n];
        b[0] = STX;
        data.CopyTo(b.AsSpan(1));
        b[data.Length + 1] = ETX;
        if (appendLrc)
        {
            b[data.Length + 2] = LrcMarker;
            // The LRC covers only the first data.Length + 2 bytes, through ETX, so the marker byte
            // is not part of the XOR.
            b[data.Length + 3] = ComputeLrc(b.AsSpan(0, data.Length + 2));
        }
        return b;
    }
}

// CAT 서비스코드 상수.
public static class CatService
{
    public const string CreditApproval = "D1";
    public const string CreditCancel = "D2";
    public const string CashApproval = "D3";
    public const string CashCancel = "D4";
    public const string StatusCheck = "D5";
    public const string SignDataRequest = "SC";
    public const string LastTransaction = "DE";
    public const string Reprint = "DB";
    // PayPro 응답 코드: D1 요청에는 D1/F3, D2 요청에는 D2/F4 응답을 받아들인다.
    public const string PayProApproval = "F3";
    public const string PayProCancel = "F4";
    public const string PortCheck = "***";

    /// <summary>
    /// Any other code expects only itself back, for example "D5" gives { "D5" }.
    /// </summary>
    public static string[] ResponsesFor(string requestServiceCode) => requestServiceCode switch
    {
        CreditApproval => new[] { CreditApproval, PayProApproval },
        CreditCancel => new[] { CreditCancel, PayProCancel },
        _ => new[] { requestServiceCode },
    };
}
