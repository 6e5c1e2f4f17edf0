/*
 * Either property stays null when the incoming JSON omits it.
 */
using System.Text.Json;

namespace SheetLink.Interop;

/// <summary>Inbound host message: an action string plus a raw JSON payload.</summary>
internal sealed class InboundMessage
{
    public string? Action { get; set; }
    public JsonElement? Payload { get; set; }
}
