/*
 * Immutable positional records holding a login outcome, a command with a raw JSON payload, a
 * device's status and a business entry.
 */
using System.Text.Json;

namespace DorvoNex.Vpos.App.Services;

/// <summary>
/// Only Ok and Message are required, and every token and identity field defaults to null.
/// </summary>
public sealed record LoginResult(
    bool Ok, string Message,
    string? AccessToken = null, string? RefreshToken = null,
    string? AaCode = null, string? AaName = null, string? EeName = null, string? Role = null);

/// <summary>
/// Payload is kept as a JsonElement, so this record does not fix its structure.
/// </summary>
public sealed record ServerCommand(string ReqId, string Action, JsonElement Payload);

public sealed record DeviceInfo(string VposId, string Label, string? AppVersion, string? PortName,
    DateTime? LastSeen, DateTime? LoggedOutAt, bool IsOnline, bool IsThisDevice);

public sealed record BusinessEntry(
    string CatId, string Label, bool Deleted = false, bool IsDefault = false,
    string? BusinessNumber = null, int? TaxRate = null, string? Representative = null, string? Addr = null);
