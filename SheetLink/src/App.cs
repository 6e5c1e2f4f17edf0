/*
 * Hooks the add-in into Revit: settings are prepared first, the start is logged, then closing,
 * view-switch and model-change events are all forwarded to the shared panel session.
 */
using Autodesk.Revit.UI;
using SheetLink.Storage;

namespace SheetLink
{
    public class App : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            SettingsStore.EnsureInitialized();
            Diag.Write($"App.OnStartup：SheetLink {typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.0.0"}，Revit {application.ControlledApplication.VersionNumber}");
            // Cleanup is wired to both this closing event and OnShutdown, so it can run twice in
            // one session.
            application.ApplicationClosing +=
                (_, _) => PanelSession.CleanupOnShutdown();
            application.ViewActivated +=
                (_, e) => PanelSession.OnViewActivated(e);
            application.ControlledApplication.DocumentChanged +=
                (_, e) => PanelSession.OnDocumentChanged(e);
            return Result.Succeeded;
        }
        public Result OnShutdown(UIControlledApplication application)
        {
            PanelSession.CleanupOnShutdown();
            return Result.Succeeded;
        }
    }
}
