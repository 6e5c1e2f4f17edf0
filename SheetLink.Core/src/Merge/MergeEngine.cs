/*
 * Builds the merge plan: one ParamPlan per imported row and parameter. With a baseline for the
 * row it compares three ways (baseline, Excel, model): an Excel change over an untouched model is
 * a default-selected write, a model that already holds the Excel value is unchanged, and a model
 * changed to something else is a conflict. Without one it compares Excel with the model, and a
 * difference is a write the user must tick. Changes that can't be written are skipped, and values
 * their kind can't take are invalid, each with its reason. Values compare by kind: numbers within
 * a small tolerance, yes/no normalized, text exactly.
 */
using System.Globalization;
using SheetLink.Core.Model;

namespace SheetLink.Core.Merge;

/// <summary>三方 / 两方合并：工作簿 × 模型快照 → 合并计划。</summary>
public static class MergeEngine
{
    public static MergePlan BuildPlan(ImportedWorkbook workbook, ModelSnapshot snapshot, bool hasBaseline)
    {
        var plan = new MergePlan();
        int notFound = 0;
        foreach (var sheet in workbook.Sheets)
        {
            bool isType = sheet.Scope == ParameterScope.Type;
            foreach (var row in sheet.Rows)
            {
                ObjectSnapshot? snap = isType
                    ? snapshot.Types.GetValueOrDefault(row.UniqueId)
                    : snapshot.Elements.GetValueOrDefault(row.UniqueId);
                if (snap is null) notFound++;
                bool threeWay = hasBaseline && !row.BaselineMissing;

                foreach (var definition in sheet.Parameters)
                {
                    var item = new ParamPlan
                    {
                        ChangeId = (isType ? "T:" : "I:") + row.UniqueId + "|" + definition.Key,
                        CategoryName = sheet.CategoryName,
                        ElementName = snap?.Name ?? row.Name,
                        UniqueId = row.UniqueId,
                        ElementId = snap switch { ElementSnapshot e => e.ElementId, TypeSnapshot t => t.TypeId, _ => row.ElementId },
                        IsType = isType,
                        ParameterName = definition.DisplayName,
                        ParameterKey = definition.Key,
                        Kind = definition.Kind,
                        BaselineValue = threeWay ? row.BaselineValues.GetValueOrDefault(definition.Key) ?? string.Empty : string.Empty,
                        ExcelValue = row.Values.GetValueOrDefault(definition.Key) ?? string.Empty,
                        CurrentValue = snap?.Values.GetValueOrDefault(definition.Key) ?? string.Empty,
                        AffectedInstances = (snap as TypeSnapshot)?.InstanceCount ?? 0
                    };
                    item.ProposedValue = ValueCodec.Normalize(item.Kind, item.ExcelValue);
                    Decide(item, definition, snap, threeWay);
                    plan.Plans.Add(item);
                }
            }
        }

        if (notFound > 0)
            plan.Warnings.Add($"有 {notFound} 行在模型中找不到对应的构件或类型，这些行不会写入。");
        return plan;
    }

    private static void Decide(ParamPlan item, ParameterDefinition definition, ObjectSnapshot? snap, bool threeWay)
    {
        // Unchanged in Excel, the model already holds the Excel value, or a blank cell for a
        // parameter the element lacks: nothing to write.
        bool modelHasParameter = snap is not null && !snap.MissingParameterKeys.Contains(definition.Key);
        if ((threeWay && Same(item.Kind, item.ExcelValue, item.BaselineValue))
            || (modelHasParameter && Same(item.Kind, item.ExcelValue, item.CurrentValue))
            || (snap is not null && !modelHasParameter && item.ExcelValue.Trim().Length == 0))
        {
            item.Decision = ChangeDecision.Unchanged;
            return;
        }

        string skip = snap is null ? (item.IsType ? "模型中找不到该类型" : "模型中找不到该构件")
            : !snap.IsWritable ? (snap.SkipReason.Length > 0 ? snap.SkipReason : "组内构件 v1 不支持")
            : !modelHasParameter ? "当前构件上找不到该参数"
            : snap.ReadOnlyParameterKeys.Contains(definition.Key) || !definition.Writable || item.Kind == ParameterKind.Unsupported ? "参数只读或不支持写入"
            : string.Empty;
        if (skip.Length > 0)
        {
            item.Decision = ChangeDecision.Skip;
            item.Reason = skip;
            return;
        }

        string invalid = Validate(item.Kind, item.ExcelValue);
        if (invalid.Length > 0)
        {
            item.Decision = ChangeDecision.Invalid;
            item.Reason = invalid;
            return;
        }

        if (!threeWay)
        {
            item.Decision = ChangeDecision.Write;
            item.Reason = "两方比较：Excel 与模型不同，请确认后勾选";
            return;
        }

        if (Same(item.Kind, item.CurrentValue, item.BaselineValue))
        {
            item.Decision = ChangeDecision.Write;
            item.DefaultSelected = true;
            return;
        }

        item.Decision = ChangeDecision.Conflict;
        item.Reason = $"导出后模型中的值也被修改了（基线 {Show(item.BaselineValue)}，当前 {Show(item.CurrentValue)}）";
    }

    /// <summary>Excel 值能否按其类型写入；可以时返回空串，否则返回原因。文本可以留空（清空）。</summary>
    private static string Validate(ParameterKind kind, string value)
    {
        switch (kind)
        {
            case ParameterKind.Integer:
                if (value.Trim().Length == 0) return "整数不能留空";
                return int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _) ? string.Empty : "不是有效整数：" + value;
            case ParameterKind.Number:
                if (value.Trim().Length == 0) return "数值不能留空";
                return ValueCodec.TryParseNumber(value, out _) ? string.Empty : "不是有效数值：" + value;
            case ParameterKind.YesNo:
                return ValueCodec.NormalizeYesNo(value).Length > 0 ? string.Empty : "是否值只能是 是 或 否";
            default:
                return string.Empty;
        }
    }

    /// <summary>按类型比较：数值在小误差内相等，是否值规范化后比较，其余逐字比较。</summary>
    private static bool Same(ParameterKind kind, string a, string b)
    {
        if (kind == ParameterKind.Number && ValueCodec.TryParseNumber(a, out double x) && ValueCodec.TryParseNumber(b, out double y))
            return Math.Abs(x - y) <= 1e-9 * Math.Max(1, Math.Max(Math.Abs(x), Math.Abs(y)));
        return string.Equals(ValueCodec.Normalize(kind, a), ValueCodec.Normalize(kind, b), StringComparison.Ordinal);
    }

    private static string Show(string value) => value.Length == 0 ? "（空）" : value;
}
