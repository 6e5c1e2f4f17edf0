/*
 * Stand-in for the Revit API (this is not Revit): parameters and their definitions. A parameter is
 * built-in, shared (with a GUID) or a project one; it stores a String, Integer, Double or ElementId
 * value, lengths in feet. Setting a value on an element that lives in a document needs a started
 * transaction there, and every change is logged so the transaction can roll it back.
 */
using System.Collections;
using System.Globalization;

namespace Autodesk.Revit.DB;

public enum StorageType { None, Integer, Double, String, ElementId }

public enum BuiltInParameter
{
    /// <summary>
    /// Members after INVALID count up from 0 here, whereas Revit's built-in parameter values are
    /// negative, so the numbers do not match Revit's.
    /// </summary>
    INVALID = -1,
    ALL_MODEL_MARK,
    ALL_MODEL_INSTANCE_COMMENTS,
    ALL_MODEL_TYPE_COMMENTS,
    ALL_MODEL_TYPE_MARK,
    ELEM_TYPE_PARAM,
    SYMBOL_NAME_PARAM,
    WALL_BASE_OFFSET,
    WALL_USER_HEIGHT_PARAM,
    DOOR_WIDTH,
    DOOR_HEIGHT,
}

public abstract class Definition
{
    private readonly ForgeTypeId _dataType;

    protected Definition(string name, ForgeTypeId dataType)
    {
        Name = name;
        _dataType = dataType;
    }

    public string Name { get; }

    public ForgeTypeId GetDataType() => _dataType;
}

/// <summary>元素上参数的定义；内置参数带 BuiltInParameter，共享与项目参数为 INVALID。</summary>
public class InternalDefinition : Definition
{
    public InternalDefinition(string name, ForgeTypeId dataType, BuiltInParameter builtInParameter = BuiltInParameter.INVALID)
        : base(name, dataType) => BuiltInParameter = builtInParameter;

    public BuiltInParameter BuiltInParameter { get; }
}

public class ParameterSet : IEnumerable<Parameter>
{
    private readonly List<Parameter> _items = new();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    internal void Add(Parameter parameter) => _items.Add(parameter);
    public IEnumerator<Parameter> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class Parameter
{
    private readonly Guid? _guid;
    private object _value;

    private Parameter(InternalDefinition definition, StorageType storageType, object value, Guid? sharedGuid, bool isReadOnly)
    {
        if (sharedGuid is not null && definition.BuiltInParameter != BuiltInParameter.INVALID)
            throw new ArgumentException("A parameter is either built-in or shared, not both.");
        Definition = definition;
        StorageType = storageType;
        _value = value;
        _guid = sharedGuid;
        IsReadOnly = isReadOnly;
    }

    // Factories: builtIn makes a built-in parameter, shared (a GUID) a shared one, neither a project one.
    public static Parameter Text(string name, string value = "", BuiltInParameter builtIn = BuiltInParameter.INVALID, Guid? shared = null, bool readOnly = false)
        => new(new InternalDefinition(name, SpecTypeId.String.Text, builtIn), StorageType.String, value ?? string.Empty, shared, readOnly);

    public static Parameter Integer(string name, int value = 0, BuiltInParameter builtIn = BuiltInParameter.INVALID, Guid? shared = null, bool readOnly = false)
        => new(new InternalDefinition(name, SpecTypeId.Int.Integer, builtIn), StorageType.Integer, value, shared, readOnly);

    public static Parameter YesNo(string name, bool value = false, BuiltInParameter builtIn = BuiltInParameter.INVALID, Guid? shared = null, bool readOnly = false)
        => new(new InternalDefinition(name, SpecTypeId.Boolean.YesNo, builtIn), StorageType.Integer, value ? 1 : 0, shared, readOnly);

    public static Parameter Length(string name, double feet = 0, BuiltInParameter builtIn = BuiltInParameter.INVALID, Guid? shared = null, bool readOnly = false)
        => new(new InternalDefinition(name, SpecTypeId.Length, builtIn), StorageType.Double, feet, shared, readOnly);

    public static Parameter Number(string name, double value = 0, BuiltInParameter builtIn = BuiltInParameter.INVALID, Guid? shared = null, bool readOnly = false)
        => new(new InternalDefinition(name, SpecTypeId.Number, builtIn), StorageType.Double, value, shared, readOnly);

    public static Parameter Id(string name, ElementId? value = null, BuiltInParameter builtIn = BuiltInParameter.INVALID, Guid? shared = null, bool readOnly = false)
        => new(new InternalDefinition(name, new ForgeTypeId(string.Empty), builtIn), StorageType.ElementId, value ?? ElementId.InvalidElementId, shared, readOnly);

    public Definition Definition { get; }
    public StorageType StorageType { get; }
    /// <summary>
    /// Settable here; in Revit IsReadOnly is read-only.
    /// </summary>
    public bool IsReadOnly { get; set; }
    public bool IsShared => _guid is not null;
    public Guid GUID => _guid ?? throw new InvalidOperationException("The parameter is not shared.");
    public Element? Element { get; internal set; }

    public string? AsString() => StorageType == StorageType.String ? (string)_value : null;
    public int AsInteger() => StorageType == StorageType.Integer ? (int)_value : 0;
    public double AsDouble() => StorageType == StorageType.Double ? (double)_value : 0.0;
    public ElementId AsElementId() => StorageType == StorageType.ElementId ? (ElementId)_value : ElementId.InvalidElementId;

    public bool Set(string value) => Write(StorageType.String, value ?? string.Empty);

    /// <summary>是否参数只接受 0 和 1。</summary>
    public bool Set(int value) => Write(StorageType.Integer, value, Definition.GetDataType() != SpecTypeId.Boolean.YesNo || value is 0 or 1);

    public bool Set(double value) => Write(StorageType.Double, value, double.IsFinite(value));

    public bool Set(ElementId value) => Write(StorageType.ElementId, value ?? ElementId.InvalidElementId);

    /// <summary>解析「数值 [单位标签]」：无标签按文档显示单位，有标签按该单位；换算成内部单位后写入。
    /// 非 Double 参数或解析失败返回 false。</summary>
    public bool SetValueString(string? text)
    {
        if (StorageType != StorageType.Double || string.IsNullOrWhiteSpace(text)) return false;
        var spec = Definition.GetDataType();
        var s = text.Trim();
        // Only the ft, mm and m labels in UnitUtils are recognised, where Revit parses the text
        // with the document's full unit formatting.
        var unit = UnitUtils.FindUnitByLabelSuffix(s, spec);
        if (unit is not null)
        {
            s = s[..^LabelUtils.GetLabelForUnit(unit).Length].TrimEnd();
        }
        else
        {
            var units = Element?.Document?.GetUnits() ?? new Units();
            if (!units.TryGetFormatOptions(spec, out var format)) return false;
            unit = format.GetUnitTypeId();
        }
        if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || !double.IsFinite(number))
            return false;
        return Write(StorageType.Double, UnitUtils.ConvertToInternalUnits(number, unit));
    }

    private bool Write(StorageType expected, object value, bool valid = true)
    {
        // A parameter on no element, or on an element outside any document, is written with no
        // transaction check and no undo entry; in Revit every parameter belongs to an element in a
        // document.
        Element?.Document?.EnsureModifiable();
        if (IsReadOnly) throw new InvalidOperationException($"Parameter '{Definition.Name}' is read-only.");
        if (StorageType != expected || !valid) return false;
        var old = _value;
        _value = value;
        if (Element?.Document is { } doc) doc.RecordModified(Element.Id, () => _value = old);
        return true;
    }
}
