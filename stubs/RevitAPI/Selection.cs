/*
 * Stand-in for the Revit API (this is not Revit): the selection of a UIDocument, kept as a list of
 * element ids that exist in its document.
 */
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection;

public class Selection
{
    private readonly Document _document;
    private List<ElementId> _ids = new();

    public Selection(Document document) => _document = document;

    /// <summary>替换当前选择；文档里没有的 id 会被忽略。</summary>
    public void SetElementIds(ICollection<ElementId> elementIds)
        => _ids = elementIds.Where(id => _document.GetElement(id) is not null).Distinct().ToList();

    public ICollection<ElementId> GetElementIds() => _ids.ToList();
}
