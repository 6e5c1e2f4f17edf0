/*
 * A one-shot job that scans the active document's categories and sends them to the page through
 * the reply callback. On failure it sends an error tagged getCategories instead. Completed is set
 * on every path, so the job is finished after a single ProcessChunk call.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SheetLink.Core.Model;
using SheetLink.Interop;
using SheetLink.RevitModel;

namespace SheetLink.Jobs;

/// <summary>「getCategories」类别扫描 Job：扫描当前文档的类别并回复给页面。一次 chunk 完成。</summary>
internal sealed class CategoryScanJob : IJob
{
    private readonly Action<string> _reply;

    public CategoryScanJob(Action<string> reply)
    {
        _reply = reply;
    }

    public bool Completed { get; private set; }

    public bool CancelRequested { set { } } // 一次性类别扫描不受取消影响

    public void ProcessChunk(UIApplication app)
    {
        try
        {
            var uiDoc = app.ActiveUIDocument;
            // With no active document, the job replies with an error instead of throwing.
            if (uiDoc == null)
            {
                _reply(Messages.Error("getCategories", "当前没有打开的文档。"));
                Completed = true;
                return;
            }

            var doc = uiDoc.Document;
            var categories = CategoryScanner.Scan(doc);
            _reply(Messages.Categories(categories));
        }
        catch (Exception ex)
        {
            // Exceptions are logged and turned into an error reply, and the finally still marks
            // the job done.
            Diag.WriteException("类别扫描失败", ex);
            _reply(Messages.Error("getCategories", "类别扫描失败：" + ex.Message));
        }
        finally
        {
            Completed = true;
        }
    }
}
