/*
 * Holds what one import read from a workbook: its metadata, sheets, recoverable warnings and fatal
 * errors.
 */
namespace SheetLink.Core.Model;

/// <summary>一次导入读取到的工作簿。</summary>
public sealed class ImportedWorkbook
{
    public WorkbookMetadata Metadata { get; set; } = new();

    public string SourcePath { get; set; } = string.Empty;

    public List<ImportedSheet> Sheets { get; set; } = [];

    /// <summary>可恢复的问题。</summary>
    public List<string> Warnings { get; set; } = [];

    /// <summary>无法继续的错误。</summary>
    public List<string> FatalErrors { get; set; } = [];

    /// <summary>
    /// Warnings don't affect this; any fatal error or an empty sheet list makes the workbook
    /// unusable.
    /// </summary>
    public bool IsUsable => FatalErrors.Count == 0 && Sheets.Count > 0;

    public bool HasBaseline { get; set; }

    public bool CanUseTwoWay { get; set; }
}

/// <summary>工作簿中的一张数据工作表。</summary>
public sealed class ImportedSheet
{
    public string SheetName { get; set; } = string.Empty;

    public string CategoryName { get; set; } = string.Empty;

    public ParameterScope Scope { get; set; }

    /// <summary>参数列（不含元数据列）。</summary>
    public List<ParameterDefinition> Parameters { get; set; } = [];

    public List<ImportedRow> Rows { get; set; } = [];
}

/// <summary>数据工作表中的一行。</summary>
public sealed class ImportedRow
{
    public string UniqueId { get; set; } = string.Empty;

    public long ElementId { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>参数键 → Excel 中的规范化值。</summary>
    public Dictionary<string, string> Values { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>参数键 → 导出时的基线值。</summary>
    public Dictionary<string, string> BaselineValues { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>工作簿有基线，但这一行没有。</summary>
    public bool BaselineMissing { get; set; }
}
