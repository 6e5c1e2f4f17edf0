/*
 * The merge plan built at preview and written at commit: one ParamPlan per row and parameter with
 * its values, decision and write outcome. Also the model snapshot the plan compares against:
 * elements and types keyed by UniqueId, each with its current values and what keeps it from being
 * written.
 */
namespace SheetLink.Core.Model;

/// <summary>一条参数计划的决定。</summary>
public enum ChangeDecision
{
    Unchanged,
    Write,
    Conflict,
    Invalid,
    Skip
}

/// <summary>单个构件或类型的单个参数的合并计划。</summary>
public sealed class ParamPlan
{
    /// <summary>计划内唯一，预览与提交相同。</summary>
    public string ChangeId { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public string ElementName { get; set; } = string.Empty;
    public string UniqueId { get; set; } = string.Empty;
    public long ElementId { get; set; }
    public bool IsType { get; set; }
    public string ParameterName { get; set; } = string.Empty;
    public string ParameterKey { get; set; } = string.Empty;
    public ParameterKind Kind { get; set; }
    public string BaselineValue { get; set; } = string.Empty;
    public string ExcelValue { get; set; } = string.Empty;
    public string CurrentValue { get; set; } = string.Empty;
    /// <summary>要写回的规范化值。</summary>
    public string ProposedValue { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public ChangeDecision Decision { get; set; }
    public bool DefaultSelected { get; set; }
    /// <summary>类型计划影响的实例数。</summary>
    public int AffectedInstances { get; set; }
    public bool Selected { get; set; }
    /// <summary>null 表示没有尝试写入。</summary>
    public bool? WriteSucceeded { get; set; }
    public string WriteError { get; set; } = string.Empty;
}

/// <summary>一次预览的全部计划。</summary>
public sealed class MergePlan
{
    public List<ParamPlan> Plans { get; set; } = [];

    public List<string> Warnings { get; set; } = [];
}

/// <summary>构件或类型在模型中的当前状态。</summary>
public abstract class ObjectSnapshot
{
    public string UniqueId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    /// <summary>空串表示可写。</summary>
    public string SkipReason { get; set; } = string.Empty;
    public bool IsWritable { get; set; }
    /// <summary>参数键 → 当前值。</summary>
    public Dictionary<string, string> Values { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> MissingParameterKeys { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> ReadOnlyParameterKeys { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>构件快照。</summary>
public sealed class ElementSnapshot : ObjectSnapshot
{
    public long ElementId { get; set; }
    public bool IsInGroup { get; set; }
}

/// <summary>类型快照。</summary>
public sealed class TypeSnapshot : ObjectSnapshot
{
    public long TypeId { get; set; }
    public int InstanceCount { get; set; }
}

/// <summary>工作簿各行对应的模型快照，按 UniqueId 索引。</summary>
public sealed class ModelSnapshot
{
    public Dictionary<string, ElementSnapshot> Elements { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, TypeSnapshot> Types { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
