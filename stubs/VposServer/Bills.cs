// Stand-in for the academy's web server: students, their monthly bills with items, and the payments
// made against them. Paid and unpaid amounts are computed from the items and the payments.
using System.Text.Json;

namespace VposServer;

public sealed record StudentSeedItem(string Name, decimal Amount);

public sealed record Student(string Id, string Name, string? Grade, string? Phone, List<StudentSeedItem> Items);

public sealed class BillItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal Amount { get; set; }
}

public sealed record PaymentLine(string ItemId, decimal Amount);

public sealed class BillPayment
{
    public string Id { get; set; } = "";
    public string ApprovalNo { get; set; } = "";
    public string ApprovedAt { get; set; } = "";
    public decimal Amount { get; set; }
    public string? IssuerName { get; set; }
    public string? MaskedCardNo { get; set; }
    public string? Installment { get; set; }
    public string? ApprovalCatId { get; set; }
    public List<PaymentLine> Lines { get; set; } = [];
    public DateTime? CancelledAt { get; set; }
    public string? CancelApprovalNo { get; set; }
}

public sealed class Bill
{
    public string Id { get; set; } = "";
    public string StudentId { get; set; } = "";
    public string Month { get; set; } = "";
    public string Note { get; set; } = "";
    public bool Unsupported { get; set; }
    public List<BillItem> Items { get; set; } = [];
    public List<BillPayment> Payments { get; set; } = [];

    public decimal PaidOf(string itemId) =>
        Payments.Where(p => p.CancelledAt is null).SelectMany(p => p.Lines).Where(l => l.ItemId == itemId).Sum(l => l.Amount);
}

public sealed record PayRequest(string ApprovalNo, string ApprovedAt, decimal Amount, string? IssuerName, string? MaskedCardNo,
    string? Installment, string? ApprovalCatId, List<PaymentLine> Lines);

public sealed record ItemEdit(string? Id, string Name, decimal Amount);

