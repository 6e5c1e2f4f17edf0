/*
 * Builds and saves a protected workbook from an ExportModel. Write adds the instructions sheet
 * first, then up to two data sheets per category (instance and type). Each data sheet is filled by
 * WriteDataSheet. While the data sheets are written, a shared list of MetaRow records collects
 * baselines, sheet identities and headers. That list is then flushed into the very hidden
 * "_SheetLink" sheet, which has to be written last because it needs every row the data sheets
 * produced.
 */
using ClosedXML.Excel;
using SheetLink.Core.Merge;
using SheetLink.Core.Model;
using System.Text.Json;

namespace SheetLink.Core.Workbook;

public static class WorkbookWriter
{
    /// <summary>
    /// One record of the metadata sheet, written as five columns (Kind, Sheet, Key, Value, Info) by
    /// WriteMetaRow; unused fields stay empty strings.
    /// </summary>
    private sealed class MetaRow
    {
        public string Kind { get; set; } = string.Empty;
        public string Sheet { get; set; } = string.Empty;
        public string Key { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public string Info { get; set; } = string.Empty;
    }

    /// <summary>
    /// Scope-neutral view of an element or a type, so that both sheet kinds go through the same
    /// writer; Count is only written on type sheets.
    /// </summary>
    private sealed class RowData
    {
        public string UniqueId { get; set; } = string.Empty;
        public long Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public int Count { get; set; }
        public Dictionary<string, string> Values { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    public static void Write(ExportModel model, string path)
    {
        using var workbook = new XLWorkbook();
        var metaRows = new List<MetaRow>();

        var instructions = workbook.AddWorksheet("说明");
        WriteInstructions(instructions, model.Metadata);

        // Seeded with the two fixed sheet names so that the set SafeSheetName receives already
        // holds them before any category name is considered.
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "说明", "_SheetLink" };

        foreach (var category in model.Categories)
        {
            // A category with no elements or no instance parameters gets no instance sheet, so one
            // category can yield zero, one or two sheets.
            if (category.Elements.Count > 0 && category.InstanceParameters.Count > 0)
            {
                var sheetName = SheetLinkSchema.SafeSheetName(category.CategoryName, usedNames);
                var sheet = workbook.AddWorksheet(sheetName);
                // Values is taken from the source object, replacing the initializer's dictionary,
                // so key lookups use the source dictionary's comparer.
                var rows = category.Elements.Select(e => new RowData
                {
                    UniqueId = e.UniqueId,
                    Id = e.ElementId,
                    Name = e.Name,
                    Values = e.Values
                }).ToList();
                WriteDataSheet(sheet, sheetName, category.CategoryName, ParameterScope.Instance, category.InstanceParameters, rows, metaRows);
            }

            if (category.Types.Count > 0 && category.TypeParameters.Count > 0)
            {
                var sheetName = SheetLinkSchema.SafeSheetName(category.CategoryName + "_类型", usedNames);
                var sheet = workbook.AddWorksheet(sheetName);
                var rows = category.Types.Select(t => new RowData
                {
                    UniqueId = t.UniqueId,
                    Id = t.TypeId,
                    Name = t.Name,
                    Count = t.InstanceCount,
                    Values = t.Values
                }).ToList();
                WriteDataSheet(sheet, sheetName, category.CategoryName, ParameterScope.Type, category.TypeParameters, rows, metaRows);
            }
        }

        // Added after all data sheets so that metaRows already holds every Baseline, Sheet and
        // Header record.
        var meta = workbook.AddWorksheet("_SheetLink");
        WriteMetaSheet(meta, model.Metadata, metaRows);

        workbook.Properties.Author = "SheetLink";
        workbook.Properties.Title = model.Metadata.DocumentTitle;
        workbook.Properties.Subject = "Revit 参数导出";

        // If structure protection throws, the exception is discarded and the workbook is still
        // saved unprotected at the workbook level.
        try
        {
            workbook.Protect(XLWorkbookProtectionElements.Structure);
        }
        catch
        {
        }

        workbook.SaveAs(path);
    }

