/*
 * Stand-in for the Revit API (this is not Revit): the attributes an external command carries.
 */
namespace Autodesk.Revit.Attributes;

public enum TransactionMode { Manual, ReadOnly }

public enum RegenerationOption { Manual }

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class TransactionAttribute : Attribute
{
    public TransactionAttribute(TransactionMode mode) => Mode = mode;
    public TransactionMode Mode { get; }
}

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class RegenerationAttribute : Attribute
{
    public RegenerationAttribute(RegenerationOption option) => Option = option;
    public RegenerationOption Option { get; }
}
