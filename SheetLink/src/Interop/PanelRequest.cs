/*
 * One panel action, its optional JSON payload and the callback that takes the reply, all fixed at
 * construction.
 */
using System;
using System.Text.Json;

namespace SheetLink.Interop;

internal sealed class PanelRequest
{
    public PanelRequest(string action, JsonElement? payload, Action<string> reply)
    {
        Action = action;
        Payload = payload;
        Reply = reply;
    }

    public string Action { get; }
    public JsonElement? Payload { get; }
    public Action<string> Reply { get; }
}