    /// <summary>
    /// Lays out fixed identity columns followed by parameter columns, writes typed values and
    /// records each row's normalized values as a baseline. It then adds validation, freezing,
    /// filtering and protection, and finally appends Sheet and Header records to metaRows.
    /// </summary>
    private static void WriteDataSheet(
        IXLWorksheet sheet,
        string sheetName,
        string categoryName,
        ParameterScope scope,
        List<ParameterDefinition> parameters,
        List<RowData> rows,
        List<MetaRow> metaRows)
    {
        // Type sheets carry a fourth fixed column with the instance count, which shifts every
        // parameter column right by one.
        bool isType = scope == ParameterScope.Type;
        var meta = new List<ParameterDefinition>
        {
            new()
            {
                Key = isType ? "__meta:typeUniqueId" : "__meta:uniqueId",
                DisplayName = isType ? "_TypeUniqueId" : "_UniqueId",
                Header = isType ? "_TypeUniqueId" : "_UniqueId",
                Scope = scope,
                Kind = ParameterKind.Text,
                Writable = false,
                IsMeta = true,
                Order = 0
            },
            new()
            {
                Key = isType ? "__meta:typeId" : "__meta:elementId",
                DisplayName = isType ? "_TypeId" : "_ElementId",
                Header = isType ? "_TypeId" : "_ElementId",
                Scope = scope,
                Kind = ParameterKind.Integer,
                Writable = false,
                IsMeta = true,
                Order = 1
            },
            new()
            {
                Key = isType ? "__meta:typeName" : "__meta:name",
                DisplayName = isType ? "类型名称" : "名称",
                Header = isType ? "类型名称" : "名称",
                Scope = scope,
                Kind = ParameterKind.Text,
                Writable = false,
                IsMeta = true,
                Order = 2
            }
        };

        if (isType)
        {
            meta.Add(new ParameterDefinition
            {
                Key = "__meta:instanceCount",
                DisplayName = "影响实例数",
                Header = "影响实例数",
                Scope = scope,
                Kind = ParameterKind.Integer,
                Writable = false,
                IsMeta = true,
                Order = 3
            });
        }

        var all = new List<ParameterDefinition>(meta.Count + parameters.Count);
        all.AddRange(meta);
        // Holds all seven fixed headers of both scopes, so that a parameter header on either kind
        // of sheet can never equal one of them.
        var usedHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "_UniqueId", "_ElementId", "名称", "_TypeUniqueId", "_TypeId", "类型名称", "影响实例数" };
        foreach (var parameter in parameters)
        {
            // UniqueHeader's result is stored on the caller's ParameterDefinition itself, and that
            // same Header is later written to row 1 and to the Header meta records.
            parameter.Header = SheetLinkSchema.UniqueHeader(parameter, usedHeaders);
            all.Add(parameter);
        }
        int lastColumn = all.Count;

        for (int c = 0; c < all.Count; c++)
        {
            sheet.Cell(1, c + 1).Value = all[c].Header;
        }

        var headerRow = sheet.Range(1, 1, 1, lastColumn);
        headerRow.Style.Font.Bold = true;
        headerRow.Style.Fill.BackgroundColor = XLColor.FromHtml("#DCE6F1");
        headerRow.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        headerRow.Style.Border.InsideBorder = XLBorderStyleValues.Thin;

