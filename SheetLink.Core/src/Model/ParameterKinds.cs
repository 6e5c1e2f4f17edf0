/*
 * The two parameter scopes a workbook sheet can hold and the value kinds a parameter is read and
 * written as.
 */
namespace SheetLink.Core.Model;

/// <summary>参数范围：实例或类型。</summary>
public enum ParameterScope
{
    Instance,
    Type
}

/// <summary>参数的值类型；Unsupported 不可写。</summary>
public enum ParameterKind
{
    Unsupported,
    Text,
    Integer,
    Number,
    YesNo
}
