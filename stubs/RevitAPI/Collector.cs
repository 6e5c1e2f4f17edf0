/*
 * Stand-in for the Revit API (this is not Revit): FilteredElementCollector over the in-memory
 * Document. Filters are kept and applied when the collector is enumerated, in element id order.
 */
using System.Collections;

namespace Autodesk.Revit.DB;

public class FilteredElementCollector : IEnumerable<Element>
{
    private readonly Document _document;
    private readonly List<Func<Element, bool>> _filters = new();

    public FilteredElementCollector(Document document) => _document = document ?? throw new ArgumentNullException(nameof(document));

    public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);

    public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);

    public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);

    public IList<Element> ToElements() => this.ToList();

    public ICollection<ElementId> ToElementIds() => this.Select(e => e.Id).ToList();

    public IEnumerator<Element> GetEnumerator() => _document.Snapshot().Where(e => _filters.All(f => f(e))).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private FilteredElementCollector Where(Func<Element, bool> filter)
    {
        _filters.Add(filter);
        return this;
    }
}
