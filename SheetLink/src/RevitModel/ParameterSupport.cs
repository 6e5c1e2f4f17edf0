/*
 * Maps Revit parameters to the add-in's four value kinds (text, integer, number, yes/no) and moves
 * their values between the model and strings. GetKey gives each parameter a text key, and Find
 * later matches that key, so a key recorded while describing or snapshotting finds the same
 * parameter at write time. GetKind and GetUnitLabel feed Describe. ReadValue and TryWrite mirror
 * each other, and both go through the document's display units for numbers, so a value read out
 * can be written back as the same string. Every method catches Revit exceptions and returns a
 * neutral value or an error text instead of throwing.
 */
using System;
using System.Globalization;
using Autodesk.Revit.DB;
using SheetLink.Core.Merge;
using SheetLink.Core.Model;

namespace SheetLink.RevitModel;

/// <summary>「参数」辅助：Document 级静态方法。
/// 支持的参数类型：文字 / 整数 / 数值 / 是否；其余视为不支持。
/// - 数值：读出时换算到文档显示单位；写入先试 SetValueString，失败再按显示单位换算为内部单位；
/// - 是否：读出为「是」「否」，写入时「是」写 1，其余写 0。</summary>
internal static class ParameterSupport
{
    /// <summary>由 Revit 参数生成参数定义（Key + 显示名 + 类型 + 单位 + 范围）。</summary>
    public static ParameterDefinition Describe(Document doc, Parameter parameter, ParameterScope scope)
    {
        // Kind is computed once because it decides both the Kind field and writability: a
        // read-only parameter or an unsupported kind gives Writable false.
        var kind = GetKind(parameter);
        return new ParameterDefinition
        {
            Key = GetKey(parameter),
            DisplayName = parameter.Definition?.Name ?? GetKey(parameter),
            Scope = scope,
            Kind = kind,
            UnitLabel = GetUnitLabel(doc, parameter),
            Writable = !parameter.IsReadOnly && kind != ParameterKind.Unsupported,
            IsMeta = false,
        };
    }

    /// <summary>参数键：BuiltInParameter > 共享参数 GUID > 「参数名」。</summary>
    public static string GetKey(Parameter parameter)
    {
        // The checks run in priority order: a built-in parameter gives "BIP:" plus its enum name,
        // and a shared one gives "SP:" plus its GUID in hyphenated D form. Anything else,
        // including any exception thrown while probing, falls back to "PARAM:" plus the definition
        // name.
        try
        {
            if (parameter.Definition is InternalDefinition internalDef &&
                internalDef.BuiltInParameter != BuiltInParameter.INVALID)
                return "BIP:" + internalDef.BuiltInParameter.ToString();

            if (parameter.IsShared)
                return "SP:" + parameter.GUID.ToString("D");
        }
        catch { }
        return "PARAM:" + (parameter.Definition?.Name ?? string.Empty);
    }

    /// <summary>参数对应的数据类型（yes/no 走数据类型判断，其余按 StorageType）。</summary>
    public static ParameterKind GetKind(Parameter parameter)
    {
        try
        {
            // ElementId storage and any other storage type map to Unsupported, so Describe marks
            // such parameters unwritable and TryWrite refuses them.
            switch (parameter.StorageType)
            {
                case StorageType.String:
                    return ParameterKind.Text;
                case StorageType.Integer:
                    // Yes/no parameters are stored as integers, so only the definition's data type
                    // tells them apart from plain integers.
                    return IsYesNo(parameter) ? ParameterKind.YesNo : ParameterKind.Integer;
                case StorageType.Double:
                    return ParameterKind.Number;
                default:
                    return ParameterKind.Unsupported;
            }
        }
        catch
        {
            return ParameterKind.Unsupported;
        }
    }

