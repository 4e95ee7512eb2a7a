namespace DorvoNex.Vpos.Core.Cat;

public static class BatchRules
{
    public static BatchStep After(CatStatus? status, bool approved, bool responseRejected, MultiBizVerdict verdict)
    {
        if (approved)
        {
            // An approved payment still stops the batch when the multi-business verdict is Mismatch
            // or Unknown (not confirmed on the requested business), so it can be checked.
            return verdict is MultiBizVerdict.Mismatch or MultiBizVerdict.Unknown
                ? BatchStep.StopApprovedCheck : BatchStep.Continue;
        }
        // A null status, or Ok without rejection while unapproved, gives StopUnknown; a batch
        // never continues without approval.
        return status switch
        {
            CatStatus.PortOpenError or CatStatus.AckTimeout
            or CatStatus.Cancelled or CatStatus.Nak => BatchStep.StopNotApproved,
            CatStatus.Ok when responseRejected => BatchStep.StopNotApproved,
            _ => BatchStep.StopUnknown,
        };
    }
}
