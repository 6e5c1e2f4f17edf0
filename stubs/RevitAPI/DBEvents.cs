/*
 * Stand-in for the Revit API (this is not Revit): the arguments of the DocumentChanged event, as
 * raised by Transaction.Commit or built by a test.
 */
namespace Autodesk.Revit.DB.Events;

public class DocumentChangedEventArgs : EventArgs
{
    private readonly Document _document;
    private readonly List<ElementId> _added, _modified, _deleted;

    public DocumentChangedEventArgs(Document document, IEnumerable<ElementId>? added = null,
        IEnumerable<ElementId>? modified = null, IEnumerable<ElementId>? deleted = null)
    {
        _document = document;
        _added = added?.ToList() ?? new();
        _modified = modified?.ToList() ?? new();
        _deleted = deleted?.ToList() ?? new();
    }

    public Document GetDocument() => _document;
    public ICollection<ElementId> GetAddedElementIds() => _added.ToList();
    public ICollection<ElementId> GetModifiedElementIds() => _modified.ToList();
    public ICollection<ElementId> GetDeletedElementIds() => _deleted.ToList();
}
