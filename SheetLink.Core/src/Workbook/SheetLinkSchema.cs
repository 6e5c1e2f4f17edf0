/*
 * Naming and header rules of the SheetLink workbook: legal, unique sheet names, unique column
 * headers that carry the unit, and the header info string from which the reader rebuilds each
 * column's ParameterDefinition.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SheetLink.Core.Model;

namespace SheetLink.Core.Workbook;

/// <summary>工作簿的命名与列头规则。</summary>
public static class SheetLinkSchema
{
    private const int MaxSheetName = 31;

    private static readonly JsonSerializerOptions InfoOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>合法且不重复的工作表名（最多 31 个字符，不含 : \ / ? * [ ]），并加入 used。</summary>
    public static string SafeSheetName(string name, HashSet<string> used)
    {
        var chars = (name ?? string.Empty).Select(c => ":\\/?*[]".Contains(c) ? '_' : c).ToArray();
        var baseName = new string(chars).Trim().Trim('\'');
        if (baseName.Length == 0) baseName = "Sheet";
        return MakeUnique(baseName, used, MaxSheetName);
    }

    /// <summary>列头：显示名加括号单位，在 used 中不重复，并加入 used。</summary>
    public static string UniqueHeader(ParameterDefinition parameter, HashSet<string> used)
    {
        var name = parameter.DisplayName.Length > 0 ? parameter.DisplayName : parameter.Key;
        var header = parameter.UnitLabel.Length > 0 ? name + "（" + parameter.UnitLabel + "）" : name;
        return MakeUnique(header, used, int.MaxValue);
    }

    /// <summary>读取时重建该列 ParameterDefinition 所需的全部信息。</summary>
    public static string SerializeHeaderInfo(ParameterDefinition parameter)
        => JsonSerializer.Serialize(parameter, InfoOptions);

    /// <summary>由 SerializeHeaderInfo 的结果重建参数定义；无法解析时抛出 JsonException。</summary>
    public static ParameterDefinition ParseHeaderInfo(string info)
        => JsonSerializer.Deserialize<ParameterDefinition>(info, InfoOptions) ?? throw new JsonException("空的列信息");

    private static string MakeUnique(string name, HashSet<string> used, int maxLength)
    {
        var candidate = Cut(name, maxLength);
        for (int n = 2; used.Contains(candidate); n++)
        {
            var suffix = "_" + n;
            candidate = Cut(name, maxLength - suffix.Length) + suffix;
        }

        used.Add(candidate);
        return candidate;
    }

    private static string Cut(string text, int maxLength) => text.Length > maxLength ? text[..maxLength] : text;
}
