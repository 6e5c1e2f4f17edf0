/*
 * Applies an approved merge plan to the active document and reports back. ProcessChunk first
 * recomputes each plan's Selected flag from the page's ticked and unticked ids. It then writes
 * every selected safe plan inside one transaction through WriteOne, which records success or a
 * reason on the plan instead of throwing. Afterwards it builds a summary from the plans, writes an
 * xlsx report next to the source workbook and sends one reply. The model-changed flag is raised
 * for the write and the preview is cleared at the end, whatever happened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SheetLink.Core.Model;
using SheetLink.Core.Reporting;
using SheetLink.Interop;
using SheetLink.RevitModel;

namespace SheetLink.Jobs;

/// <summary>「commit」导入 Job：按勾选把写入计划写进模型。
/// 写入前校验文档未切换；全部写入在一个事务内完成，失败整体回滚；
/// 每条按 ElementId + UniqueId 定位构件，并做组内 / 工作集 / 参数存在性检查；
/// 写入后在源文件同目录生成 xlsx 导入报告。</summary>
internal sealed class CommitJob : IJob
{
    private readonly Action<string> _reply;
    private readonly MergePlan _plan;
    private readonly ImportedWorkbook _workbook;
    private readonly HashSet<string> _selectedIds;
    private readonly HashSet<string> _unselectedIds;
    private readonly bool _keepDefaults;
    private readonly List<NotExportedItem> _notExported;
    private readonly bool _hasBaseline;
    private readonly string _docTitle;

    public CommitJob(
        UIApplication app,
        MergePlan plan,
        ImportedWorkbook workbook,
        IReadOnlyCollection<string> selectedIds,
        IReadOnlyCollection<string> unselectedIds,
        bool keepDefaults,
        List<NotExportedItem> notExported,
        bool hasBaseline,
        Action<string> reply)
    {
        _plan = plan;
        _workbook = workbook;
        // Ids compare case-insensitively when matched against each plan's ChangeId.
        _selectedIds = new HashSet<string>(selectedIds, StringComparer.OrdinalIgnoreCase);
        _unselectedIds = new HashSet<string>(unselectedIds, StringComparer.OrdinalIgnoreCase);
        _keepDefaults = keepDefaults;
        _notExported = notExported;
        _hasBaseline = hasBaseline;
        _reply = reply;
        // The title is captured at construction so ProcessChunk can detect that the document was
        // switched or closed before the job ran.
        _docTitle = app.ActiveUIDocument?.Document.Title ?? string.Empty;
    }

    public bool Completed { get; private set; }

    public bool CancelRequested { set { } } // 写入不接受取消（已开事务，回滚了事）

    public void ProcessChunk(UIApplication app)
    {
        // Guards against a second call after the job has finished.
        if (Completed) return;

        // 写入前二次校验：文档未变（标题一致）
        var uiDoc = app.ActiveUIDocument;
        // The comparison is by title only and ignores case; on a mismatch nothing is written and
        // the job ends.
        if (uiDoc == null || !string.Equals(uiDoc.Document.Title, _docTitle, StringComparison.OrdinalIgnoreCase))
        {
            _reply(Messages.Error("commit", "写入前文档已关闭或切换，未写入任何内容。"));
            Completed = true;
            return;
        }

        var doc = uiDoc.Document;
        Diag.Write($"CommitJob 开始：勾选 {_selectedIds.Count}，取消 {_unselectedIds.Count}，计划 {_plan.Plans.Count}");

        // 选择：取消优先；显式勾选；否则按保留默认勾选决定
        foreach (var plan in _plan.Plans)
        {
            if (plan.Decision != ChangeDecision.Write)
            {
                plan.Selected = false; // 只有安全写入行才参与写入
                continue;
            }
            // Unticking wins over ticking, so an id present in both sets ends up unselected.
            if (_unselectedIds.Contains(plan.ChangeId))
            {
                plan.Selected = false;
                continue;
            }
            // Example: a plan in neither set with DefaultSelected true is selected when
            // keepDefaults is true and left out when it is false.
            plan.Selected = _selectedIds.Contains(plan.ChangeId) || (_keepDefaults && plan.DefaultSelected);
        }

        var written = new List<ParamPlan>();
        // Reset in the closing finally on every path, including a failed transaction or a failed
        // report.
        PanelSession.SuppressModelChanged = true;
        try
        {
            using (var tx = new Transaction(doc, "SheetLink 导入"))
            {
                tx.Start();
                foreach (var plan in _plan.Plans)
                {
                    if (!plan.Selected) continue; // 只写入勾选项
                    if (plan.Decision != ChangeDecision.Write) continue;
                    // Added before WriteOne so the catch below can find every plan attempted in
                    // this transaction.
                    written.Add(plan);
                    WriteOne(doc, plan);
                }

                // If Start or Commit throws, disposing the unfinished transaction rolls back every
                // change, including writes already marked successful.
                tx.Commit();
            }
        }
        catch (Exception ex)
        {
            // 事务会整体回滚：把已判定为写入的标记改为失败
            Diag.WriteException("导入事务失败", ex);
            foreach (var plan in written)
            {
                // Plans that already failed keep their own reason; only those marked successful
                // are flipped, because their writes were undone.
                if (plan.WriteSucceeded != true) continue;
                plan.WriteSucceeded = false;
                plan.WriteError = "事务提交失败，已回滚：" + ex.Message;
            }
            // Selected safe plans that were never reached still have a null result, so they are
            // marked failed too and none is left without an outcome.
            foreach (var plan in _plan.Plans.Where(p => p.Selected && p.WriteSucceeded == null
                && p.Decision == ChangeDecision.Write))
            {
                plan.WriteSucceeded = false;
                plan.WriteError = "事务失败：" + ex.Message;
            }
        }

        try
        {
            // The not-exported figure is the sum of the items' Count values, not the number of
            // entries.
            var summary = SummaryBuilder.ForCommit(_plan, _workbook, _notExported.Sum(n => n.Count));

            // 写入 xlsx 报告；报告失败不影响已写入的结果
            var reportPath = BuildReportPath();
            var reportError = string.Empty;
            try
            {
                // The report flags a two-way comparison when no baseline was given.
                var model = new ReportModel
                {
                    Metadata = _workbook.Metadata,
                    SourceWorkbookPath = _workbook.SourcePath,
                    ImportedAt = DateTime.Now,
                    TwoWayComparison = !_hasBaseline,
                    Plans = _plan.Plans,
                    NotExported = _notExported,
                    Warnings = _plan.Warnings,
                };
                ReportWriter.Write(model, reportPath);
            }
            catch (Exception ex)
            {
                Diag.WriteException("生成报告失败", ex);
                reportError = ex.Message;
                // A report failure clears the path and passes the message on; the model writes
                // still stand.
                reportPath = string.Empty;
            }

            _reply(Messages.CommitDone(summary, reportPath, reportError));
            Diag.Write("导入完成：写入 " + summary.WrittenParams + "，失败 " + summary.FailedParams + "，报告 " + reportPath);
        }
        catch (Exception ex)
        {
            Diag.WriteException("导入收尾失败", ex);
            _reply(Messages.Error("commit", "导入失败：" + ex.Message));
        }
        finally
        {
            PanelSession.SuppressModelChanged = false;
            // This runs on every path, after the suppression flag is reset.
            PanelSession.ClearPreview();
            Completed = true;
        }
    }

    /// <summary>写一条计划。先按 ElementId 定位，UniqueId 不符再按 UniqueId 找；仍不符则不写。
    /// 失败原因记在计划上，不抛。</summary>
    private static void WriteOne(Document doc, ParamPlan plan)
    {
        try
        {
            // The element is first looked up by ElementId. If it is missing or its UniqueId
            // differs, it is looked up by UniqueId, and the plan is written only to an element
            // whose UniqueId matches.
            var element = doc.GetElement(new ElementId(plan.ElementId));
            if (element == null || !string.Equals(element.UniqueId, plan.UniqueId, StringComparison.OrdinalIgnoreCase))
                element = doc.GetElement(plan.UniqueId);
            if (element == null || !string.Equals(element.UniqueId, plan.UniqueId, StringComparison.OrdinalIgnoreCase))
            {
                Fail(plan, "找不到对应构件");
                return;
            }

            // A type plan that resolves to a non-type element is refused.
            if (plan.IsType && element is not ElementType)
            {
                Fail(plan, "构件不是类型元素");
                return;
            }

            // The group check applies to instances only, the same rule SnapshotBuilder uses.
            if (!plan.IsType && element.GroupId != ElementId.InvalidElementId)
            {
                Fail(plan, "组内构件 v1 不支持");
                return;
            }

            // Checkout status is checked again at write time rather than trusted from the
            // snapshot.
            var skipReason = WorksharingSupport.GetSkipReason(doc, element.Id);
            if (skipReason.Length > 0)
            {
                Fail(plan, skipReason);
                return;
            }

            var parameter = ParameterSupport.Find(element, plan.ParameterKey);
            if (parameter == null)
            {
                Fail(plan, "当前构件上找不到该参数");
                return;
            }

            // The kind comes from the plan, not from the parameter's current storage type.
            if (ParameterSupport.TryWrite(doc, parameter, plan.Kind, plan.ProposedValue, out var error))
                plan.WriteSucceeded = true;
            else
                Fail(plan, error);
        }
        catch (Exception ex)
        {
            Fail(plan, ex.Message);
        }
    }

    /// <summary>把计划标记为写入失败并记录原因。</summary>
    private static void Fail(ParamPlan plan, string error)
    {
        plan.WriteSucceeded = false;
        plan.WriteError = error;
    }

    /// <summary>报告路径：与源文件同目录，文件名 源文件名_导入报告_时间戳.xlsx。</summary>
    private string BuildReportPath()
    {
        // Example: a source plan.xlsx yields plan_导入报告_ plus a yyyyMMdd_HHmmss_fff stamp and .xlsx
        // in the same folder. If that folder is empty or does not exist, My Documents is used
        // instead.
        var dir = Path.GetDirectoryName(_workbook.SourcePath) ?? string.Empty;
        if (dir.Length == 0 || !Directory.Exists(dir)) dir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var baseName = Path.GetFileNameWithoutExtension(_workbook.SourcePath);
        // A blank base name becomes SheetLink.
        if (string.IsNullOrWhiteSpace(baseName)) baseName = "SheetLink";
        // The millisecond stamp keeps repeated imports from overwriting each other's reports.
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
        return Path.Combine(dir, baseName + "_导入报告_" + stamp + ".xlsx");
    }
}
