/*
 * Builds per-element and per-type snapshots of the sheet's parameter values, keyed the same way as
 * ParameterSupport.GetKey, together with whether the item may be written. Every sheet parameter
 * key ends up in Values, holding an empty string when the item lacks that parameter. Missing and
 * read-only keys are also listed separately. Writability combines the worksharing skip reason with
 * group membership for instances.
 */
using System;
using Autodesk.Revit.DB;
using SheetLink.Core.Model;

namespace SheetLink.RevitModel;

/// <summary>「构件读取」：Document 级，从文档读 ElementSnapshot / TypeSnapshot。
/// 只管行集与 IsWritable，不比较差异、不生成计划。</summary>
internal static class SnapshotBuilder
{
    /// <summary>由实例构建 ElementSnapshot，Values 按 definition.Key 存储。</summary>
    public static ElementSnapshot BuildElementSnapshot(Document doc, Element element, ImportedSheet sheet)
    {
        var snapshot = new ElementSnapshot
        {
            UniqueId = element.UniqueId ?? string.Empty,
            ElementId = element.Id.Value, // 2026：Int64
            Name = ReadName(element),
            CategoryName = element.Category?.Name ?? sheet.CategoryName,
            IsInGroup = element.GroupId != ElementId.InvalidElementId,
            SkipReason = WorksharingSupport.GetSkipReason(doc, element.Id),
        };

        // A missing category overrides any worksharing reason, so such elements are never
        // writable.
        if (element.Category == null) snapshot.SkipReason = "没有类别";
        // A group member stays unwritable even with an empty skip reason; IsInGroup is what
        // records that case.
        snapshot.IsWritable = snapshot.SkipReason.Length == 0 && !snapshot.IsInGroup;

        foreach (var definition in sheet.Parameters)
        {
            var parameter = ParameterSupport.Find(element, definition.Key);
            if (parameter == null)
            {
                snapshot.MissingParameterKeys.Add(definition.Key);
                // An empty string is stored so every sheet key has an entry even when the
                // parameter is absent.
                snapshot.Values[definition.Key] = string.Empty;
                continue;
            }
            snapshot.Values[definition.Key] = ParameterSupport.ReadValue(doc, parameter, definition.Kind);
            // A read-only parameter is only listed here; it does not make the whole snapshot
            // unwritable.
            if (parameter.IsReadOnly) snapshot.ReadOnlyParameterKeys.Add(definition.Key);
        }
        return snapshot;
    }

    /// <summary>由类型构建 TypeSnapshot；instanceCount 是同类型实例数。</summary>
    public static TypeSnapshot BuildTypeSnapshot(Document doc, ElementType type, ImportedSheet sheet, int instanceCount)
    {
        var snapshot = new TypeSnapshot
        {
            UniqueId = type.UniqueId ?? string.Empty,
            TypeId = type.Id.Value, // 2026：Int64
            Name = ReadName(type),
            CategoryName = type.Category?.Name ?? sheet.CategoryName,
            InstanceCount = instanceCount,
            SkipReason = WorksharingSupport.GetSkipReason(doc, type.Id),
        };
        // Types are judged on the worksharing reason alone.
        snapshot.IsWritable = snapshot.SkipReason.Length == 0; // 类型的组内不适用

        foreach (var definition in sheet.Parameters)
        {
            var parameter = ParameterSupport.Find(type, definition.Key);
            if (parameter == null)
            {
                snapshot.MissingParameterKeys.Add(definition.Key);
                snapshot.Values[definition.Key] = string.Empty;
                continue;
            }
            snapshot.Values[definition.Key] = ParameterSupport.ReadValue(doc, parameter, definition.Kind);
            if (parameter.IsReadOnly) snapshot.ReadOnlyParameterKeys.Add(definition.Key);
        }
        return snapshot;
    }

    /// <summary>取元素的「名称」（Element.Name），取不到返回空串。</summary>
    public static string ReadName(Element element)
    {
        // Reading Name can throw on some elements, so an empty string is returned instead.
        try { return element.Name ?? string.Empty; } catch { return string.Empty; }
    }
}
