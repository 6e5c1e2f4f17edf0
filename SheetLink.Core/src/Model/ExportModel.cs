/*
 * Data classes for one export: workbook metadata, then for each category the instance and type
 * parameter definitions and the element and type rows, whose Values dictionaries map a parameter
 * name to its displayed text. Defaults are set at construction, so a new instance never has null
 * strings or collections.
 */
namespace SheetLink.Core.Model;

/// <summary>单个参数在工作簿中的定义。</summary>
public sealed class ParameterDefinition
{
    /// <summary>参数名。</summary>
    public string Key { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    /// <summary>带单位的列头。</summary>
    public string Header { get; set; } = string.Empty;

    /// <summary>实例参数还是类型参数。</summary>
    public ParameterScope Scope { get; set; }

    /// <summary>
    /// Stays Unsupported until a kind is set explicitly.
    /// </summary>
    public ParameterKind Kind { get; set; } = ParameterKind.Unsupported;

    /// <summary>单位标注。</summary>
    public string UnitLabel { get; set; } = string.Empty;

    /// <summary>参数可写时为 true。</summary>
    public bool Writable { get; set; } = true;

    /// <summary>本身是元数据（UniqueId、ElementId、Category 等）。</summary>
    public bool IsMeta { get; set; }

    /// <summary>参数在工作表中的顺序。</summary>
    public int Order { get; set; }
}

/// <summary>工作簿的元数据。</summary>
public sealed class WorkbookMetadata
{
    /// <summary>格式版本。</summary>
    public string SchemaVersion { get; set; } = "1";

    public string Product { get; set; } = "SheetLink";

    /// <summary>
    /// Read from CoreInfo.Version when the metadata object is created.
    /// </summary>
    public string AppVersion { get; set; } = CoreInfo.Version;

    public string RevitVersion { get; set; } = string.Empty;

    public string ProjectInfoUniqueId { get; set; } = string.Empty;

    public string DocumentPath { get; set; } = string.Empty;

    public string DocumentTitle { get; set; } = string.Empty;

    /// <summary>
    /// Local time at construction; the report prints it unless it equals DateTime.MinValue.
    /// </summary>
    public DateTime ExportedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// A GUID in "N" format, 32 hex digits without hyphens, generated anew for each metadata
    /// instance.
    /// </summary>
    public string ExportId { get; set; } = Guid.NewGuid().ToString("N");
}

/// <summary>一个图元类别在工作簿中的内容。</summary>
public sealed class CategoryExport
{
    public long CategoryId { get; set; }

    public string CategoryName { get; set; } = string.Empty;

    public List<ParameterDefinition> InstanceParameters { get; set; } = [];

    public List<ParameterDefinition> TypeParameters { get; set; } = [];

    /// <summary>
    /// Elements refer to their type through TypeUniqueId, not through an object reference into
    /// Types.
    /// </summary>
    public List<ElementExportRow> Elements { get; set; } = [];

    public List<TypeExportRow> Types { get; set; } = [];
}

/// <summary>构件工作表的一行。</summary>
public sealed class ElementExportRow
{
    public long ElementId { get; set; }

    public string UniqueId { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    /// <summary>所属类型的 UniqueId。</summary>
    public string TypeUniqueId { get; set; } = string.Empty;

    /// <summary>所属类型的名称。</summary>
    public string TypeName { get; set; } = string.Empty;

    /// <summary>参数名 → 展示值。</summary>
    public Dictionary<string, string> Values { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>类型工作表的一行。</summary>
public sealed class TypeExportRow
{
    public long TypeId { get; set; }

    public string UniqueId { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Keys match case-insensitively, as in ElementExportRow.Values.
    /// </summary>
    public Dictionary<string, string> Values { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>使用该类型的实例数。</summary>
    public int InstanceCount { get; set; }
}

/// <summary>一次导出的完整内容。</summary>
public sealed class ExportModel
{
    public WorkbookMetadata Metadata { get; set; } = new();

    public List<CategoryExport> Categories { get; set; } = [];
}
