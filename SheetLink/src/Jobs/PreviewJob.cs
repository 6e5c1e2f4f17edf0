/*
 * Previews merging an edited workbook into the active model. The constructor does all validation:
 * it reads the workbook, decides between baseline and two-way comparison, and checks the model
 * fingerprint. Any failure is stored as a blocked reason and message rather than thrown, and the
 * first ProcessChunk call reports it. Otherwise ProcessChunk builds a ModelIndex on its first
 * call, then snapshots the elements and types named by workbook rows, ChunkSize rows per call.
 * After the last row it builds the merge plan, combines warnings, stores the result in
 * PanelSession and replies.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SheetLink.Core.Merge;
using SheetLink.Core.Model;
using SheetLink.Core.Workbook;
using SheetLink.Interop;
using SheetLink.RevitModel;

namespace SheetLink.Jobs;

/// <summary>预览作业：增量建模型索引与差异计划。</summary>
internal sealed class PreviewJob : IJob
{
    private const int ChunkSize = 200;

    private readonly Action<string> _reply;
    private readonly string _path;
    /// <summary>
    /// Null only when there is no document or reading failed, and both of those set a blocked
    /// reason.
    /// </summary>
    private readonly ImportedWorkbook? _workbook;
    private readonly List<string> _warnings = new();
    private readonly List<PendingRow> _pending = new();
    private readonly ModelSnapshot _snapshot = new();
    /// <summary>
    /// Keyed by UniqueId ignoring case, so a type that appears on several type rows is looked up
    /// and snapshotted only once.
    /// </summary>
    private readonly Dictionary<string, TypeSnapshot> _typeSnapshots = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Empty means not blocked; the values "document", "read", "workbook", "baseline" and "model"
    /// decide which reply ReplyBlocked sends.
    /// </summary>
    private readonly string _blockedReason = string.Empty;
    private readonly string _blockedMessage = string.Empty;
    /// <summary>
    /// False when the workbook has no baseline, or when its fatal errors were accepted for two-way
    /// comparison.
    /// </summary>
    private bool _hasBaseline;
    private bool _indexBuilt;
    /// <summary>
    /// Replaced on the first ProcessChunk call once the blocking checks have passed.
    /// </summary>
    private ModelIndex _index = null!;   // 由 _indexBuilt 守护：ProcessChunk 在建好索引前不会用到它
    private int _pendingPosition;
    private readonly string _docTitle = string.Empty;
    private List<NotExportedItem> _notExported = new();

    public PreviewJob(UIApplication app, string path, bool allowMismatch, bool allowTwoWay, Action<string> reply)
    {
        _path = path;
        _reply = reply;

        UIDocument? uiDoc = app.ActiveUIDocument;
        if (uiDoc is null)
        {
            _blockedReason = "document";
            _blockedMessage = "当前没有打开的文档。";
            return;
        }

        _docTitle = uiDoc.Document.Title ?? string.Empty;

        try
        {
            // A read failure is caught below, so the constructor does not throw for an unreadable
            // file.
            _workbook = WorkbookReader.Read(path);
        }
        catch (Exception ex)
        {
            Diag.WriteException("读取工作簿失败", ex);
            _blockedReason = "read";
            _blockedMessage = "无法读取工作簿：" + ex.Message;
            return;
        }

        // 两方比较例外只解决“没有导出基线”。其余致命错误仍然阻止预览。
        if (_workbook.FatalErrors.Count > 0)
        {
            // Fatal errors are accepted only when the workbook reports two-way use as possible and
            // the caller also allowed it; both must hold.
            if (!_workbook.CanUseTwoWay || !allowTwoWay)
            {
                _blockedReason = "workbook";
                _blockedMessage = string.Join(" ", _workbook.FatalErrors);
                return;
            }
            _hasBaseline = false;
            _warnings.AddRange(_workbook.FatalErrors);
            _warnings.Add("已按两方比较继续：没有可用的导出基线。");
        }
        else
        {
            _hasBaseline = _workbook.HasBaseline;
        }

        // 没有可用的导出基线 → 两方比较需显式确认。
        if (!_hasBaseline && !allowTwoWay)
        {
            _blockedReason = "baseline";
            _blockedMessage = "工作簿缺少可用的导出基线，无法识别“两边都改了”的冲突。";
            return;
        }

        // Taken from the active document that was null-checked above.
        DocumentFingerprint current = BuildFingerprint(app);
        string wbProject = _workbook.Metadata.ProjectInfoUniqueId;

        // A missing fingerprint and a mismatched one both pass with allowMismatch, but each adds
        // its own warning.
        if (wbProject.Length == 0)
        {
            if (!allowMismatch)
            {
                _blockedReason = "model";
                _blockedMessage = "工作簿没有记录原模型指纹，无法确认它来自当前模型。";
                return;
            }
            _warnings.Add("工作簿没有模型指纹，已按用户确认继续。");
        }
        else if (!string.Equals(wbProject, current.ProjectInfoUniqueId, StringComparison.OrdinalIgnoreCase))
        {
            if (!allowMismatch)
            {
                _blockedReason = "model";
                _blockedMessage = "工作簿不是从当前模型导出的（ProjectInfo.UniqueId 不一致）。";
                return;
            }
            _warnings.Add("已忽略模型指纹不一致，按用户确认继续。");
        }

        // Path, title and version differences only add warnings and never block; an empty recorded
        // value skips its check.
        if (_workbook.Metadata.DocumentPath.Length > 0 &&
            !string.Equals(_workbook.Metadata.DocumentPath, current.Path, StringComparison.OrdinalIgnoreCase))
        {
            _warnings.Add("工作簿来自另一个路径：" + _workbook.Metadata.DocumentPath + "；当前：" + current.Path);
        }

        if (_workbook.Metadata.DocumentTitle.Length > 0 &&
            !string.Equals(_workbook.Metadata.DocumentTitle, current.Title, StringComparison.OrdinalIgnoreCase))
        {
            _warnings.Add("工作簿标题与当前模型不同：" + _workbook.Metadata.DocumentTitle + " / " + current.Title);
        }

        if (_workbook.Metadata.RevitVersion.Length > 0 &&
            !string.Equals(_workbook.Metadata.RevitVersion, current.RevitVersion, StringComparison.OrdinalIgnoreCase))
        {
            _warnings.Add("导出 Revit 版本为 " + _workbook.Metadata.RevitVersion + "，当前为 " + current.RevitVersion + "。");
        }

        // All rows are flattened into one list so a single position can span sheets; sheets of 150
        // and 100 rows give 250 pending rows, done in two calls.
        foreach (ImportedSheet sheet in _workbook.Sheets)
        {
            foreach (ImportedRow row in sheet.Rows)
                _pending.Add(new PendingRow(sheet, row));
        }
    }

    public bool Completed { get; private set; }
    public bool CancelRequested { get; set; }

    public void ProcessChunk(UIApplication app)
    {
        if (Completed) return;

        // A blocked job replies once on its first call and ends without touching the model.
        if (_blockedReason.Length > 0)
        {
            ReplyBlocked(app);
            Completed = true;
            return;
        }

        if (_workbook is null)
        {
            _reply(Messages.Error("preview", "工作簿未加载。"));
            Completed = true;
            return;
        }

        if (CancelRequested)
        {
            _reply(Messages.Error("preview", "预览已取消。"));
            Completed = true;
            return;
        }

        UIDocument? uiDoc = app.ActiveUIDocument;
        if (uiDoc is null || !string.Equals(uiDoc.Document.Title, _docTitle, StringComparison.OrdinalIgnoreCase))
        {
            _reply(Messages.Error("preview", "预览期间文档已关闭或切换，本次预览已取消。"));
            Completed = true;
            return;
        }

        Document doc = uiDoc.Document;

        // Built only on the first unblocked call, so that call does this work plus its first
        // ChunkSize rows.
        if (!_indexBuilt)
        {
            _index = ModelIndex.Build(doc);
            // Not-exported items are gathered only for category names that appear on the
            // workbook's sheets.
            _notExported = CategoryScanner.CollectNotExportedByNames(
                doc, new HashSet<string>(_workbook.Sheets.Select(s => s.CategoryName), StringComparer.OrdinalIgnoreCase));
            _indexBuilt = true;
        }

        // 增量建模型快照：分段避免一次占满界面线程。
        int end = Math.Min(_pendingPosition + ChunkSize, _pending.Count);

        while (_pendingPosition < end)
        {
            PendingRow pending = _pending[_pendingPosition];
            ImportedRow row = pending.Row;
            ImportedSheet sheet = pending.Sheet;

            // Rows without a UniqueId get no snapshot entry but still advance the position.
            if (row.UniqueId.Length == 0)
            {
                _pendingPosition++;
                continue;
            }

            if (sheet.Scope == ParameterScope.Type)
            {
                if (!_typeSnapshots.ContainsKey(row.UniqueId))
                {
                    Element? element = _index.FindType(doc, row.UniqueId, row.ElementId);
                    // Anything that is not an ElementType, including null, leaves the type out of
                    // the snapshot.
                    if (element is ElementType type)
                    {
                        TypeSnapshot snap = SnapshotBuilder.BuildTypeSnapshot(doc, type, sheet, _index.GetInstanceCount(type.Id.Value));
                        _typeSnapshots[row.UniqueId] = snap;
                        _snapshot.Types[row.UniqueId] = snap;
                    }
                }
            }
            else
            {
                // An element that cannot be found leaves no entry in _snapshot.Elements.
                Element? element = _index.FindElement(doc, row.UniqueId, row.ElementId);
                if (element is not null)
                    _snapshot.Elements[row.UniqueId] = SnapshotBuilder.BuildElementSnapshot(doc, element, sheet);
            }

            _pendingPosition++;
        }

        _reply(Messages.JobProgress("preview", _pendingPosition, _pending.Count));

        if (CancelRequested)
        {
            _reply(Messages.Error("preview", "预览已取消。"));
            Completed = true;
            return;
        }

        if (_pendingPosition < _pending.Count)
            return;

        try
        {
            // Runs only once every pending row is processed, so the plan sees the complete
            // snapshot.
            MergePlan plan = MergeEngine.BuildPlan(_workbook, _snapshot, _hasBaseline);

            // 工作簿自带的读取警告 + 本次运行的警告
            foreach (string w in _warnings.Concat(_workbook.Warnings))
            {
                // Compares exact strings, so a warning already in the plan is not added twice.
                if (!plan.Warnings.Contains(w))
                    plan.Warnings.Add(w);
            }

            PreviewSummary summary = SummaryBuilder.ForPreview(plan, _workbook,
                _notExported.Sum(n => n.Count));

            PanelSession.SetPreview(plan, _workbook, summary, _hasBaseline, _notExported);

            Diag.Write($"预览：计划 {plan.Plans.Count}，安全写入 {summary.SafeWrites}，冲突 {summary.ConflictWrites}");
            _reply(Messages.PreviewDone(plan, _workbook, _hasBaseline, summary));
            Diag.Write("预览完成：计划 " + plan.Plans.Count + "，安全写入 " + summary.SafeWrites + "，冲突 " + summary.ConflictWrites);
        }
        catch (Exception ex)
        {
            Diag.WriteException("生成预览失败", ex);
            _reply(Messages.Error("preview", "生成预览失败：" + ex.Message));
        }
        finally
        {
            Completed = true;
        }
    }

    // ------------------------------------------------------------------

    private void ReplyBlocked(UIApplication app)
    {
        // With no workbook metadata to show, these cases reply with a plain error; the others send
        // the metadata, a fresh fingerprint and CanUseTwoWay so the reply can offer an override.
        if (_blockedReason is "document" or "read" || _workbook is null)
        {
            _reply(Messages.Error("preview", _blockedMessage));
            return;
        }

        _reply(Messages.PreviewBlocked(_blockedReason, _blockedMessage,
            _workbook.Metadata, BuildFingerprint(app), _workbook.CanUseTwoWay));
    }

    private static DocumentFingerprint BuildFingerprint(UIApplication app)
    {
        UIDocument? uiDoc = app.ActiveUIDocument;
        // With no active document, an empty fingerprint is returned instead of failing.
        if (uiDoc is null) return new DocumentFingerprint();

        Document doc = uiDoc.Document;
        return new DocumentFingerprint
        {
            Title = doc.Title ?? string.Empty,
            Path = doc.PathName ?? string.Empty,
            ProjectInfoUniqueId = doc.ProjectInformation?.UniqueId ?? string.Empty,
            RevitVersion = app.Application.VersionNumber
        };
    }

    /// <summary>
    /// Keeps each row with its sheet, whose Scope and columns are needed when the row is
    /// snapshotted.
    /// </summary>
    private readonly record struct PendingRow(ImportedSheet Sheet, ImportedRow Row);
}
