namespace DorvoNex.Vpos.Core.Billing; public readonly record struct OutboxOutcome(bool Sent, bool Burn);
