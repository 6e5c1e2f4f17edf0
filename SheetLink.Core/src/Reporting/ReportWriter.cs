/*
 * Writes an import report as a new workbook. BuildGroups first merges parameter-level plans into
 * one row per element or type; those rows feed the summary, element and type sheets, while the raw
 * plans feed the parameter sheet, and the model's not-exported items and warnings fill the rest.
 * Every table sheet goes through WriteHeaders and then FinishTable, which freezes the header, adds
 * an autofilter and sets a minimum column width; callers widen chosen columns afterwards so their
 * widths win. Status text for both groups and single parameters is decided by the write result
 * first and by the decision second.
 */
using ClosedXML.Excel;
using SheetLink.Core.Model;

namespace SheetLink.Core.Reporting;

/// <summary>
/// 将 <see cref="ReportModel"/> 写成 SheetLink 导入报告。每次写入都新建整本工作簿。
/// </summary>
public static class ReportWriter
{
    public static void Write(ReportModel model, string path)
    {
        // The workbook is built in memory and disposed after SaveAs; nothing from an existing file
        // at path is read.
        using var workbook = new XLWorkbook();
        // Grouping is done once; the summary counts all groups, while elements and types are split
        // by IsType for their own sheets and keep BuildGroups' sort order.
        List<GroupRow> groups = BuildGroups(model.Plans);
        List<GroupRow> elements = groups.Where(g => !g.IsType).ToList();
        List<GroupRow> types = groups.Where(g => g.IsType).ToList();

        WriteSummary(workbook.AddWorksheet("汇总"), model, groups);
        WriteElementDetail(workbook.AddWorksheet("明细"), elements);
        // The parameter sheet uses the ungrouped plans, so it has one row per plan rather than one
        // per object.
        WriteParamDetail(workbook.AddWorksheet("参数明细"), model.Plans);
        WriteTypeDetail(workbook.AddWorksheet("类型变更"), types);
        WriteNotExported(workbook.AddWorksheet("未导出"), model.NotExported);
        // The warnings sheet is added only when there is at least one warning; the other sheets
        // are always present, even when they hold only a header row.
        if (model.Warnings.Count > 0)
        {
            WriteWarnings(workbook.AddWorksheet("警告"), model.Warnings);
        }

        workbook.Properties.Author = "SheetLink";
        workbook.Properties.Title = "SheetLink 导入报告";
        workbook.SaveAs(path);
    }

    #region 工作表

    private static void WriteSummary(IXLWorksheet sheet, ReportModel model, List<GroupRow> groups)
    {
        int row = 1;
        sheet.Cell(row++, 1).Value = "SheetLink 导入报告";
        sheet.Cell(row++, 1).Value = "模型：" + model.Metadata.DocumentTitle;
        sheet.Cell(row++, 1).Value = "模型路径：" + model.Metadata.DocumentPath;
        sheet.Cell(row++, 1).Value = "ProjectInfo.UniqueId：" + model.Metadata.ProjectInfoUniqueId;
        sheet.Cell(row++, 1).Value = "源工作簿：" + model.SourceWorkbookPath;
        // Format turns DateTime.MinValue into an empty string, so an unset time shows the label
        // with nothing after it.
        sheet.Cell(row++, 1).Value = "导出时间：" + Format(model.Metadata.ExportedAt);
        sheet.Cell(row++, 1).Value = "导入时间：" + Format(model.ImportedAt);
        sheet.Cell(row++, 1).Value = "插件版本：SheetLink " + model.Metadata.AppVersion;
        sheet.Cell(row++, 1).Value = "格式版本：" + model.Metadata.SchemaVersion;
        sheet.Cell(row++, 1).Value = "比较方式：" + (model.TwoWayComparison ? "两方比较（无基线）" : "三方比较（含基线）");
        row++;

        sheet.Cell(row, 1).Value = "状态";
        sheet.Cell(row, 2).Value = "数量";
        sheet.Cell(row, 1).Style.Font.Bold = true;
        sheet.Cell(row, 2).Style.Font.Bold = true;
        row++;

        // Counts cover both elements and types, with one line per distinct status string ordered
        // case-insensitively; statuses that no group has do not appear.
        var byStatus = groups.GroupBy(g => g.Status).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase);
        foreach (var group in byStatus)
        {
            sheet.Cell(row, 1).Value = group.Key;
            sheet.Cell(row, 2).Value = group.Count();
            row++;
        }

