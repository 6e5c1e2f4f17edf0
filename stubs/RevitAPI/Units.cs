/*
 * Stand-in for the Revit API (this is not Revit): type ids for specs and units, a document's
 * display units, unit conversion and unit labels. Lengths are stored in feet inside the document
 * and shown in millimetres unless the document's Units say otherwise.
 */
namespace Autodesk.Revit.DB;

public sealed class ForgeTypeId : IEquatable<ForgeTypeId>
{
    public ForgeTypeId(string typeId) => TypeId = typeId ?? string.Empty;

    public string TypeId { get; }

    public bool Equals(ForgeTypeId? other) => other is not null && string.Equals(other.TypeId, TypeId, StringComparison.Ordinal);
    public override bool Equals(object? obj) => Equals(obj as ForgeTypeId);
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(TypeId);
    public override string ToString() => TypeId;

    public static bool operator ==(ForgeTypeId? left, ForgeTypeId? right) => left is null ? right is null : left.Equals(right);
    public static bool operator !=(ForgeTypeId? left, ForgeTypeId? right) => !(left == right);
}

public static class SpecTypeId
{
    public static ForgeTypeId Length { get; } = new("standin.spec:length");
    public static ForgeTypeId Number { get; } = new("standin.spec:number");

    public static class String
    {
        public static ForgeTypeId Text { get; } = new("standin.spec:string.text");
    }

    public static class Int
    {
        public static ForgeTypeId Integer { get; } = new("standin.spec:int.integer");
    }

    public static class Boolean
    {
        public static ForgeTypeId YesNo { get; } = new("standin.spec:boolean.yesno");
    }
}

public static class UnitTypeId
{
    public static ForgeTypeId Feet { get; } = new("standin.unit:feet");
    public static ForgeTypeId Millimeters { get; } = new("standin.unit:millimeters");
    public static ForgeTypeId Meters { get; } = new("standin.unit:meters");
    public static ForgeTypeId General { get; } = new("standin.unit:general");
}

public class FormatOptions
{
    private readonly ForgeTypeId _unitTypeId;

    public FormatOptions(ForgeTypeId unitTypeId) => _unitTypeId = unitTypeId;

    public ForgeTypeId GetUnitTypeId() => _unitTypeId;
}

/// <summary>文档的显示单位：每个可度量规格一个 FormatOptions（长度默认毫米）。</summary>
public class Units
{
    /// <summary>
    /// Only the length and number specs are measurable here, so GetFormatOptions and
    /// SetFormatOptions reject every other spec, while Revit formats many specs.
    /// </summary>
    private readonly Dictionary<ForgeTypeId, FormatOptions> _formats = new()
    {
        [SpecTypeId.Length] = new FormatOptions(UnitTypeId.Millimeters),
        [SpecTypeId.Number] = new FormatOptions(UnitTypeId.General),
    };

    public FormatOptions GetFormatOptions(ForgeTypeId specTypeId)
        => TryGetFormatOptions(specTypeId, out var format)
            ? format
            : throw new ArgumentException($"'{specTypeId}' is not a measurable spec.", nameof(specTypeId));

    public void SetFormatOptions(ForgeTypeId specTypeId, FormatOptions options)
    {
        if (!_formats.ContainsKey(specTypeId)) throw new ArgumentException($"'{specTypeId}' is not a measurable spec.", nameof(specTypeId));
        if (UnitUtils.Info(options.GetUnitTypeId()).Spec != specTypeId)
            throw new ArgumentException($"Unit '{options.GetUnitTypeId()}' does not measure '{specTypeId}'.", nameof(options));
        _formats[specTypeId] = options;
    }

    internal bool TryGetFormatOptions(ForgeTypeId specTypeId, out FormatOptions format)
        => _formats.TryGetValue(specTypeId, out format!);
}

public static class UnitUtils
{
    /// <summary>
    /// Four units only; any other unit id makes Info, and so both conversions, throw
    /// ArgumentException.
    /// </summary>
    private static readonly Dictionary<ForgeTypeId, (ForgeTypeId Spec, double PerFoot, string Label)> Table = new()
    {
        [UnitTypeId.Feet] = (SpecTypeId.Length, 1.0, "ft"),
        [UnitTypeId.Millimeters] = (SpecTypeId.Length, 304.8, "mm"),
        [UnitTypeId.Meters] = (SpecTypeId.Length, 0.3048, "m"),
        [UnitTypeId.General] = (SpecTypeId.Number, 1.0, string.Empty),
    };

    public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * Info(unitTypeId).PerFoot;

    public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / Info(unitTypeId).PerFoot;

    internal static (ForgeTypeId Spec, double PerFoot, string Label) Info(ForgeTypeId unitTypeId)
        => unitTypeId is not null && Table.TryGetValue(unitTypeId, out var info)
            ? info
            : throw new ArgumentException($"Unknown unit '{unitTypeId}'.", nameof(unitTypeId));

    /// <summary>文本以某个属于该规格的单位标签结尾时返回该单位（最长标签优先），否则 null。</summary>
    internal static ForgeTypeId? FindUnitByLabelSuffix(string text, ForgeTypeId specTypeId)
        => Table.Where(u => u.Value.Spec == specTypeId && u.Value.Label.Length > 0)
            .OrderByDescending(u => u.Value.Label.Length)
            .FirstOrDefault(u => text.EndsWith(u.Value.Label, StringComparison.OrdinalIgnoreCase)).Key;
}

public static class LabelUtils
{
    /// <summary>
    /// Returns the short symbol text from the table, such as "mm"; Revit's GetLabelForUnit returns
    /// the unit's display name, and SetValueString here relies on the symbol form.
    /// </summary>
    public static string GetLabelForUnit(ForgeTypeId unitTypeId) => UnitUtils.Info(unitTypeId).Label;
}
