/*
 * Command behind the panel button: it checks that a document is open, logs the run and the .NET
 * runtime, then asks the panel session to show or bring forward the panel, returning any failure
 * to Revit through the message.
 */
using System.Runtime.InteropServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace SheetLink
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Command : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            try
            {
                var uidoc = commandData.Application.ActiveUIDocument;
                // With no active document, Revit shows this message and nothing is logged.
                if (uidoc == null)
                {
                    message = "当前没有打开的文档，请先打开一个项目。";
                    return Result.Failed;
                }

                // A separator line marks where each run starts within the shared daily log.
                Diag.Write("────────────────────────────────────────");
                Diag.Write("Command.Execute 进入");
                Diag.Write($"  运行时：{RuntimeInformation.FrameworkDescription}");

                PanelSession.ShowOrActivate(commandData.Application);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                Diag.WriteException("Execute 失败", ex);
                // The dialog only carries the top-level message, while the full inner-exception
                // chain is in the log file named here.
                message = $"SheetLink 启动失败：{ex.Message}\n\n完整信息已写入：\n{Diag.LogPath}";
                return Result.Failed;
            }
        }
    }
}