public sealed class BillBook
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    private readonly Lock _lock = new();
    private int _next = 100;

    public BillBook(JsonElement seed)
    {
        DiscountPayable = seed.GetProperty("academy").TryGetProperty("discountPayable", out var d) && d.GetBoolean();
        Students = seed.TryGetProperty("students", out var s) ? s.Deserialize<List<Student>>(Web)! : [];
        Bills = seed.TryGetProperty("bills", out var b) ? b.Deserialize<List<Bill>>(Web)! : [];
    }

    public bool DiscountPayable { get; }
    public List<Student> Students { get; }
    public List<Bill> Bills { get; }

    public List<Student> Search(string q) =>
        Students.Where(s => s.Name.Contains(q.Trim()) || (s.Phone ?? "").Replace("-", "").Contains(q.Trim())).ToList();

    /// <summary>학생의 달마다: 청구·납부·미납, 항목, 결제. 이번 달은 청구서가 없어도 나온다.</summary>
    public object Months(Student s)
    {
        lock (_lock)
        {
            var thisMonth = DateTime.Now.ToString("yyyy-MM");
            var bills = Bills.Where(b => b.StudentId == s.Id).ToList();
            var months = bills.Select(b => b.Month).Append(thisMonth).Distinct().OrderDescending();
            return new
            {
                DiscountPayable,
                Months = months.Select(m => bills.FirstOrDefault(b => b.Month == m) is { } b ? View(b, s) : new
                {
                    Month = m, BillId = (string?)null, Note = "", Billed = 0m, Paid = 0m, Unpaid = 0m,
                    NoPaymentSetting = s.Items.Count == 0, Unsupported = false, Items = new List<object>(), Payments = new List<object>(),
                }).ToList(),
            };
        }
    }

    private static dynamic View(Bill b, Student s)
    {
        var items = b.Items.Select(i => new { i.Id, i.Name, i.Amount, Paid = b.PaidOf(i.Id), Unpaid = i.Amount - b.PaidOf(i.Id) }).ToList();
        return new
        {
            b.Month, BillId = (string?)b.Id, b.Note, Billed = items.Sum(i => i.Amount), Paid = items.Sum(i => i.Paid),
            Unpaid = items.Sum(i => i.Unpaid), NoPaymentSetting = s.Items.Count == 0, b.Unsupported,
            Items = items.Cast<object>().ToList(),
            Payments = b.Payments.Select(p => (object)new
            {
                p.Id, p.ApprovalNo, p.ApprovedAt, p.Amount, p.IssuerName, p.MaskedCardNo, p.Installment, p.CancelledAt,
                CanCancel = p.CancelledAt is null,
                Lines = p.Lines.Select(l => new { l.ItemId, Name = b.Items.FirstOrDefault(i => i.Id == l.ItemId)?.Name ?? "", l.Amount }),
            }).ToList(),
        };
    }

    /// <summary>한 달(결제일 기준, yyyy-MM)의 청구서 결제, 달이 없으면 최근 30건.</summary>
    public List<object> History(string? month)
    {
        lock (_lock)
        {
            var all = Bills.SelectMany(b => b.Payments.Select(p => (b, p)))
                .OrderByDescending(x => x.p.ApprovedAt)
                .Where(x => month is null || "20" + x.p.ApprovedAt[..2] + "-" + x.p.ApprovedAt[2..4] == month);
            return all.Take(month is null ? 30 : int.MaxValue).Select(x => (object)new
            {
                BillId = x.b.Id, PaymentId = x.p.Id, StudentName = Students.FirstOrDefault(s => s.Id == x.b.StudentId)?.Name,
                BillMonth = x.b.Month, x.p.Amount, x.p.ApprovalNo, x.p.ApprovedAt, x.p.IssuerName, x.p.MaskedCardNo, x.p.Installment,
                x.p.ApprovalCatId, x.p.CancelledAt, x.p.CancelApprovalNo, CanCancel = x.p.CancelledAt is null,
                Items = string.Join(", ", x.p.Lines.Select(l => x.b.Items.FirstOrDefault(i => i.Id == l.ItemId)?.Name ?? "")),
            }).ToList();
        }
    }

    /// <summary>학생의 수납설정(기본 항목)으로 그 달 청구서를 만든다.</summary>
    public (bool Ok, string Message) Create(Student s, string month)
    {
        lock (_lock)
        {
            if (s.Items.Count == 0) return (false, "수납설정이 없는 학생이에요.");
            if (Bills.Any(b => b.StudentId == s.Id && b.Month == month)) return (false, "이미 청구서가 있는 달이에요.");
            Bills.Add(new Bill
            {
                Id = $"B{++_next}", StudentId = s.Id, Month = month, Note = "",
                Items = s.Items.Select(i => new BillItem { Id = $"I{++_next}", Name = i.Name, Amount = i.Amount }).ToList(),
            });
            return (true, "");
        }
    }

    /// <summary>항목을 고친다. 납부가 있는 항목은 그대로 남아야 한다.</summary>
    public (bool Ok, string Message) SaveItems(Bill b, List<ItemEdit> edits)
    {
        lock (_lock)
        {
            foreach (var paid in b.Items.Where(i => b.PaidOf(i.Id) != 0))
            {
                if (edits.FirstOrDefault(e => e.Id == paid.Id) is not { } e || e.Amount != paid.Amount || e.Name != paid.Name)
                    return (false, $"납부된 항목({paid.Name})은 고치거나 뺄 수 없어요.");
            }
            if (edits.Any(e => string.IsNullOrWhiteSpace(e.Name))) return (false, "항목 이름을 넣어 주세요.");
            b.Items = edits.Select(e => new BillItem { Id = e.Id ?? $"I{++_next}", Name = e.Name.Trim(), Amount = e.Amount }).ToList();
            return (true, "");
        }
    }

    public (bool Ok, string Message) Delete(Bill b)
    {
        lock (_lock)
        {
            if (b.Payments.Any(p => p.CancelledAt is null)) return (false, "결제가 있는 청구서는 지울 수 없어요.");
            Bills.Remove(b);
            return (true, "");
        }
    }

    /// <summary>청구서 결제를 남긴다 — 줄마다 그 항목의 미납을 넘을 수 없다.</summary>
    public (bool Ok, string Message) Pay(Bill b, PayRequest r)
    {
        lock (_lock)
        {
            foreach (var l in r.Lines)
            {
                var item = b.Items.FirstOrDefault(i => i.Id == l.ItemId);
                if (item is null) return (false, "없는 항목이에요.");
                var unpaid = item.Amount - b.PaidOf(item.Id);
                if (item.Amount < 0 ? !DiscountPayable || l.Amount != unpaid : l.Amount <= 0 || l.Amount > unpaid)
                    return (false, $"{item.Name}: 결제할 수 있는 금액이 아니에요.");
            }
            if (r.Lines.Sum(l => l.Amount) != r.Amount) return (false, "합계가 맞지 않아요.");
            b.Payments.Add(new BillPayment
            {
                Id = $"P{++_next}", ApprovalNo = r.ApprovalNo, ApprovedAt = r.ApprovedAt, Amount = r.Amount, IssuerName = r.IssuerName,
                MaskedCardNo = r.MaskedCardNo, Installment = r.Installment, ApprovalCatId = r.ApprovalCatId, Lines = r.Lines,
            });
            return (true, "");
        }
    }

    public (bool Ok, string Message) Cancel(Bill b, string paymentId, string? cancelApprovalNo)
    {
        lock (_lock)
        {
            if (b.Payments.FirstOrDefault(p => p.Id == paymentId) is not { CancelledAt: null } p) return (false, "취소할 결제가 없어요.");
            (p.CancelledAt, p.CancelApprovalNo) = (DateTime.Now, cancelApprovalNo);
            return (true, "");
        }
    }
}
