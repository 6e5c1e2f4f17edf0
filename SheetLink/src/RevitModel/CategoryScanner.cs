/*
 * Reads model-category elements from a Revit document to build the category list and to select
 * elements for export. Scan counts the non-type elements in each model category, and
 * CollectElementIds returns the ids for the chosen categories. CollectElementIds and
 * CollectNotExportedByNames both report elements that cannot be exported: each group member as its
 * own item, and linked models as a single item that carries the link instance count. An exception
 * on one element skips only that element and does not end the scan.
 */
using Autodesk.Revit.DB;
using SheetLink.Core;
using SheetLink.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SheetLink.RevitModel;

internal static class CategoryScanner
{
    public static List<CategoryInfo> Scan(Document doc)
    {
        var dict = new Dictionary<long, CategoryInfo>();
        foreach (var element in new FilteredElementCollector(doc).WhereElementIsNotElementType())
        {
            try
            {
                if (element is ElementType) continue;
                var category = element.Category;
                if (category == null || category.CategoryType != CategoryType.Model) continue;
                // Group members are left out of the count, so each category's number matches the
                // elements that CollectElementIds will return for it.
                if (element.GroupId != ElementId.InvalidElementId) continue;

                long id = category.Id.Value;
                if (!dict.TryGetValue(id, out var info))
                {
                    info = new CategoryInfo { Id = id, Name = category.Name ?? string.Empty };
                    dict[id] = info;
                }
                info.Count++;
            }
            catch { }
        }
        // Largest categories come first, with ties ordered by name ignoring case. For example,
        // Walls 120, Windows 40 and Doors 40 come out as Walls, Doors, Windows.
        return dict.Values
            .OrderByDescending(c => c.Count)
            .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static List<ElementId> CollectElementIds(
        Document doc,
        HashSet<long> categoryIds,
        List<NotExportedItem>? notExported = null)
    {
        var ids = new List<ElementId>();

        foreach (var element in new FilteredElementCollector(doc).WhereElementIsNotElementType())
        {
            try
            {
                if (element is ElementType) continue;
                var category = element.Category;
                if (category == null || category.CategoryType != CategoryType.Model) continue;
                if (!categoryIds.Contains(category.Id.Value)) continue;

                // Elements inside a group are never returned; they are reported only when the
                // caller passed a notExported list.
                if (element.GroupId != ElementId.InvalidElementId)
                {
                    notExported?.Add(new NotExportedItem
                    {
                        CategoryName = category.Name ?? string.Empty,
                        Name = SnapshotBuilder.ReadName(element),
                        UniqueId = element.UniqueId ?? string.Empty,
                        Reason = "组内构件 v1 不支持",
                        Count = 1
                    });
                    continue;
                }

                ids.Add(element.Id);
            }
            catch { }
        }

        // 链接模型跳过
        if (notExported != null)
        {
            try
            {
                // Links are counted, not expanded: one summary item holds the total and is added
                // only when at least one link instance exists.
                int linkCount = new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkInstance))
                    .ToElements().Count;
                if (linkCount > 0)
                {
                    notExported.Add(new NotExportedItem
                    {
                        CategoryName = "链接模型",
                        Name = "链接实例",
                        Reason = "链接模型不参与 v1",
                        Count = linkCount
                    });
                }
            }
            catch { }
        }

        // Sorting by id value makes the result order independent of the order in which the
        // collector returns elements.
        return ids.OrderBy(id => id.Value).ToList();
    }

    public static List<NotExportedItem> CollectNotExportedByNames(Document doc, HashSet<string> categoryNames)
    {
        var result = new List<NotExportedItem>();
        foreach (var element in new FilteredElementCollector(doc).WhereElementIsNotElementType())
        {
            try
            {
                var category = element.Category;
                if (category == null || category.CategoryType != CategoryType.Model) continue;
                // Categories are matched by display name using the comparer of the set the caller
                // passed. Only group members are reported here, and the link summary below is
                // added whether or not any names matched.
                if (!categoryNames.Contains(category.Name ?? string.Empty)) continue;
                if (element.GroupId == ElementId.InvalidElementId) continue;
                result.Add(new NotExportedItem
                {
                    CategoryName = category.Name ?? string.Empty,
                    Name = SnapshotBuilder.ReadName(element),
                    UniqueId = element.UniqueId ?? string.Empty,
                    Reason = "组内构件 v1 不支持",
                    Count = 1
                });
            }
            catch { }
        }
        try
        {
            int linkCount = new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance))
                .ToElements().Count;
            if (linkCount > 0)
            {
                result.Add(new NotExportedItem
                {
                    CategoryName = "链接模型",
                    Name = "链接实例",
                    Reason = "链接模型不参与 v1",
                    Count = linkCount
                });
            }
        }
        catch { }
        return result;
    }

    public static string GetCategoryName(Document doc, long categoryId, string fallback)
    {
        try
        {
            // Returns the fallback when the id names no category in this document or when the
            // lookup throws.
            var category = Category.GetCategory(doc, new ElementId(categoryId));
            return category?.Name ?? fallback;
        }
        catch { return fallback; }
    }
}