        // Data starts at row 2; after the loop rowIndex is the last written row, or 1 when rows is
        // empty.
        int rowIndex = 1;
        foreach (var data in rows)
        {
            rowIndex++;
            sheet.Cell(rowIndex, 1).Value = data.UniqueId;
            sheet.Cell(rowIndex, 2).Value = data.Id;
            sheet.Cell(rowIndex, 3).Value = data.Name;
            if (isType)
            {
                sheet.Cell(rowIndex, 4).Value = data.Count;
            }

            var baseline = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < parameters.Count; i++)
            {
                var parameter = parameters[i];
                // Parameter columns follow the fixed ones: on a type sheet (4 fixed columns)
                // parameter 0 lands in column 5, on an instance sheet in column 4.
                int col = meta.Count + i + 1;
                // A parameter missing from the row's Values is treated as empty, which leaves the
                // cell blank and records an empty baseline.
                string raw = data.Values.TryGetValue(parameter.Key, out var v) ? v : string.Empty;
                var typed = WriteValueCell(sheet.Cell(rowIndex, col), parameter, raw);
                baseline[parameter.Key] = typed;
            }

            // The baseline is keyed by UniqueId, not row number, and stores the normalized strings
            // WriteValueCell returned, serialized as a JSON object keyed by parameter Key.
            metaRows.Add(new MetaRow
            {
                Kind = "Baseline",
                Sheet = sheetName,
                Key = data.UniqueId,
                Value = JsonSerializer.Serialize(baseline)
            });
        }

        // Keeps validation and unlock ranges at least one row deep; for example, 5 data rows give
        // rowIndex 6 and lastRow 6, while 0 rows still give 2.
        int lastRow = Math.Max(2, rowIndex);

        // The first two columns hold the unique id and numeric id; hiding them keeps them out of
        // view while the name column stays visible.
        sheet.Column(1).Hide();
        sheet.Column(2).Hide();
        sheet.Column(3).Width = 26;
        for (int i = 0; i < parameters.Count; i++)
        {
            sheet.Column(meta.Count + i + 1).Width = 18;
            ApplyValidation(sheet, parameters[i], meta.Count + i + 1, lastRow);
        }

        // Freezes the header row and the first three columns.
        sheet.SheetView.Freeze(1, 3);
        sheet.ShowGridLines = false;
        try
        {
            sheet.Range(1, 1, Math.Max(1, rowIndex), lastColumn).SetAutoFilter();
        }
        catch
        {
        }

        // Every cell below the header is unlocked, so after protection only row 1 stays locked.
        sheet.Range(2, 1, lastRow, lastColumn).Style.Protection.SetLocked(false);

        try
        {
            // Protection still allows formatting, selection, sorting and filtering, so users can
            // reorder rows while the header stays locked.
            sheet.Protect(XLSheetProtectionElements.FormatCells
                | XLSheetProtectionElements.FormatColumns
                | XLSheetProtectionElements.FormatRows
                | XLSheetProtectionElements.SelectLockedCells
                | XLSheetProtectionElements.SelectUnlockedCells
                | XLSheetProtectionElements.Sort
                | XLSheetProtectionElements.AutoFilter);
        }
        catch
        {
        }

        // Sheet and Header records are appended after this sheet's Baseline records, and the
        // Header records follow column order, fixed columns included.
        metaRows.Add(new MetaRow
        {
            Kind = "Sheet",
            Sheet = sheetName,
            Key = categoryName,
            Value = scope.ToString()
        });

        foreach (var parameter in all)
        {
            metaRows.Add(new MetaRow
            {
                Kind = "Header",
                Sheet = sheetName,
                Key = parameter.Key,
                Value = parameter.Header,
                Info = SheetLinkSchema.SerializeHeaderInfo(parameter)
            });
        }
    }

