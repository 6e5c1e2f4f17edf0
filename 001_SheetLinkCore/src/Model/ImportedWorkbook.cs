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
