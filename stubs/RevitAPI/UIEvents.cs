/*
 * Stand-in for the Revit API (this is not Revit): arguments of the UI events an add-in hooks,
 * raised through UIControlledApplication.
 */
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Events;

public class ViewActivatedEventArgs : EventArgs
{
    public ViewActivatedEventArgs(View currentActiveView) => CurrentActiveView = currentActiveView;

    public View CurrentActiveView { get; }
}

public class ApplicationClosingEventArgs : EventArgs
{
}
