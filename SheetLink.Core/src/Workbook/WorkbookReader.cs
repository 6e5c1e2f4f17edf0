/*
 * Reads an edited SheetLink workbook back. The very hidden "_SheetLink" sheet gives the metadata,
 * the data sheets with their category and scope, each sheet's columns (by header text, so moved
 * columns still read) and each row's baseline. Each data row becomes an ImportedRow whose values
 * are normalized per kind the same way WorkbookWriter normalized the baseline; text that its kind
 * can't take is kept as typed for the merge to judge. Problems that still leave the rest readable
 * become warnings; a workbook that isn't SheetLink's, or whose baseline can't be parsed, gets a
 * fatal error.
 */
using System.Globalization;
using System.Text.Json;
using ClosedXML.Excel;
using SheetLink.Core.Merge;
using SheetLink.Core.Model;

namespace SheetLink.Core.Workbook;

/// <summary>读取导出后被编辑过的 SheetLink 工作簿。</summary>
public static class WorkbookReader
{
    private const string MetaSheetName = "_SheetLink";

    /// <summary>读取工作簿；文件不是可读的 xlsx 时抛出异常。</summary>
    public static ImportedWorkbook Read(string path)
    {
        // The workbook is disposed when Read returns, so every cell must be read before then; the
        // sheets and rows built here hold only copied strings.
        using var workbook = new XLWorkbook(path);
        // Only the workbook's Meta rows tell the product, versions, export id and time.
        var result = new ImportedWorkbook
        {
            SourcePath = path,
            Metadata = { Product = string.Empty, SchemaVersion = string.Empty, AppVersion = string.Empty, ExportId = string.Empty, ExportedAt = DateTime.MinValue }
        };

        if (!workbook.TryGetWorksheet(MetaSheetName, out var meta))
        {
            result.FatalErrors.Add("工作簿缺少 _SheetLink 元数据工作表，不是 SheetLink 导出的工作簿，或已被修改。");
            return result;
        }

        // Sheet rows give (sheet name, category from column 3, scope from column 4); Header rows
        // per sheet give (parameter key, header text, column 5 info JSON); Baseline rows are keyed
        // by sheet name and UniqueId joined with a newline, e.g. sheet 墙 and id abc give "墙\nabc",
        // the same key ReadSheet looks up.
        var sheets = new List<(string Sheet, string Category, string Scope)>();
        var headers = new Dictionary<string, List<(string Key, string Header, string Info)>>(StringComparer.OrdinalIgnoreCase);
        var baselines = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        bool baselineBroken = false;
        // An empty meta sheet gives no last row, so the loop is skipped and the product check
        // below fails.
        int lastRow = meta.LastRowUsed()?.RowNumber() ?? 0;
        for (int r = 1; r <= lastRow; r++)
        {
            string kind = meta.Cell(r, 1).GetString();
            string sheet = meta.Cell(r, 2).GetString();
            string key = meta.Cell(r, 3).GetString();
            string value = meta.Cell(r, 4).GetString();
            // Rows of any other kind are ignored. The product check runs after the loop, so Meta
            // rows may sit anywhere in the sheet.
            switch (kind)
            {
                case "Meta":
                    ReadMeta(result.Metadata, key, value);
                    break;
                case "Sheet":
                    sheets.Add((sheet, key, value));
                    break;
                case "Header":
                    if (!headers.TryGetValue(sheet, out var list)) headers[sheet] = list = [];
                    list.Add((key, value, meta.Cell(r, 5).GetString()));
                    break;
                case "Baseline":
                    // Any Baseline row marks the workbook as having a baseline, even one whose
                    // JSON fails to parse.
                    result.HasBaseline = true;
                    try
                    {
                        // JSON that parses to null is treated as broken too. A repeated sheet and
                        // UniqueId pair keeps the later row.
                        baselines[sheet + "\n" + key] = JsonSerializer.Deserialize<Dictionary<string, string>>(value) ?? throw new JsonException();
                    }
                    catch (JsonException)
                    {
                        baselineBroken = true;
                    }
                    break;
            }
        }

        // Both values are compared exactly; a missing Meta row leaves them empty, which fails
        // here.
        if (result.Metadata.Product != "SheetLink" || result.Metadata.SchemaVersion != "1")
        {
            result.FatalErrors.Add($"无法识别的工作簿格式（产品 {result.Metadata.Product}，格式版本 {result.Metadata.SchemaVersion}）。");
            return result;
        }

        // Unlike the format check, a broken baseline does not stop reading: the data sheets are
        // still read so the caller can fall back to a two-way comparison.
        if (baselineBroken)
        {
            result.FatalErrors.Add("_SheetLink 中的导出基线已损坏，无法解析。");
        }

        foreach (var (sheetName, category, scope) in sheets)
        {
            if (!workbook.TryGetWorksheet(sheetName, out var worksheet))
            {
                result.Warnings.Add($"找不到工作表「{sheetName}」，已跳过。");
                continue;
            }

            var sheet = new ImportedSheet
            {
                SheetName = sheetName,
                CategoryName = category,
                Scope = scope == nameof(ParameterScope.Type) ? ParameterScope.Type : ParameterScope.Instance
            };
            // A sheet with no Header rows gets an empty list, finds no UniqueId column and is
            // still added below, with no rows.
            ReadSheet(worksheet, sheet, headers.GetValueOrDefault(sheetName) ?? [], baselines, result);
            result.Sheets.Add(sheet);
        }

        // The data sheets read, so a missing or broken baseline still allows a two-way comparison.
        result.CanUseTwoWay = baselineBroken || !result.HasBaseline;
        return result;
    }

