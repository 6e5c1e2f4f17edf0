/*
 * Work run one chunk per call until Completed; cancellation is set-only.
 */
using Autodesk.Revit.UI;

namespace SheetLink.RevitModel;

internal interface IJob
{
    bool Completed { get; }

    bool CancelRequested { set; }

    void ProcessChunk(UIApplication app);
}
