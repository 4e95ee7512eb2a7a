// Stand-in for the card terminal (CAT) and its receipt printer, for runs and tests on a machine
// without one. It sits on one end of a socat pty pair; the app opens the other end as its serial
// port. Each framed request (STX … ETX, with or without 0x17+LRC) gets ACK and a reply computed from
// the request; bytes outside a frame (ESC/POS receipts) are appended to the print file.
// Usage: CatTerminal <pty path> <print file> [card read delay ms]
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;

const byte STX = 0x02, ETX = 0x03, EOT = 0x04, ACK = 0x06, NAK = 0x15, FS = 0x1C, LrcMarker = 0x17;
const long Limit = 5_000_000; // 한도: 이보다 큰 금액은 거절한다.

Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
var euc = Encoding.GetEncoding(51949);
var port = new FileStream(args[0], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
var printFile = args[1];
var readDelay = TimeSpan.FromMilliseconds(args.Length > 2 ? int.Parse(args[2]) : 800);
var approvals = new Dictionary<string, (string Service, long Amount, string Date, bool Cancelled)>();
var serial = 0;
var input = new BlockingCollection<byte>();
new Thread(() =>
{
    var buf = new byte[256];
    int n;
    while ((n = port.Read(buf, 0, buf.Length)) > 0)
        for (var i = 0; i < n; i++) input.Add(buf[i]);
    input.CompleteAdding();
}) { IsBackground = true }.Start();

Console.WriteLine($"CAT stand-in on {args[0]}, prints to {printFile}");
var print = new List<byte>();
while (!input.IsCompleted)
{
    if (!input.TryTake(out var b, print.Count > 0 ? 200 : Timeout.Infinite))
    {
        FlushPrint();
        continue;
    }
    if (b != STX)
    {
        if (b is not (ACK or EOT or NAK)) print.Add(b);
        continue;
    }
    FlushPrint();
    var body = new List<byte>();
    while (input.TryTake(out b, 1000) && b != ETX) body.Add(b);
    if (b != ETX) continue;
    var withLrc = input.TryTake(out b, 100) && b == LrcMarker;
    if (withLrc && input.TryTake(out var lrc, 500) && lrc != Lrc(body))
    {
        Write([NAK]);
        continue;
    }
    var fields = euc.GetString(body.ToArray()).Split((char)FS);
    Console.WriteLine($"<- {string.Join('|', fields)}");
    Write([ACK]);
    if (fields[0] is "D1" or "D2" or "D3" or "D4" && Aborted()) continue;
    var reply = Answer(fields);
    Console.WriteLine($"-> {string.Join('|', reply)}");
    Write(Frame(reply, withLrc));
}

// 카드 읽는 시간 동안 POS 가 EOT 를 보내면 거래를 접고 EOT 로 확인한다.
bool Aborted()
{
    var until = DateTime.UtcNow + readDelay;
    // Bytes already waiting are read even after the time is up, so a late EOT is not missed.
    while (input.TryTake(out var b, DateTime.UtcNow < until ? 50 : 0) || DateTime.UtcNow < until)
    {
        if (b == EOT)
        {
            Write([EOT]);
            Console.WriteLine("-> EOT (aborted by POS)");
            return true;
        }
    }
    return false;
}

string[] Answer(string[] f)
{
    string F(int i) => i < f.Length ? f[i] : "";
    var code = f[0];
    if (code == "D5") return ["D5", "A", "정상", ""];
    if (code is not ("D1" or "D2" or "D3" or "D4")) return [code, "X", "지원하지 않는 요청", ""];
    var cash = code is "D3" or "D4";
    long.TryParse(F(6), NumberStyles.None, CultureInfo.InvariantCulture, out var amount);
    var cat = F(cash ? 10 : 9) is { Length: 12 } c && c.StartsWith("DJ") ? c[2..] : "1000000001";
    var now = DateTime.Now.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture);
    string refusal = amount <= 0 ? "금액 오류" : amount > Limit ? "한도 초과" : "";
    var approvalNo = "";
    if (refusal == "" && code is "D2" or "D4")
    {
        // 취소는 이 단말이 준 승인을 같은 금액·승인일자로 불러야 한다.
        var no = F(code == "D2" ? 7 : 9);
        var date = F(8);
        if (!approvals.TryGetValue(no, out var a) || a.Cancelled || a.Amount != amount
            || a.Service != (code == "D2" ? "D1" : "D3") || !a.Date.StartsWith(date, StringComparison.Ordinal) || date.Length < 6)
            refusal = "원거래 없음";
        else
        {
            approvals[no] = a with { Cancelled = true };
            approvalNo = no;
        }
    }
    else if (refusal == "")
    {
        approvalNo = (++serial + 30000000).ToString(CultureInfo.InvariantCulture);
        approvals[approvalNo] = (code, amount, now, false);
    }
    var ok = refusal == "";
    // 세액: 요청에 있으면 그 값, 비과세 금액만 있으면 0, 아니면 단말기가 10% 로 나눈다.
    var vat = F(7) is { Length: > 0 } v && !cash ? v : F(4).Length > 0 ? "0" : (amount / 11).ToString(CultureInfo.InvariantCulture);
    if (cash)
        return [code, ok ? "A" : "X", ok ? "정상승인" : refusal, "", now, F(6), vat, approvalNo,
            "국세청", F(1) is { Length: > 0 } t ? t : "01", Mask(F(3)), "STANDIN01", cat, ok ? "현금영수증 승인" : "", ""];
    return [code, ok ? "A" : "X", ok ? "정상승인" : refusal, "", now, F(6), code == "D1" ? vat : "", approvalNo,
        "01", "01", "스탠드카드", "스탠드카드", "00000001", "5409-12**-****-3456", F(3), "STANDIN01", cat, "", "", "", "", "신용", ""];
}

static string Mask(string id) => id.Length > 4 ? id[..3] + new string('*', id.Length - 7 > 0 ? id.Length - 7 : 1) + id[^4..] : id;

static byte Lrc(List<byte> body)
{
    byte x = ETX;
    foreach (var b in body) x ^= b;
    return x;
}

byte[] Frame(string[] fields, bool withLrc)
{
    var body = new List<byte>(euc.GetBytes(string.Join((char)FS, fields)));
    var frame = new List<byte> { STX };
    frame.AddRange(body);
    frame.Add(ETX);
    if (withLrc) frame.AddRange([LrcMarker, Lrc(body)]);
    return frame.ToArray();
}

void Write(byte[] bytes)
{
    port.Write(bytes);
    port.Flush();
}

void FlushPrint()
{
    if (print.Count == 0) return;
    using (var f = new FileStream(printFile, FileMode.Append)) f.Write(print.ToArray());
    Console.WriteLine($"printed {print.Count} bytes");
    print.Clear();
}
