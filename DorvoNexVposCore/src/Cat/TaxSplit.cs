namespace DorvoNex.Vpos.Core.Cat { public sealed record TaxSplit(string TaxFree, string Taxable, string Vat) { public static readonly TaxSplit Terminal = new("", "", ""); } }
