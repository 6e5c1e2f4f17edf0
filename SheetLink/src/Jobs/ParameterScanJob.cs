/*
 * Builds a ParameterCatalog by visiting elements of the given categories, up to ChunkSize per
 * ProcessChunk call, with _index carried between calls. Cancellation or a change of active
 * document ends the job with an error reply. After the last element, the catalog is stored in
 * PanelSession and sent back in a reply.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SheetLink.Interop;
using SheetLink.RevitModel;

namespace SheetLink.Jobs;

/// <summary>参数扫描作业：增量遍历元素，建参数目录。</summary>
internal sealed class ParameterScanJob : IJob
{
    private const int ChunkSize = 200;

    private readonly Action<string> _reply;
    private readonly string _docTitle;
    private readonly ParameterCatalog _catalog = new();
    private readonly List<ElementId> _ids;
    private int _index;

    public ParameterScanJob(UIApplication app, IReadOnlyCollection<long> categoryIds, Action<string> reply)
    {
        _reply = reply;

        UIDocument? uiDoc = app.ActiveUIDocument ?? throw new InvalidOperationException("当前没有打开的文档。");
        _docTitle = uiDoc.Document.Title ?? string.Empty;
        // Null is passed where ExportJob passes a list, so no not-exported items are gathered
        // here.
        _ids = CategoryScanner.CollectElementIds(uiDoc.Document, new HashSet<long>(categoryIds), null);
    }

    public bool Completed { get; private set; }
    public bool CancelRequested { get; set; }

    /// <summary>
    /// Returns the same instance that is filled chunk by chunk, so before Completed it may be
    /// partial.
    /// </summary>
    public ParameterCatalog Catalog => _catalog;

    public void ProcessChunk(UIApplication app)
    {
        if (Completed) return;

        if (CancelRequested)
        {
            _reply(Messages.Error("scanParameters", "参数扫描已取消。"));
            Completed = true;
            return;
        }

        UIDocument? uiDoc = app.ActiveUIDocument;
        if (uiDoc is null || !string.Equals(uiDoc.Document.Title, _docTitle, StringComparison.OrdinalIgnoreCase))
        {
            _reply(Messages.Error("scanParameters", "扫描期间文档已关闭或切换，本次扫描已取消。"));
            Completed = true;
            return;
        }

        Document doc = uiDoc.Document;
        int end = Math.Min(_index + ChunkSize, _ids.Count);

        while (_index < end)
        {
            Element? element = doc.GetElement(_ids[_index]);
            // 0 stands for no category; such elements and deleted ones are skipped but still
            // counted as processed.
            long categoryId = element?.Category?.Id.Value ?? 0L;
            if (element is not null && categoryId != 0L)
                ParameterScanner.ScanElement(doc, element, categoryId, _catalog);

            _index++;
        }

        _reply(Messages.JobProgress("parameters", _index, _ids.Count));

        if (CancelRequested)
        {
            _reply(Messages.Error("scanParameters", "参数扫描已取消。"));
            Completed = true;
            return;
        }

        // Reached only when no cancellation was seen, so a cancelled scan never stores a partial
        // catalog in PanelSession.
        if (_index >= _ids.Count)
        {
            PanelSession.SetCatalog(_catalog);
            _reply(Messages.Parameters(_catalog));
            Completed = true;
        }
    }
}