    private static void ReadMeta(WorkbookMetadata metadata, string key, string value)
    {
        switch (key)
        {
            // Keys are matched case-sensitively and unknown keys are ignored, so the defaults set
            // in Read stay.
            case "schemaVersion": metadata.SchemaVersion = value; break;
            case "product": metadata.Product = value; break;
            case "appVersion": metadata.AppVersion = value; break;
            case "revitVersion": metadata.RevitVersion = value; break;
            case "projectInfoUniqueId": metadata.ProjectInfoUniqueId = value; break;
            case "documentPath": metadata.DocumentPath = value; break;
            case "documentTitle": metadata.DocumentTitle = value; break;
            case "exportId": metadata.ExportId = value; break;
            case "exportedAt":
                // RoundtripKind keeps a trailing Z as UTC; text that does not parse leaves
                // ExportedAt at DateTime.MinValue.
                if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at))
                    metadata.ExportedAt = at;
                break;
        }
    }

    private static void ReadSheet(
        IXLWorksheet worksheet,
        ImportedSheet sheet,
        List<(string Key, string Header, string Info)> headers,
        Dictionary<string, Dictionary<string, string>> baselines,
        ImportedWorkbook result)
    {
        // Columns are found by their header text in row 1, so a moved column still reads.
        var columnByHeader = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        int lastColumn = worksheet.LastColumnUsed()?.ColumnNumber() ?? 0;
        for (int c = 1; c <= lastColumn; c++)
        {
            // Headers are trimmed, and when two columns share a header the leftmost one wins.
            columnByHeader.TryAdd(worksheet.Cell(1, c).GetString().Trim(), c);
        }

        int uidColumn = 0, idColumn = 0, nameColumn = 0;
        var columns = new List<(ParameterDefinition Definition, int Column)>();
        foreach (var (key, header, info) in headers)
        {
            // The identity columns go through this lookup too, so a renamed UniqueId header ends
            // with the sheet skipped below.
            if (!columnByHeader.TryGetValue(header, out int column))
            {
                result.Warnings.Add($"工作表「{sheet.SheetName}」第 1 行找不到列「{header}」，该列已忽略。");
                continue;
            }

            switch (key)
            {
                // Instance and type sheets use different identity keys but fill the same three
                // columns; continue here goes to the next header, not out of the switch.
                case "__meta:uniqueId" or "__meta:typeUniqueId": uidColumn = column; continue;
                case "__meta:elementId" or "__meta:typeId": idColumn = column; continue;
                case "__meta:name" or "__meta:typeName": nameColumn = column; continue;
            }
            // Any other reserved key is neither an identity column nor a parameter.
            if (key.StartsWith("__meta:", StringComparison.Ordinal)) continue;

            ParameterDefinition definition;
            try
            {
                definition = SheetLinkSchema.ParseHeaderInfo(info);
            }
            catch (JsonException)
            {
                result.Warnings.Add($"工作表「{sheet.SheetName}」的列「{header}」信息无法解析，该列已忽略。");
                continue;
            }
            // The key and header from the meta row replace whatever the info JSON held, so lookups
            // use the names the sheet was written with.
            definition.Key = key;
            definition.Header = header;
            sheet.Parameters.Add(definition);
            columns.Add((definition, column));
        }

        if (uidColumn == 0)
        {
            result.Warnings.Add($"工作表「{sheet.SheetName}」缺少 UniqueId 列，已跳过。");
            return;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int lastRow = worksheet.LastRowUsed()?.RowNumber() ?? 0;
        // Row 1 holds the headers; data starts at row 2.
        for (int r = 2; r <= lastRow; r++)
        {
            var row = new ImportedRow
            {
                UniqueId = worksheet.Cell(r, uidColumn).GetString().Trim(),
                Name = nameColumn > 0 ? worksheet.Cell(r, nameColumn).GetString() : string.Empty
            };
            // Reading the id as an Integer-kind cell turns a number cell such as 123 into "123"
            // before parsing; text that does not parse leaves ElementId unset.
            if (idColumn > 0 && long.TryParse(CellText(worksheet.Cell(r, idColumn), ParameterKind.Integer), NumberStyles.Integer, CultureInfo.InvariantCulture, out long id))
                row.ElementId = id;
            foreach (var (definition, column) in columns)
            {
                // Every parameter column gets an entry, an empty string for a blank cell, so the
                // merge sees a blank cell as a value to compare.
                row.Values[definition.Key] = CellText(worksheet.Cell(r, column), definition.Kind);
            }

            if (row.UniqueId.Length == 0)
            {
                // Rows with no UniqueId and all parameter cells blank are dropped without a
                // warning; the name cell is not checked.
                if (row.Values.Values.Any(v => v.Length > 0))
                    result.Warnings.Add($"工作表「{sheet.SheetName}」第 {r} 行没有 UniqueId：新增行不会创建构件，已忽略。");
                continue;
            }

            // The first row with a UniqueId wins, compared case-insensitively.
            if (!seen.Add(row.UniqueId))
            {
                result.Warnings.Add($"工作表「{sheet.SheetName}」第 {r} 行与前面的行 UniqueId 重复，已忽略。");
                continue;
            }

            // The baseline is copied into a case-insensitive dictionary. BaselineMissing is true
            // only when the workbook has baselines but none for this row, which makes MergeEngine
            // compare that row two ways.
            if (baselines.TryGetValue(sheet.SheetName + "\n" + row.UniqueId, out var baseline))
                row.BaselineValues = new Dictionary<string, string>(baseline, StringComparer.OrdinalIgnoreCase);
            else
                row.BaselineMissing = result.HasBaseline;

            sheet.Rows.Add(row);
        }
    }

    /// <summary>按参数类型把单元格读成规范化文本；类型不接受的内容保留原样，空单元格为空串。</summary>
    private static string CellText(IXLCell cell, ParameterKind kind)
    {
        var value = cell.Value;
        if (value.IsBlank) return string.Empty;
        // Number cells go through FormatNumber, e.g. 1/3 becomes 0.333333333333; a boolean cell
        // becomes TRUE or FALSE, which Normalize turns into 是 or 否 for a YesNo parameter but
        // leaves as is for text; other cell types fall back to GetString.
        string text = value.IsNumber ? ValueCodec.FormatNumber(value.GetNumber())
            : value.IsBoolean ? (value.GetBoolean() ? "TRUE" : "FALSE")
            : value.IsText ? value.GetText() : cell.GetString();
        // Normalization matches how the baseline was written, e.g. an Integer cell typed as " 12 "
        // becomes 12, while text no kind accepts stays as typed for MergeEngine to mark invalid.
        return ValueCodec.Normalize(kind, text);
    }
}
