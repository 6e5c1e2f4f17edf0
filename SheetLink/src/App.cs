/*
 * Hooks the add-in into Revit: settings are prepared first, the start is logged, then closing,
 * view-switch and model-change events are all forwarded to the shared panel session.
 */
namespace SheetLink
{
    public class App : global::Autodesk.Revit.UI.IExternalApplication
    {
        public global::Autodesk.Revit.UI.Result OnStartup(global::Autodesk.Revit.UI.UIControlledApplication application)
        {
            global::SheetLink.Storage.SettingsStore.EnsureInitialized();
            Diag.Write($"App.OnStartup：SheetLink {typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.0.0"}，Revit {application.ControlledApplication.VersionNumber}");
            // Cleanup is wired to both this closing event and OnShutdown, so it can run twice in
            // one session.
            application.ApplicationClosing +=
                (_, _) => global::SheetLink.PanelSession.CleanupOnShutdown();
            application.ViewActivated +=
                (_, e) => global::SheetLink.PanelSession.OnViewActivated(e);
            application.ControlledApplication.DocumentChanged +=
                (_, e) => global::SheetLink.PanelSession.OnDocumentChanged(e);
            return global::Autodesk.Revit.UI.Result.Succeeded;
        }
        public global::Autodesk.Revit.UI.Result OnShutdown(global::Autodesk.Revit.UI.UIControlledApplication application)
        {
            global::SheetLink.PanelSession.CleanupOnShutdown();
            return global::Autodesk.Revit.UI.Result.Succeeded;
        }
    }
}
