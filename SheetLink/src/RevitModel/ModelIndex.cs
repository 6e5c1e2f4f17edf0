/*
 * Builds a one-time lookup of a document's elements and element types by UniqueId, ignoring case,
 * plus a count of instances for each type id. The Find methods try that snapshot first and then
 * the live document, first by UniqueId and then by numeric id, so elements added after Build can
 * still be found.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace SheetLink.RevitModel;

internal sealed class ModelIndex
{
    private readonly Dictionary<string, Element> _elements = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Element> _types = new(System.StringComparer.OrdinalIgnoreCase);
    public Dictionary<long, int> InstancesPerType { get; } = new();

    public static ModelIndex Build(Document doc)
    {
        var index = new ModelIndex();
        foreach (var element in new FilteredElementCollector(doc).WhereElementIsNotElementType())
        {
            try
            {
                var uid = element.UniqueId ?? string.Empty;
                if (uid.Length > 0) index._elements[uid] = element;

                // A missing or invalid type id ends up as a value that is not above zero, and it
                // is not counted.
                long typeId = element.GetTypeId()?.Value ?? -1;
                if (typeId > 0)
                {
                    index.InstancesPerType.TryGetValue(typeId, out var c);
                    index.InstancesPerType[typeId] = c + 1;
                }
            }
            catch { }
        }
        // Types go into their own dictionary, which only FindType reads.
        foreach (var element in new FilteredElementCollector(doc).WhereElementIsElementType())
        {
            try
            {
                var uid = element.UniqueId ?? string.Empty;
                if (uid.Length > 0) index._types[uid] = element;
            }
            catch { }
        }
        return index;
    }

    public Element? FindElement(Document doc, string uniqueId, long elementId)
    {
        if (_elements.TryGetValue(uniqueId, out var found)) return found;
        try
        {
            var byUid = doc.GetElement(uniqueId);
            if (byUid != null && string.Equals(byUid.UniqueId, uniqueId, System.StringComparison.OrdinalIgnoreCase))
            {
                return byUid;
            }
        }
        catch { }
        try
        {
            // The numeric id is accepted only when the element it resolves to carries the expected
            // UniqueId, so a number that now belongs to a different element gives null.
            var byId = doc.GetElement(new ElementId(elementId));
            return byId != null && string.Equals(byId.UniqueId, uniqueId, System.StringComparison.OrdinalIgnoreCase)
                ? byId
                : null;
        }
        catch { return null; }
    }

    public Element? FindType(Document doc, string uniqueId, long typeId)
    {
        if (_types.TryGetValue(uniqueId, out var found)) return found;
        try
        {
            var byUid = doc.GetElement(uniqueId);
            // Uses the same lookup order as FindElement, but rejects anything that is not an
            // ElementType.
            if (byUid is ElementType && string.Equals(byUid.UniqueId, uniqueId, System.StringComparison.OrdinalIgnoreCase))
            {
                return byUid;
            }
        }
        catch { }
        try
        {
            var byId = doc.GetElement(new ElementId(typeId));
            return byId is ElementType && string.Equals(byId.UniqueId, uniqueId, System.StringComparison.OrdinalIgnoreCase)
                ? byId
                : null;
        }
        catch { return null; }
    }

    public int GetInstanceCount(long typeId)
    {
        // Unknown type ids, and types with no counted instances, give zero.
        return InstancesPerType.TryGetValue(typeId, out var c) ? c : 0;
    }
}
