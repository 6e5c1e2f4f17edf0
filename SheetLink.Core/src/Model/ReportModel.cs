/*
 * What an import report holds: the workbook's metadata, the plans with their write outcomes, the
 * items that were never exported, and the warnings.
 */
namespace SheetLink.Core.Model;

/// <summary>未导出的构件或链接。</summary>
public sealed class NotExportedItem
{
    public string CategoryName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string UniqueId { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    /// <summary>该条目代表的对象数。</summary>
    public int Count { get; set; }
}

/// <summary>导入报告的内容。</summary>
public sealed class ReportModel
{
    public WorkbookMetadata Metadata { get; set; } = new();
    public string SourceWorkbookPath { get; set; } = string.Empty;
    public DateTime ImportedAt { get; set; } = DateTime.Now;
    public bool TwoWayComparison { get; set; }
    public List<ParamPlan> Plans { get; set; } = [];
    public List<NotExportedItem> NotExported { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
}
