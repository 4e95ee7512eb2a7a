/*
 * Terminal link contract: send a frame and await its result within a timeout, write raw bytes, or
 * report busy.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DorvoNex.Vpos.Core.Cat;

public interface ICatTerminal
{
    Task<CatResult> SendAsync(byte[] frame, TimeSpan responseTimeout, CancellationToken ct = default);

    Task<CatStatus> WriteRawAsync(byte[] bytes, CancellationToken ct = default);

    bool IsBusy { get; }
}