        row++;
        sheet.Cell(row, 1).Value = "导出构件总数";
        sheet.Cell(row, 2).Value = groups.Count(g => !g.IsType);
        row++;
        sheet.Cell(row, 1).Value = "类型总数";
        sheet.Cell(row, 2).Value = groups.Count(g => g.IsType);
        row++;
        sheet.Cell(row, 1).Value = "未导出条目";
        // Sums Count instead of counting items, since one not-exported item can stand for several
        // objects.
        sheet.Cell(row, 2).Value = model.NotExported.Sum(n => n.Count);

        sheet.Column(1).Width = 100;
        sheet.Column(2).Width = 16;
        sheet.ShowGridLines = false;
    }

    private static void WriteElementDetail(IXLWorksheet sheet, List<GroupRow> groups)
    {
        string[] headers = ["类别", "名称", "UniqueId", "ElementId", "状态", "原因", "变更参数数", "变更详情"];
        WriteHeaders(sheet, headers);
        int row = 2;
        foreach (GroupRow group in groups)
        {
            sheet.Cell(row, 1).Value = group.CategoryName;
            sheet.Cell(row, 2).Value = group.Name;
            sheet.Cell(row, 3).Value = group.UniqueId;
            sheet.Cell(row, 4).Value = group.ElementId;
            sheet.Cell(row, 5).Value = group.Status;
            sheet.Cell(row, 6).Value = group.Reason;
            sheet.Cell(row, 7).Value = group.ChangedCount;
            sheet.Cell(row, 8).Value = group.ChangedDetail;
            row++;
        }

        // row has moved one past the last written row, so row - 1 is the last data row, or 1 when
        // only the header exists.
        FinishTable(sheet, headers.Length, row - 1);
        // Set after FinishTable so these widths override its minimum of 14.
        sheet.Column(3).Width = 40;
        sheet.Column(6).Width = 42;
        sheet.Column(8).Width = 60;
    }

    private static void WriteParamDetail(IXLWorksheet sheet, List<ParamPlan> plans)
    {
        string[] headers =
        [
            "类别", "构件/类型", "UniqueId", "参数", "状态",
            "基线", "Excel", "Revit 当前", "写回值", "原因", "写回结果"
        ];
        WriteHeaders(sheet, headers);
        int row = 2;
        // Sorted by category, then element or type name, then parameter name, all
        // case-insensitive; rows of different objects that share a name sort together.
        foreach (ParamPlan plan in plans.OrderBy(p => p.CategoryName, StringComparer.OrdinalIgnoreCase)
                                        .ThenBy(p => p.ElementName, StringComparer.OrdinalIgnoreCase)
                                        .ThenBy(p => p.ParameterName, StringComparer.OrdinalIgnoreCase))
        {
            sheet.Cell(row, 1).Value = plan.CategoryName;
            sheet.Cell(row, 2).Value = plan.ElementName;
            sheet.Cell(row, 3).Value = plan.UniqueId;
            sheet.Cell(row, 4).Value = plan.ParameterName;
            sheet.Cell(row, 5).Value = ParamStatus(plan);
            sheet.Cell(row, 6).Value = plan.BaselineValue;
            sheet.Cell(row, 7).Value = plan.ExcelValue;
            sheet.Cell(row, 8).Value = plan.CurrentValue;
            sheet.Cell(row, 9).Value = plan.ProposedValue;
            sheet.Cell(row, 10).Value = plan.Reason;
            sheet.Cell(row, 11).Value = WriteResult(plan);
            row++;
        }

        FinishTable(sheet, headers.Length, row - 1);
        sheet.Column(3).Width = 40;
        sheet.Column(10).Width = 42;
        sheet.Column(11).Width = 34;
    }

    private static void WriteTypeDetail(IXLWorksheet sheet, List<GroupRow> groups)
    {
        string[] headers = ["类别", "类型名称", "TypeUniqueId", "TypeId", "影响实例数", "状态", "原因", "变更参数数", "变更详情"];
        WriteHeaders(sheet, headers);
        int row = 2;
        foreach (GroupRow group in groups)
        {
            sheet.Cell(row, 1).Value = group.CategoryName;
            sheet.Cell(row, 2).Value = group.Name;
            sheet.Cell(row, 3).Value = group.UniqueId;
            sheet.Cell(row, 4).Value = group.ElementId;
            // Copied from the first plan of the type's group in BuildGroups.
            sheet.Cell(row, 5).Value = group.AffectedInstances;
            sheet.Cell(row, 6).Value = group.Status;
            sheet.Cell(row, 7).Value = group.Reason;
            sheet.Cell(row, 8).Value = group.ChangedCount;
            sheet.Cell(row, 9).Value = group.ChangedDetail;
            row++;
        }

        FinishTable(sheet, headers.Length, row - 1);
        sheet.Column(3).Width = 40;
        sheet.Column(7).Width = 42;
        sheet.Column(9).Width = 60;
    }

    private static void WriteNotExported(IXLWorksheet sheet, List<NotExportedItem> items)
    {
        string[] headers = ["类别", "名称", "UniqueId", "数量", "原因"];
        WriteHeaders(sheet, headers);
        int row = 2;
        foreach (NotExportedItem item in items)
        {
            sheet.Cell(row, 1).Value = item.CategoryName;
            sheet.Cell(row, 2).Value = item.Name;
            sheet.Cell(row, 3).Value = item.UniqueId;
            sheet.Cell(row, 4).Value = item.Count;
            sheet.Cell(row, 5).Value = item.Reason;
            row++;
        }

        FinishTable(sheet, headers.Length, row - 1);
        sheet.Column(3).Width = 40;
        sheet.Column(5).Width = 50;
    }

    private static void WriteWarnings(IXLWorksheet sheet, List<string> warnings)
    {
        // A single-column table, so FinishTable is given one column.
        WriteHeaders(sheet, ["警告"]);
        int row = 2;
        foreach (string warning in warnings)
        {
            sheet.Cell(row++, 1).Value = warning;
        }

        FinishTable(sheet, 1, row - 1);
        sheet.Column(1).Width = 100;
    }

    #endregion

    #region 格式

    private static void WriteHeaders(IXLWorksheet sheet, string[] headers)
    {
        for (int i = 0; i < headers.Length; i++)
        {
            sheet.Cell(1, i + 1).Value = headers[i];
        }

        // Styling covers row 1 across exactly as many columns as there are headers.
        IXLRange range = sheet.Range(1, 1, 1, headers.Length);
        range.Style.Font.Bold = true;
        range.Style.Fill.BackgroundColor = XLColor.FromHtml("#DCE6F1");
        range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        range.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
    }

    /// <summary>
    /// lastRow is the last used row counting the header; the callers here always pass at least 1.
    /// </summary>
    private static void FinishTable(IXLWorksheet sheet, int columns, int lastRow)
    {
        sheet.SheetView.FreezeRows(1);
        sheet.ShowGridLines = false;
        // Freeze and gridline settings are applied before the early return, so they hold even when
        // the filter and width steps are skipped.
        if (lastRow < 1)
        {
            return;
        }

        try
        {
            // The filter spans the header and all data rows; if it throws, the exception is
            // swallowed and the sheet is saved without a filter.
            sheet.Range(1, 1, Math.Max(1, lastRow), columns).SetAutoFilter();
        }
        catch
        {
            // 自动筛选失败不影响报告可读性。
        }

        for (int column = 1; column <= columns; column++)
        {
            // Raises every table column to a width of at least 14 and never narrows one that is
            // already wider.
            sheet.Column(column).Width = Math.Max(sheet.Column(column).Width, 14);
        }
    }

    #endregion

    #region 聚合

    /// <summary>同一对象（构件或类型）的多条计划合并为一行。</summary>
    private sealed class GroupRow
    {
        /// <summary>
        /// Chooses whether the row goes to the element sheet or the type sheet.
        /// </summary>
        public bool IsType { get; set; }
        public string UniqueId { get; set; } = string.Empty;
        public long ElementId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string CategoryName { get; set; } = string.Empty;
        /// <summary>
        /// One of the status labels chosen in BuildGroups.
        /// </summary>
        public string Status { get; set; } = string.Empty;
        /// <summary>
        /// Up to four distinct reasons joined with "；".
        /// </summary>
        public string Reason { get; set; } = string.Empty;
        public int ChangedCount { get; set; }
        /// <summary>
        /// One line per successfully written parameter, separated by newlines.
        /// </summary>
        public string ChangedDetail { get; set; } = string.Empty;
        /// <summary>
        /// Copied from the first plan and shown only on the type sheet.
        /// </summary>
        public int AffectedInstances { get; set; }
    }

    private static List<GroupRow> BuildGroups(List<ParamPlan> plans)
    {
        var rows = new List<GroupRow>();
        // Plans are keyed on IsType plus UniqueId, so an element and a type with the same UniqueId
        // stay separate; the string part is compared case-sensitively.
        foreach (var group in plans.GroupBy(p => (p.IsType, p.UniqueId)))
        {
            // Identity fields of the row come from the first plan in the group.
            ParamPlan first = group.First();
            List<ParamPlan> items = group.ToList();

            string status;
            // Precedence: any failed write wins, then any successful write, then conflicts,
            // invalid values, selected but unwritten changes, unselected changes, skips, and
            // finally no change. Example: one plan written and another failed gives 写入失败; a
            // conflict plus an unselected change gives 冲突跳过.
            if (items.Any(p => p.WriteSucceeded == false))
            {
                status = "写入失败";
            }
            else if (items.Any(p => p.WriteSucceeded == true))
            {
                status = "已修改";
            }
            else if (items.Any(p => p.Decision == ChangeDecision.Conflict))
            {
                status = "冲突跳过";
            }
            else if (items.Any(p => p.Decision == ChangeDecision.Invalid))
            {
                status = "非法值";
            }
            else if (items.Any(p => p.Decision == ChangeDecision.Write && p.Selected))
            {
                status = "未写入";
            }
            else if (items.Any(p => p.Decision == ChangeDecision.Write))
            {
                status = "未勾选";
            }
            else if (items.Any(p => p.Decision == ChangeDecision.Skip))
            {
                status = "跳过";
            }
            else
            {
                status = "无变化";
            }

            // Reasons come from failed writes and from conflicting, invalid or skipped plans; a
            // failed write uses WriteError when it has text, otherwise Reason. Empty strings are
            // dropped, duplicates removed, and at most four are kept in plan order.
            List<string> reasons = items
                .Where(p => p.WriteSucceeded == false || p.Decision is ChangeDecision.Conflict or ChangeDecision.Invalid or ChangeDecision.Skip)
                .Select(p => p.WriteSucceeded == false && p.WriteError.Length > 0 ? p.WriteError : p.Reason)
                .Where(r => r.Length > 0)
                .Distinct()
                .Take(4)
                .ToList();

            // Only successfully written parameters count as changed, each shown as baseline →
            // proposed. Example: a value written from empty to 300 gives "Width: （空） → 300".
            List<string> changed = items.Where(p => p.WriteSucceeded == true)
                .Select(p => $"{p.ParameterName}: {Show(p.BaselineValue)} → {Show(p.ProposedValue)}")
                .ToList();

            rows.Add(new GroupRow
            {
                IsType = first.IsType,
                UniqueId = first.UniqueId,
                ElementId = first.ElementId,
                Name = first.ElementName,
                CategoryName = first.CategoryName,
                Status = status,
                Reason = string.Join("；", reasons),
                ChangedCount = changed.Count,
                ChangedDetail = string.Join("\n", changed),
                AffectedInstances = first.AffectedInstances
            });
        }

        // Sorted by category, status, then name, case-insensitively; the element and type sheets
        // keep this order.
        return rows.OrderBy(g => g.CategoryName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(g => g.Status, StringComparer.OrdinalIgnoreCase)
            .ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The write outcome decides first, so a successful write on a Conflict decision reads 强制写入;
    /// with no outcome the decision maps to a label, and any unlisted decision gives 未知.
    /// </summary>
    private static string ParamStatus(ParamPlan plan)
    {
        if (plan.WriteSucceeded == true)
        {
            return plan.Decision == ChangeDecision.Conflict ? "强制写入" : "已写入";
        }

        if (plan.WriteSucceeded == false)
        {
            return "写入失败";
        }

        return plan.Decision switch
        {
            ChangeDecision.Unchanged => "无变化",
            ChangeDecision.Write => plan.Selected ? "未写入" : "未勾选",
            ChangeDecision.Conflict => "冲突跳过",
            ChangeDecision.Invalid => "非法值",
            ChangeDecision.Skip => "跳过",
            _ => "未知"
        };
    }

    /// <summary>
    /// Empty when no write was attempted; a failure appends WriteError after 失败： only when it has
    /// text.
    /// </summary>
    private static string WriteResult(ParamPlan plan)
    {
        if (plan.WriteSucceeded == true)
        {
            return "成功";
        }

        if (plan.WriteSucceeded == false)
        {
            return plan.WriteError.Length > 0 ? "失败：" + plan.WriteError : "失败";
        }

        return string.Empty;
    }

    /// <summary>
    /// Marks empty values so that an empty baseline stays visible in the change details.
    /// </summary>
    private static string Show(string value) => value.Length == 0 ? "（空）" : value;

    #endregion

    /// <summary>
    /// MinValue means unset and prints as empty; other times use a fixed 24-hour pattern with
    /// invariant culture and no time-zone conversion.
    /// </summary>
    private static string Format(DateTime value)
        => value == DateTime.MinValue ? string.Empty : value.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
}
