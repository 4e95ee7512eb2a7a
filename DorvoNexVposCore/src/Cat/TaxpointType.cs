/*
 * Choices in which the zero value defers selection to the terminal.
 */
namespace DorvoNex.Vpos.Core.Cat;

public enum TaxpointType
{
    AskOnTerminal = 0,
    Consumer = 1,
    Business = 2,
    Voluntary = 3,
}
