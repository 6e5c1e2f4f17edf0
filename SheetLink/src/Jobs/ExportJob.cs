/*
 * Exports the chosen categories and parameters to a workbook. The constructor works out which
 * selected instance and type parameter keys apply to each selected category, drops categories left
 * with none, and collects the element ids. The caller then calls ProcessChunk repeatedly until
 * Completed is true. Each call reads up to ChunkSize elements from the active document, adds one
 * element row per element and one type row per distinct type, and counts instances per type. The
 * call that reaches the last id fills in those counts, removes empty categories, writes the
 * workbook and replies with the totals.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SheetLink.Core;
using SheetLink.Core.Model;
using SheetLink.Core.Workbook;
using SheetLink.Interop;
using SheetLink.RevitModel;

namespace SheetLink.Jobs;

/// <summary>导出作业：增量读模型，生成 xlsx 工作簿。</summary>
internal sealed class ExportJob : IJob
{
    /// <summary>
    /// Upper bound on elements read per ProcessChunk call; for example, 450 ids take three calls
    /// reading 200, 200 and 50.
    /// </summary>
    private const int ChunkSize = 200;

    private readonly Action<string> _reply;
    private readonly string _docTitle;
    private readonly string _path;
    private readonly ExportSelection _selection;
    private readonly ParameterCatalog _catalog;
    private readonly List<CategoryExport> _categories = new();
    /// <summary>
    /// Holds only categories with at least one chosen parameter, so ProcessChunk skips elements of
    /// any other selected category.
    /// </summary>
    private readonly Dictionary<long, CategoryExport> _categoryById = new();
    /// <summary>
    /// Keyed by type id across all categories, so each type is read once; a type shared by two
    /// categories gets its row only in the category of the first element seen with it.
    /// </summary>
    private readonly Dictionary<long, TypeExportRow> _typeRows = new();
    /// <summary>
    /// Counts elements per type id even when the category exports no type parameters; these counts
    /// become InstanceCount after the last chunk.
    /// </summary>
    private readonly Dictionary<long, int> _typeCounts = new();
    /// <summary>
    /// Filled by CollectElementIds in the constructor; only the sum of its Count values is used,
    /// for the closing warning.
    /// </summary>
    private readonly List<NotExportedItem> _notExported = new();
    private readonly List<ElementId> _ids;
    /// <summary>
    /// Position in _ids of the next element to read; it carries over between ProcessChunk calls.
    /// </summary>
    private int _index;

    public ExportJob(UIApplication app, ExportSelection selection, string path,
        ParameterCatalog catalog, Action<string> reply)
    {
        _selection = selection;
        _path = path;
        _catalog = catalog;
        _reply = reply;

        // Throws when no document is open, so a job only exists for a document.
        UIDocument? uiDoc = app.ActiveUIDocument ?? throw new InvalidOperationException("当前没有打开的文档。");
        Document doc = uiDoc.Document;
        // Kept so each chunk can tell whether the active document has changed since the job
        // started.
        _docTitle = doc.Title ?? string.Empty;

        // 类别 + 参数定义
        foreach (long catId in selection.CategoryIds)
        {
            var export = new CategoryExport
            {
                CategoryId = catId,
                CategoryName = CategoryScanner.GetCategoryName(doc, catId, "类别 " + catId)
            };

            // Parameters are added only if the catalog recorded any for this category, and only
            // when the entry's SelectionKey is in that category's set, so a key chosen for another
            // category is skipped here.
            if (_catalog.ByCategory.TryGetValue(catId, out HashSet<string>? cat))
            {
                foreach (string key in selection.InstanceKeys)
                {
                    if (_catalog.TryGet(ParameterScope.Instance, key, out ParameterCatalogEntry? e) &&
                        cat.Contains(e.SelectionKey))
                        export.InstanceParameters.Add(_catalog.ToDefinition(e));
                }
                foreach (string key in selection.TypeKeys)
                {
                    if (_catalog.TryGet(ParameterScope.Type, key, out ParameterCatalogEntry? e) &&
                        cat.Contains(e.SelectionKey))
                        export.TypeParameters.Add(_catalog.ToDefinition(e));
                }
            }

            if (export.InstanceParameters.Count == 0 && export.TypeParameters.Count == 0)
                continue; // 该类别没有选中的参数——不应进入工作簿

            _categories.Add(export);
            _categoryById[catId] = export;
        }

        // Ids are collected for every selected category, including ones dropped above; those
        // elements are skipped in ProcessChunk because they are not in _categoryById.
        _ids = CategoryScanner.CollectElementIds(doc, selection.CategoryIds, _notExported);
        Diag.Write($"ExportJob 初始化：{_ids.Count} 个构件，{_categories.Count} 个类别，未导出 {_notExported.Count} 项");
    }

    public bool Completed { get; private set; }
    public bool CancelRequested { get; set; }

    public void ProcessChunk(UIApplication app)
    {
        if (Completed) return;

        if (CancelRequested)
        {
            Diag.Write("ExportJob 已取消");
            _reply(Messages.ExportCancelled());
            Completed = true;
            return;
        }

        UIDocument? uiDoc = app.ActiveUIDocument;
        // Compares titles case-insensitively; a missing or differently titled active document ends
        // the job with an error instead of reading the wrong model.
        if (uiDoc is null || !string.Equals(uiDoc.Document.Title, _docTitle, StringComparison.OrdinalIgnoreCase))
        {
            _reply(Messages.Error("export", "导出期间文档已关闭或切换，本次导出已取消。"));
            Completed = true;
            return;
        }

        Document doc = uiDoc.Document;
        int end = Math.Min(_index + ChunkSize, _ids.Count);

        while (_index < end)
        {
            Element? element = doc.GetElement(_ids[_index]);
            // Deleted elements, elements with no category and elements of unexported categories
            // still advance _index, so the job always reaches the end of _ids.
            if (element?.Category is not Category cat || !_categoryById.TryGetValue(cat.Id.Value, out CategoryExport? export))
            {
                _index++;
                continue;
            }

            var row = new ElementExportRow
            {
                UniqueId = element.UniqueId ?? string.Empty,
                ElementId = element.Id.Value,
                Name = SnapshotBuilder.ReadName(element)
            };

            foreach (ParameterDefinition def in export.InstanceParameters)
            {
                Parameter? p = ParameterSupport.Find(element, def.Key);
                // A missing parameter is written as an empty string, so every row has a value for
                // every definition key.
                row.Values[def.Key] = p is null ? string.Empty : ParameterSupport.ReadValue(doc, p, def.Kind);
            }

            ElementId typeId = element.GetTypeId();
            if (typeId != ElementId.InvalidElementId)
            {
                Element? type = doc.GetElement(typeId);
                if (type is not null)
                {
                    row.TypeUniqueId = type.UniqueId ?? string.Empty;
                    row.TypeName = SnapshotBuilder.ReadName(type);

                    // TryGetValue leaves count at 0 for an unseen type, so the first element of a
                    // type stores 1.
                    _typeCounts.TryGetValue(typeId.Value, out int count);
                    _typeCounts[typeId.Value] = count + 1;

                    // The type row is built only for the first element of the type, and only if
                    // this category exports type parameters.
                    if (export.TypeParameters.Count > 0 && !_typeRows.ContainsKey(typeId.Value))
                    {
                        var trow = new TypeExportRow
                        {
                            UniqueId = type.UniqueId ?? string.Empty,
                            TypeId = typeId.Value,
                            Name = SnapshotBuilder.ReadName(type)
                        };

                        foreach (ParameterDefinition def in export.TypeParameters)
                        {
                            Parameter? p = ParameterSupport.Find(type, def.Key);
                            trow.Values[def.Key] = p is null ? string.Empty : ParameterSupport.ReadValue(doc, p, def.Kind);
                        }

                        _typeRows[typeId.Value] = trow;
                        export.Types.Add(trow);
                    }
                }
            }

            export.Elements.Add(row);
            _index++;
        }

        _reply(Messages.JobProgress("export", _index, _ids.Count));

        // Checked again after progress is reported, so a request noticed now stops the job before
        // the final chunk goes on to write the workbook.
        if (CancelRequested)
        {
            Diag.Write("ExportJob 已取消");
            _reply(Messages.ExportCancelled());
            Completed = true;
            return;
        }

        // More ids remain; the next call carries on from _index.
        if (_index < _ids.Count)
            return;

        Diag.Write("ExportJob 读取完成，开始生成工作簿：" + _path);

        try
        {
            // 先把每类型的实例计数填进去
            foreach (CategoryExport cat in _categories)
            {
                // A type row whose id was never counted gets 0.
                foreach (TypeExportRow type in cat.Types)
                    type.InstanceCount = _typeCounts.TryGetValue(type.TypeId, out int c) ? c : 0;
            }

            // 清掉一行都没捞到的类别
            _categories.RemoveAll(c => c.Elements.Count == 0 && c.Types.Count == 0);

            // Every category was removed, which happens when no element matched any exported
            // category.
            if (_categories.Count == 0)
            {
                _reply(Messages.Error("export", "选中的类别/参数没有可导出的构件。"));
                Completed = true;
                return;
            }

            // ProjectInfoUniqueId recorded here is what PreviewJob compares against the current
            // model.
            var model = new ExportModel
            {
                Metadata = new WorkbookMetadata
                {
                    AppVersion = CoreInfo.Version,
                    RevitVersion = app.Application.VersionNumber,
                    ProjectInfoUniqueId = doc.ProjectInformation?.UniqueId ?? string.Empty,
                    DocumentPath = doc.PathName ?? string.Empty,
                    DocumentTitle = doc.Title ?? string.Empty,
                    ExportedAt = DateTime.Now,
                    ExportId = Guid.NewGuid().ToString("N")
                },
                Categories = _categories
            };

            var sw = System.Diagnostics.Stopwatch.StartNew();
            WorkbookWriter.Write(model, _path);
            sw.Stop();

            Diag.Write($"ExportJob 工作簿生成完成：{sw.Elapsed.TotalSeconds:F1}s，{_path}");

            var warnings = new List<string>();
            // The count is the sum of each item's Count, not the number of items.
            if (_notExported.Count > 0)
                warnings.Add($"有 {_notExported.Sum(n => n.Count)} 个构件/链接实例未导出，详见导入报告。");

            _reply(Messages.ExportDone(_path,
                _categories.Sum(c => c.Elements.Count),
                _categories.Sum(c => c.Types.Count),
                _categories.Count,
                warnings));

            Diag.Write("导出完成：" + _path + "，构件 " + _categories.Sum(c => c.Elements.Count) + "，类型 " + _categories.Sum(c => c.Types.Count));
        }
        catch (Exception ex)
        {
            Diag.WriteException("导出失败", ex);
            _reply(Messages.Error("export", "导出失败：" + ex.Message));
        }
        finally
        {
            // Runs after the empty-workbook return and after a write failure too, so no call ever
            // tries to write twice.
            Completed = true;
        }
    }
}
