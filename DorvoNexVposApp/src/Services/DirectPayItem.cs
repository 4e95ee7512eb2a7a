using System;

namespace DorvoNex.Vpos.App.Services;

/// <summary>다날·페이레터 간편 직접결제 행.</summary>
public sealed record DirectPayItem(
    long VDPCode,
    string VposId,
    string Kind,
    string ServiceCode,
    decimal Amount,
    string ApprovalNo,
    string ApprovedAt,
    string IssuerName,
    string MaskedCardNo,
    string Installment,
    string EasyPayName,
    DateTime CrtDT,
    DateTime? CancelledAt,
    string? CancelApprovalNo,
    string? CodePayCode = null,
    string? StudentName = null,
    string? PhoneNumber = null,
    string? PayComment = null,
    string? ApprovalCatId = null);
