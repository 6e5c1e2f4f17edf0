/*
 * Builds a catalog of the parameters found on scanned elements and their types. ScanElement reads
 * an element's own parameters as instance scope and its type's parameters as type scope, and
 * passes each described parameter to ParameterCatalog.Add. Add keeps one entry per scope-prefixed
 * key and records which keys occur in each category.
 */
using Autodesk.Revit.DB;
using SheetLink.Core.Model;
using System.Collections.Generic;

namespace SheetLink.RevitModel;

internal sealed class CategoryInfo
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Count { get; set; }
}

internal sealed class ParameterCatalogEntry
{
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public ParameterScope Scope { get; set; }
    public ParameterKind Kind { get; set; }
    public string UnitLabel { get; set; } = string.Empty;
    public bool Writable { get; set; }
    public int ElementCount { get; set; }
    /// <summary>
    /// Adds a scope prefix to the key, "T:" for type and "I:" otherwise, so the same key at both
    /// scopes gives two entries. For example, key abc yields I:abc and T:abc.
    /// </summary>
    public string SelectionKey => (Scope == ParameterScope.Type ? "T:" : "I:") + Key;
}

internal sealed class ParameterCatalog
{
    public List<ParameterCatalogEntry> Entries { get; } = new();
    public Dictionary<long, HashSet<string>> ByCategory { get; } = new();
    private readonly Dictionary<string, ParameterCatalogEntry> _index = new(System.StringComparer.OrdinalIgnoreCase);

    public void Add(long categoryId, ParameterDefinition definition)
    {
        if (definition.Key.Length == 0) return;
        var selectionKey = (definition.Scope == ParameterScope.Type ? "T:" : "I:") + definition.Key;
        // The first definition seen for a key fixes its name, kind, unit and writability; later
        // definitions only add to the count.
        if (!_index.TryGetValue(selectionKey, out var entry))
        {
            entry = new ParameterCatalogEntry
            {
                Key = definition.Key,
                Name = definition.DisplayName,
                Scope = definition.Scope,
                Kind = definition.Kind,
                UnitLabel = definition.UnitLabel,
                Writable = definition.Writable
            };
            _index[selectionKey] = entry;
            Entries.Add(entry);
        }
        // Counts every Add call, so a type parameter is counted once for each scanned instance of
        // that type, not once per type.
        entry.ElementCount++;

        // Records the selection key under the category whether or not the entry is new.
        if (!ByCategory.TryGetValue(categoryId, out var set))
        {
            set = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            ByCategory[categoryId] = set;
        }
        set.Add(selectionKey);
    }

    public bool TryGet(ParameterScope scope, string key, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ParameterCatalogEntry? entry)
        => _index.TryGetValue((scope == ParameterScope.Type ? "T:" : "I:") + key, out entry);

    public ParameterDefinition ToDefinition(ParameterCatalogEntry entry) => new()
    {
        Key = entry.Key,
        DisplayName = entry.Name,
        Scope = entry.Scope,
        Kind = entry.Kind,
        UnitLabel = entry.UnitLabel,
        Writable = entry.Writable
    };
}

internal static class ParameterScanner
{
    public static void ScanElement(Document doc, Element element, long categoryId, ParameterCatalog catalog)
    {
        try
        {
            foreach (Parameter p in element.Parameters)
            {
                Add(doc, p, ParameterScope.Instance, categoryId, catalog);
            }
            var typeId = element.GetTypeId();
            // Elements without a type contribute instance parameters only.
            if (typeId == ElementId.InvalidElementId) return;
            var type = doc.GetElement(typeId);
            if (type == null) return;
            foreach (Parameter p in type.Parameters)
            {
                Add(doc, p, ParameterScope.Type, categoryId, catalog);
            }
        }
        catch { }
    }

    private static void Add(Document doc, Parameter parameter, ParameterScope scope, long categoryId, ParameterCatalog catalog)
    {
        try
        {
            var name = parameter.Definition?.Name;
            // Skips parameters that have no definition name, as well as those that Describe
            // returns with an empty key.
            if (string.IsNullOrWhiteSpace(name)) return;
            var definition = ParameterSupport.Describe(doc, parameter, scope);
            if (definition.Key.Length == 0) return;
            catalog.Add(categoryId, definition);
        }
        catch { }
    }
}