    /// <summary>展示单位（如「°」「mm」）；无单位参数返回空串。</summary>
    public static string GetUnitLabel(Document doc, Parameter parameter)
    {
        if (parameter.StorageType != StorageType.Double) return string.Empty;
        try
        {
            // The label comes from the project's format options for this spec, not from the
            // parameter's internal unit, so it matches the unit ReadValue converts to.
            var spec = parameter.Definition.GetDataType();
            var format = doc.GetUnits().GetFormatOptions(spec);
            var unit = format.GetUnitTypeId();
            return LabelUtils.GetLabelForUnit(unit) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>读取参数值（统一字符串）。数值读出从内部单位换算到文档显示单位后格式化。</summary>
    public static string ReadValue(Document doc, Parameter parameter, ParameterKind kind)
    {
        try
        {
            switch (kind)
            {
                case ParameterKind.Text:
                    return parameter.AsString() ?? string.Empty;
                case ParameterKind.Integer:
                    return parameter.AsInteger().ToString(CultureInfo.InvariantCulture);
                case ParameterKind.YesNo:
                    // Any integer other than 1 reads as 否, so the output is always one of the two
                    // strings.
                    return parameter.AsInteger() == 1 ? "是" : "否";
                case ParameterKind.Number:
                {
                    var internalValue = parameter.AsDouble();
                    try
                    {
                        var spec = parameter.Definition.GetDataType();
                        var format = doc.GetUnits().GetFormatOptions(spec);
                        var unit = format.GetUnitTypeId();
                        // Example: a length stored internally in feet, in a project formatted in
                        // millimetres, is converted to millimetres before formatting, matching the
                        // label GetUnitLabel reports.
                        var displayed = UnitUtils.ConvertFromInternalUnits(internalValue, unit);
                        return ValueCodec.FormatNumber(displayed);
                    }
                    catch
                    {
                        // If the unit lookup throws, the raw internal value is formatted, so the
                        // string is then in internal units.
                        return ValueCodec.FormatNumber(internalValue);
                    }
                }
                default:
                    return string.Empty;
            }
        }
        catch
        {
            // Any failure yields an empty string, which looks the same as an empty text value.
            return string.Empty;
        }
    }

    /// <summary>在元素上按键找参数（键与 GetKey 同规则）。</summary>
    public static Parameter? Find(Element element, string key)
    {
        try
        {
            // Scans the parameters in order and returns the first whose key matches
            // case-insensitively. It returns null when nothing matches or when enumeration throws.
            foreach (Parameter parameter in element.Parameters)
            {
                if (string.Equals(GetKey(parameter), key, StringComparison.OrdinalIgnoreCase))
                    return parameter;
            }
        }
        catch { }
        return null;
    }

    /// <summary>把字符串写进参数；数值按文档显示单位换算回内部单位。
    /// 失败返回原因，不抛。</summary>
    public static bool TryWrite(Document doc, Parameter parameter, ParameterKind kind, string? value, out string error)
    {
        error = string.Empty;
        try
        {
            // This check comes first, so a read-only parameter gets the same clear reason whatever
            // its kind.
            if (parameter.IsReadOnly)
            {
                error = "参数只读";
                return false;
            }

            switch (kind)
            {
                case ParameterKind.Text:
                    // A null value is written as an empty string, which clears the text.
                    if (!parameter.Set(value ?? string.Empty))
                    {
                        error = "Revit 拒绝写入该文本值";
                        return false;
                    }
                    return true;

                case ParameterKind.Integer:
                    // Parsing uses the invariant culture with NumberStyles.Integer, so "-5"
                    // parses, while "1,000" or "1.5" fail with a reason.
                    if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var intValue))
                    {
                        error = "不是有效整数";
                        return false;
                    }
                    if (!parameter.Set(intValue))
                    {
                        error = "Revit 拒绝写入该整数值";
                        return false;
                    }
                    return true;

                case ParameterKind.YesNo:
                    // 「是」写 1，其余写 0
                    if (!parameter.Set(value == "是" ? 1 : 0))
                    {
                        error = "Revit 拒绝写入该是否值";
                        return false;
                    }
                    return true;

                // SetValueString lets Revit parse the text with the parameter's own formatting.
                // Only when it returns false is the text parsed as a bare number and converted
                // from display units.
                case ParameterKind.Number:
                {
                    // 首选：按参数自己的显示单位文本
                    if (parameter.SetValueString(value))
                        return true;

                    // 兜底：按数值 × 文档显示单位 → 内部单位
                    if (!ValueCodec.TryParseNumber(value, out var number))
                    {
                        error = "不是有效数值";
                        return false;
                    }
                    try
                    {
                        var spec = parameter.Definition.GetDataType();
                        var format = doc.GetUnits().GetFormatOptions(spec);
                        var unit = format.GetUnitTypeId();
                        // Example: in a millimetre project, 1200 is converted to internal units
                        // before Set, so the model stores the length that ReadValue would show
                        // again as 1200.
                        var internalValue = UnitUtils.ConvertToInternalUnits(number, unit);
                        if (!parameter.Set(internalValue))
                        {
                            error = "Revit 拒绝写入该数值";
                            return false;
                        }
                        return true;
                    }
                    catch
                    {
                        // If the unit lookup throws, the parsed number is written as though it
                        // were already in internal units.
                        if (!parameter.Set(number))
                        {
                            error = "Revit 拒绝写入该数值";
                            return false;
                        }
                        return true;
                    }
                }

                default:
                    error = "不支持的参数类型";
                    return false;
            }
        }
        catch (Exception ex)
        {
            // Revit exceptions become the error text, which keeps the no-throw contract that
            // CommitJob.WriteOne relies on.
            error = ex.Message;
            return false;
        }
    }

    /// <summary>判断整数参数是否为 YesNo（数据类型为 Boolean.YesNo）。</summary>
    private static bool IsYesNo(Parameter parameter)
    {
        try
        {
            // A null definition gives false, so the parameter is then classed as a plain Integer.
            var dataType = parameter.Definition?.GetDataType();
            return dataType != null && dataType.Equals(SpecTypeId.Boolean.YesNo);
        }
        catch
        {
            return false;
        }
    }
}
