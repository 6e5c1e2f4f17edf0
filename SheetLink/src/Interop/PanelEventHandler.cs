/*
 * Gives Revit a fixed handler name and hands every raised event to PanelSession.Execute.
 */
using Autodesk.Revit.UI;

namespace SheetLink.Interop;

/// <summary>
/// Marshals WebView2 requests onto the Revit main thread.
/// </summary>
internal sealed class PanelEventHandler : IExternalEventHandler
{
    public void Execute(UIApplication app) => PanelSession.Execute(app);
    public string GetName() => "SheetLink.Panel";
}