    /// <summary>
    /// Writes one typed value and returns its normalized text form for the baseline. An empty input
    /// leaves the cell untouched and returns empty. Any value that cannot be parsed for its kind
    /// falls back to a text cell holding the raw string.
    /// </summary>
    private static string WriteValueCell(IXLCell cell, ParameterDefinition parameter, string raw)
    {
        var s = raw ?? string.Empty;
        if (s.Length == 0)
        {
            return string.Empty;
        }

        switch (parameter.Kind)
        {
            case ParameterKind.Integer:
                // Parsed with invariant culture after trimming, so "12 " becomes 12 and is
                // returned as ValueCodec.FormatInteger(12).
                if (long.TryParse(s.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var lv))
                {
                    cell.Value = lv;
                    cell.Style.NumberFormat.Format = "0";
                    return ValueCodec.FormatInteger(lv);
                }
                break;
            case ParameterKind.Number:
                if (ValueCodec.TryParseNumber(s, out var dv))
                {
                    cell.Value = dv;
                    // Shows up to twelve decimals and no trailing zeros, so 2.5 displays as 2.5
                    // rather than 2.500000000000.
                    cell.Style.NumberFormat.Format = "0.############";
                    return ValueCodec.FormatNumber(dv);
                }
                break;
            case ParameterKind.YesNo:
                var yn = ValueCodec.NormalizeYesNo(s);
                // An empty result from NormalizeYesNo means the input was not recognized, so the
                // code breaks out to the text fallback below.
                if (yn.Length > 0)
                {
                    cell.Value = yn;
                    return yn;
                }
                break;
            case ParameterKind.Text:
                cell.Value = s;
                // The "@" format makes the spreadsheet keep the value as text, for example so that
                // "007" is not read as a number.
                cell.Style.NumberFormat.Format = "@";
                return s;
            default:
                cell.Value = s;
                return s;
        }

        cell.Value = s;
        cell.Style.NumberFormat.Format = "@";
        return s;
    }

    /// <summary>
    /// Adds a dropdown for YesNo columns and a numeric range check for Integer and Number columns
    /// on rows 2 to lastRow. Integer columns accept decimals as well. Blank cells pass. Any
    /// exception is discarded, so the sheet is still written.
    /// </summary>
    private static void ApplyValidation(IXLWorksheet sheet, ParameterDefinition parameter, int col, int lastRow)
    {
        try
        {
            var range = sheet.Range(2, col, lastRow, col);
            var dv = range.CreateDataValidation();
            dv.IgnoreBlanks = true;

            if (parameter.Kind == ParameterKind.YesNo)
            {
                dv.List("\"是,否\"", inCellDropdown: true);
                dv.ShowErrorMessage = true;
                dv.ErrorTitle = "SheetLink";
                dv.ErrorMessage = "请输入 是 或 否。";
            }
            else if (parameter.Kind == ParameterKind.Integer || parameter.Kind == ParameterKind.Number)
            {
                // Bounds are given as formula strings spanning minus to plus 1E+15.
                dv.Decimal.Between("-1E+15", "1E+15");
                dv.ShowErrorMessage = true;
                dv.ErrorTitle = "SheetLink";
                dv.ErrorMessage = "请输入数值。";
            }
        }
        catch
        {
        }
    }

    private static void WriteMetaSheet(IXLWorksheet sheet, WorkbookMetadata metadata, List<MetaRow> rows)
    {
        // The nine fixed Meta rows fill rows 1 to 9, and the collected records follow from row 10
        // in the order they were added.
        int r = 1;
        WriteMetaRow(sheet, r++, new MetaRow { Kind = "Meta", Key = "schemaVersion", Value = metadata.SchemaVersion });
        WriteMetaRow(sheet, r++, new MetaRow { Kind = "Meta", Key = "product", Value = metadata.Product });
        WriteMetaRow(sheet, r++, new MetaRow { Kind = "Meta", Key = "appVersion", Value = metadata.AppVersion });
        WriteMetaRow(sheet, r++, new MetaRow { Kind = "Meta", Key = "revitVersion", Value = metadata.RevitVersion });
        WriteMetaRow(sheet, r++, new MetaRow { Kind = "Meta", Key = "projectInfoUniqueId", Value = metadata.ProjectInfoUniqueId });
        WriteMetaRow(sheet, r++, new MetaRow { Kind = "Meta", Key = "documentPath", Value = metadata.DocumentPath });
        WriteMetaRow(sheet, r++, new MetaRow { Kind = "Meta", Key = "documentTitle", Value = metadata.DocumentTitle });
        // The round-trip "o" format with invariant culture keeps the timestamp parseable
        // regardless of the machine's locale.
        WriteMetaRow(sheet, r++, new MetaRow { Kind = "Meta", Key = "exportedAt", Value = metadata.ExportedAt.ToString("o", System.Globalization.CultureInfo.InvariantCulture) });
        WriteMetaRow(sheet, r++, new MetaRow { Kind = "Meta", Key = "exportId", Value = metadata.ExportId });

        foreach (var row in rows)
        {
            WriteMetaRow(sheet, r++, row);
        }

        // VeryHidden sheets cannot be unhidden from the spreadsheet's own user interface.
        sheet.Visibility = XLWorksheetVisibility.VeryHidden;
        try
        {
            sheet.Protect(XLSheetProtectionElements.SelectLockedCells);
        }
        catch
        {
        }
    }

