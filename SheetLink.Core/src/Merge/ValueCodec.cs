/*
 * Turns parameter values into the one normalized text form that the workbook's baseline, the
 * imported cells and the model snapshot share: integers and numbers in invariant culture (numbers
 * with at most twelve decimals and no trailing zeros, as the number cells are formatted), and
 * yes/no as 是 or 否.
 */
using System.Globalization;
using SheetLink.Core.Model;

namespace SheetLink.Core.Merge;

/// <summary>参数值与规范化文本之间的换算。</summary>
public static class ValueCodec
{
    public static string FormatInteger(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>最多 12 位小数，去掉末尾的 0；-0 写作 0。</summary>
    public static string FormatNumber(double value)
    {
        var text = value.ToString("0.############", CultureInfo.InvariantCulture);
        return text == "-0" ? "0" : text;
    }

    /// <summary>去掉首尾空白后按不变区域解析有限数值。</summary>
    public static bool TryParseNumber(string? text, out double value)
    {
        return double.TryParse((text ?? string.Empty).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            && double.IsFinite(value);
    }

    /// <summary>把常见的是/否写法规范为「是」或「否」；认不出时返回空串。</summary>
    public static string NormalizeYesNo(string? text)
    {
        switch ((text ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "是":
            case "yes":
            case "y":
            case "true":
            case "1":
                return "是";
            case "否":
            case "no":
            case "n":
            case "false":
            case "0":
                return "否";
            default:
                return string.Empty;
        }
    }

    /// <summary>按类型规范化；无法规范化时原样返回。</summary>
    public static string Normalize(ParameterKind kind, string value)
    {
        switch (kind)
        {
            case ParameterKind.Integer:
                return long.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long l) ? FormatInteger(l) : value;
            case ParameterKind.Number:
                return TryParseNumber(value, out double d) ? FormatNumber(d) : value;
            case ParameterKind.YesNo:
                string yn = NormalizeYesNo(value);
                return yn.Length > 0 ? yn : value;
            default:
                return value;
        }
    }
}