    private static void WriteMetaRow(IXLWorksheet sheet, int row, MetaRow metaRow)
    {
        sheet.Cell(row, 1).Value = metaRow.Kind;
        sheet.Cell(row, 2).Value = metaRow.Sheet;
        sheet.Cell(row, 3).Value = metaRow.Key;
        sheet.Cell(row, 4).Value = metaRow.Value;
        sheet.Cell(row, 5).Value = metaRow.Info;
    }

    /// <summary>
    /// Writes a fixed text block into column A; rows 4 and 12 are left blank as spacers.
    /// </summary>
    private static void WriteInstructions(IXLWorksheet sheet, WorkbookMetadata metadata)
    {
        sheet.Cell(1, 1).Value = "SheetLink 导出工作簿";
        sheet.Cell(2, 1).Value = "模型：" + metadata.DocumentTitle;
        // This format string has no culture argument, so it uses the current culture's calendar
        // and separators.
        sheet.Cell(3, 1).Value = "导出时间：" + metadata.ExportedAt.ToString("yyyy-MM-dd HH:mm:ss");
        sheet.Cell(5, 1).Value = "编辑规则";
        sheet.Cell(6, 1).Value = "1. 只修改参数列的数据单元格；不要修改表头、隐藏列和 _SheetLink 工作表。";
        sheet.Cell(7, 1).Value = "2. 行可以任意排序；导入按 _UniqueId 匹配构件，不按行号。";
        sheet.Cell(8, 1).Value = "3. 留空表示：文本清空；数值/是否留空会被判为非法并跳过。";
        sheet.Cell(9, 1).Value = "4. 是/否列请使用下拉值 是 或 否。";
        sheet.Cell(10, 1).Value = "5. 数值使用项目显示单位；表头括号内是单位。";
        sheet.Cell(11, 1).Value = "6. 不要新增行来创建构件；SheetLink 只修改已有构件。";
        sheet.Cell(13, 1).Value = "导入后会在 Revit 中预览，确认后才写入。";
        // The app version and schema version are joined with an ideographic space (U+3000).
        sheet.Cell(14, 1).Value = "产品：SheetLink " + metadata.AppVersion + "\u3000格式版本：" + metadata.SchemaVersion;

        sheet.Cell(1, 1).Style.Font.Bold = true;
        sheet.Cell(1, 1).Style.Font.FontSize = 16;
        sheet.Cell(5, 1).Style.Font.Bold = true;
        sheet.Column(1).Width = 100;
        sheet.ShowGridLines = false;
        // Only the longer lines wrap within the 100-wide column; the title and heading rows are
        // excluded.
        foreach (var row in new[] { 6, 7, 8, 9, 10, 11, 13, 14 })
        {
            sheet.Cell(row, 1).Style.Alignment.WrapText = true;
        }
    }
}
