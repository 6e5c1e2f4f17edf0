/*
 * The import side on stand-in models: export, edit the saved workbook with ClosedXML, change the
 * model, then preview and commit through PreviewJob and CommitJob as PanelSession runs them; plus
 * the blocked previews and the reader's warnings.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ClosedXML.Excel;
using SheetLink.Core.Model;
using SheetLink.Core.Workbook;
using Xunit;

namespace SheetLink.Tests;

/// <summary>
/// Runs the import pipeline end to end against StandInModel. Each test exports a fresh model,
/// rewrites cells in the saved workbook, may change the model inside a transaction, and then checks
/// the JSON replies of the preview and commit jobs. Cells are found by header text and UniqueId,
/// not by position. The commit test needs a preview to run first, because CommitJob is built from
/// the plan, workbook and baseline flag that PanelSession keeps in static fields after a preview.
/// The expected decisions follow from which side changed: Excel only gives Write, both sides
/// differently gives Conflict, unparseable text gives Invalid, a read-only parameter gives Skip,
/// and both sides agreeing gives no plan.
/// </summary>
public class ImportTests
{
    /// <summary>
    /// Export keys, one for each prefix form the scan produces; the structural key is built from
    /// the shared GUID in hyphenated "D" form, and 长度 is read-only on every wall, which is why
    /// editing it can only be skipped.
    /// </summary>
    private static readonly string[] InstanceKeys = ["BIP:ALL_MODEL_INSTANCE_COMMENTS", "PARAM:序号", "BIP:WALL_BASE_OFFSET", "SP:" + StandInModel.StructuralGuid.ToString("D"), "PARAM:长度"];
    /// <summary>
    /// Type-level keys, which give the wall and door type sheets such as 墙_类型.
    /// </summary>
    private static readonly string[] TypeKeys = ["BIP:ALL_MODEL_TYPE_COMMENTS", "BIP:DOOR_WIDTH"];

    /// <summary>
    /// The optional callback runs before the export, so elements it adds get rows in the workbook;
    /// returning the model lets a test edit the workbook and then preview against the same
    /// document.
    /// </summary>
    private static (StandInModel Model, string Path) Exported(Action<StandInModel>? before = null)
    {
        var model = new StandInModel();
        before?.Invoke(model);
        // The name follows the document title, and the import report is later expected in this
        // folder with the prefix Tower_SheetLink_导入报告_.
        var path = Path.Combine(model.Folder, "Tower_SheetLink.xlsx");
        model.Export(path, InstanceKeys, TypeKeys);
        return (model, path);
    }

    /// <summary>
    /// Opens the workbook already on disk, applies the edits and saves it back to the same path, so
    /// the next preview reads the changed file.
    /// </summary>
    private static void Edit(string path, Action<XLWorkbook> edit)
    {
        using var workbook = new XLWorkbook(path);
        edit(workbook);
        workbook.Save();
    }

    /// <summary>
    /// The header must match row 1 exactly, including unit suffixes such as （mm）, and the row is
    /// matched by UniqueId in column 1; First throws if either is missing, so a misspelt header
    /// fails the test at once.
    /// </summary>
    private static IXLCell Cell(XLWorkbook workbook, string sheet, Element element, string header)
    {
        var worksheet = workbook.Worksheet(sheet);
        int column = worksheet.Row(1).CellsUsed().First(c => c.GetString() == header).Address.ColumnNumber;
        return worksheet.RowsUsed().First(r => r.Cell(1).GetString() == element.UniqueId).Cell(column);
    }

    /// <summary>导出后同时改 Excel 与模型，得到每种决定各至少一条。</summary>
    private static (StandInModel Model, string Path) EditedBothWays()
    {
        // No before-callback is passed, so the workbook holds the three default walls and the two
        // doors.
        var (model, path) = Exported();
        var (w1, w2, w3) = (model.WallList[0], model.WallList[1], model.WallList[2]);
        var door = new FilteredElementCollector(model.Doc).WhereElementIsNotElementType().First(e => e.Name == "门 1");
        Edit(path, wb =>
        {
            // Wall 1 gets four Excel-only edits, which later become the four instance writes that
            // are safe by default.
            Cell(wb, "墙", w1, "注释").Value = "新注释";
            Cell(wb, "墙", w1, "序号").Value = 42;
            Cell(wb, "墙", w1, "底部偏移（mm）").Value = 1500;
            Cell(wb, "墙", w1, "结构").Value = "是";
            // Wall 2's comment is changed differently on each side below, which makes a Conflict;
            // its 序号 gets text that cannot become an integer, which makes it Invalid.
            Cell(wb, "墙", w2, "注释").Value = "Excel 改";
            Cell(wb, "墙", w2, "序号").Value = "abc";
            // Length is read-only, so this edit is skipped; 结构 is set to yes in both Excel and the
            // model, so the two sides agree and no plan is made.
            Cell(wb, "墙", w3, "长度（mm）").Value = 6000;
            Cell(wb, "墙", w3, "结构").Value = "是";
            Cell(wb, "墙_类型", model.WallType, "类型注释").Value = "新类型注释";
            // This door is deleted from the model below, so its edited row has no element to write
            // to.
            Cell(wb, "门", door, "注释").Value = "改了已删的门";
        });
        // The model is changed after the export, so the baseline saved in the workbook no longer
        // matches the current values.
        model.Change(() =>
        {
            StandInModel.Param(w2, "注释").Set("模型改");
            StandInModel.Param(w3, "结构").Set(1);
            model.Doc.Delete(door.Id);
        });
        return (model, path);
    }

    /// <summary>
    /// Checks one preview reply for every kind of decision made from a single workbook.
    /// </summary>
    [Fact]
    public void Preview_of_an_edited_workbook_gives_write_unchanged_conflict_invalid_and_skip_plans()
    {
        var (model, path) = EditedBothWays();

        var done = StandInModel.Last(model.Preview(path), "previewDone");

        // A workbook with its baseline intact is previewed three-way, not two-way.
        Assert.False(done.GetProperty("twoWay").GetBoolean());
        var plans = done.GetProperty("plans").EnumerateArray().ToList();
        // Single makes the test fail if any element and parameter pair has more than one plan.
        JsonElement Plan(Element element, string parameter) => plans.Single(p => p.GetProperty("uniqueId").GetString() == element.UniqueId && p.GetProperty("parameterName").GetString() == parameter);
        string Decision(Element element, string parameter) => Plan(element, parameter).GetProperty("decision").GetString()!;
        var (w1, w2, w3) = (model.WallList[0], model.WallList[1], model.WallList[2]);
        Assert.Equal("Write", Decision(w1, "注释"));
        Assert.True(Plan(w1, "注释").GetProperty("defaultSelected").GetBoolean());
        // Values are reported in millimetres: 1500 as typed in Excel, and 100 because wall 1's
        // base offset was built as 1 × 100 / 304.8 feet.
        Assert.Equal("1500", Plan(w1, "底部偏移").GetProperty("proposedValue").GetString());
        Assert.Equal("100", Plan(w1, "底部偏移").GetProperty("currentValue").GetString());
        Assert.Equal("Conflict", Decision(w2, "注释"));
        Assert.Equal("模型改", Plan(w2, "注释").GetProperty("currentValue").GetString());
        Assert.Equal("Invalid", Decision(w2, "序号"));
        Assert.Equal("Skip", Decision(w3, "长度"));
        Assert.DoesNotContain(plans, p => p.GetProperty("uniqueId").GetString() == w3.UniqueId && p.GetProperty("parameterName").GetString() == "结构");
        var typePlan = Plan(model.WallType, "类型注释");
        Assert.Equal("Write", typePlan.GetProperty("decision").GetString());
        Assert.True(typePlan.GetProperty("isType").GetBoolean());
        // All three walls share WallType, so a type write touches 3 instances.
        Assert.Equal(3, typePlan.GetProperty("affectedInstances").GetInt32());
        Assert.Equal("模型中找不到该构件", plans.Single(p => p.GetProperty("elementName").GetString() == "门 1").GetProperty("reason").GetString());
        Assert.Contains(done.GetProperty("warnings").EnumerateArray(), w => w.GetString()!.Contains("找不到对应的构件"));

        var summary = done.GetProperty("summary");
        // Five safe writes: wall 1's comment, 序号, base offset and 结构, plus the wall type comment;
        // the one conflict is wall 2's comment.
        Assert.Equal(5, summary.GetProperty("safeWrites").GetInt32());
        Assert.Equal(1, summary.GetProperty("conflictWrites").GetInt32());
        Assert.Equal(5, summary.GetProperty("elementCount").GetInt32());
        Assert.Equal(2, summary.GetProperty("typeCount").GetInt32());
        Assert.Equal(2, summary.GetProperty("willChangeElements").GetInt32());
        Assert.Equal(2, summary.GetProperty("skippedElements").GetInt32());
        Assert.Equal(2, summary.GetProperty("unchangedElements").GetInt32());
    }

    /// <summary>
    /// Commits twice: first after the active document is switched, then normally with a write that
    /// must fail.
    /// </summary>
    [Fact]
    public void Commit_writes_only_selected_safe_plans_in_one_transaction_and_writes_the_report()
    {
        var (model, path) = EditedBothWays();
        // The preview leaves its plan in PanelSession's static fields, and CommitJob reads it from
        // there.
        model.Preview(path);
        var plan = StandInModel.Session<MergePlan>("_previewPlan");
        string typeChange = plan.Plans.Single(p => p.IsType && p.ParameterName == "类型注释").ChangeId;
        var w1 = model.WallList[0];
        var replies = new List<JsonElement>();

        // The job is built while the model's document is active, then a different document is made
        // active before its first chunk, so the job must stop without writing.
        var other = model.App.AddDocument(new Document("Other"));
        var switched = model.CommitJob([typeChange], [typeChange], keepDefaults: true, replies);
        model.UiApp.ActiveUIDocument = new UIDocument(other);
        switched.ProcessChunk(model.UiApp);
        Assert.Equal("写入前文档已关闭或切换，未写入任何内容。", replies.Single().GetProperty("message").GetString());
        Assert.Equal("注释 1", StandInModel.Param(w1, "注释").AsString());

        model.UiApp.ActiveUIDocument = new UIDocument(model.Doc);
        // Making 序号 read-only after the preview turns one planned write into a failure.
        StandInModel.Param(w1, "序号").IsReadOnly = true;
        // The type change is passed as both selected and unselected, and the checks below show it
        // stays unwritten and is reported as not ticked; keepDefaults lets the default-selected
        // writes go through.
        StandInModel.Run(model.CommitJob([typeChange], [typeChange], keepDefaults: true, replies), model.UiApp);

        Assert.Equal("新注释", StandInModel.Param(w1, "注释").AsString());
        // 1500 mm is stored in feet, 1500 / 304.8, and compared to 9 decimal places.
        Assert.Equal(1500 / 304.8, StandInModel.Param(w1, "底部偏移").AsDouble(), 9);
        Assert.Equal(1, StandInModel.Param(w1, "结构").AsInteger());
        Assert.Equal("原类型注释", StandInModel.Param(model.WallType, "类型注释").AsString());
        Assert.Equal("模型改", StandInModel.Param(model.WallList[1], "注释").AsString());
        var done = StandInModel.Last(replies, "commitDone");
        // Three written (wall 1's comment, base offset and 结构) and one failed (the read-only 序号).
        Assert.Equal(3, done.GetProperty("summary").GetProperty("writtenParams").GetInt32());
        Assert.Equal(1, done.GetProperty("summary").GetProperty("failedParams").GetInt32());

        var reportPath = done.GetProperty("reportPath").GetString()!;
        Assert.Equal(model.Folder, Path.GetDirectoryName(reportPath));
        Assert.StartsWith("Tower_SheetLink_导入报告_", Path.GetFileName(reportPath));
        using var report = new XLWorkbook(reportPath);
        Assert.Equal(new[] { "汇总", "明细", "参数明细", "类型变更", "未导出", "警告" }, report.Worksheets.Select(s => s.Name));
        // Keys are UniqueId|parameter from columns 3 and 4, with the status in column 5;
        // ToDictionary throws if a pair appears twice.
        var statuses = report.Worksheet("参数明细").RowsUsed().Skip(1)
            .ToDictionary(r => r.Cell(3).GetString() + "|" + r.Cell(4).GetString(), r => r.Cell(5).GetString());
        Assert.Equal("已写入", statuses[w1.UniqueId + "|注释"]);
        Assert.Equal("写入失败", statuses[w1.UniqueId + "|序号"]);
        Assert.Equal("未勾选", statuses[model.WallType.UniqueId + "|类型注释"]);
        Assert.Equal("冲突跳过", statuses[model.WallList[1].UniqueId + "|注释"]);
        // The element-level row reports failure as soon as one of its parameters failed, even
        // though three others were written.
        Assert.Equal("写入失败", report.Worksheet("明细").RowsUsed().First(r => r.Cell(3).GetString() == w1.UniqueId).Cell(5).GetString());
        // A finished commit clears the saved preview, so the same plan cannot be committed twice.
        Assert.Null(StandInModel.Session<MergePlan?>("_previewPlan"));
    }

    [Fact]
    public void Preview_is_blocked_for_another_model_a_missing_baseline_or_a_workbook_it_cannot_use()
    {
        // 墙 4 has none of the exported instance parameters, so its cells stay blank.
        var (model, path) = Exported(m => m.Doc.AddElement(new Element("墙 4", m.Walls) { TypeId = m.WallType.Id }));
        // A single edit, so that any plan seen later in the two-way preview can only come from
        // this cell.
        Edit(path, wb => Cell(wb, "墙", model.WallList[0], "注释").Value = "新注释");

        // A second StandInModel has its own document, so the fingerprint stored in the workbook
        // does not match it.
        var elsewhere = new StandInModel();
        var blocked = StandInModel.Last(elsewhere.Preview(path), "previewBlocked");
        Assert.Equal("model", blocked.GetProperty("reason").GetString());
        Assert.Equal(model.Doc.ProjectInformation.UniqueId, blocked.GetProperty("workbook").GetProperty("projectInfoUniqueId").GetString());
        // With allowMismatch the same preview completes and records in its warnings that the user
        // chose to go on.
        var allowed = StandInModel.Last(elsewhere.Preview(path, allowMismatch: true), "previewDone");
        Assert.Contains("已忽略模型指纹不一致，按用户确认继续。", allowed.GetProperty("warnings").EnumerateArray().Select(w => w.GetString()));

        // Deleting the Baseline rows of _SheetLink leaves nothing to compare against, so the
        // preview offers two-way mode instead.
        Edit(path, wb => wb.Worksheet("_SheetLink").RowsUsed(r => r.Cell(1).GetString() == "Baseline").Delete());
        blocked = StandInModel.Last(model.Preview(path), "previewBlocked");
        Assert.Equal("baseline", blocked.GetProperty("reason").GetString());
        Assert.True(blocked.GetProperty("canUseTwoWay").GetBoolean());
        var twoWay = StandInModel.Last(model.Preview(path, allowTwoWay: true), "previewDone");
        Assert.True(twoWay.GetProperty("twoWay").GetBoolean());
        // The blank cells of 墙 4 give no plans, so the only plan is wall 1's edited comment;
        // without a baseline it is not ticked by default.
        var write = twoWay.GetProperty("plans").EnumerateArray().Single();
        Assert.Equal("Write", write.GetProperty("decision").GetString());
        Assert.False(write.GetProperty("defaultSelected").GetBoolean());

        // Without the Meta rows the workbook cannot be used, even with two-way allowed.
        Edit(path, wb => wb.Worksheet("_SheetLink").RowsUsed(r => r.Cell(1).GetString() == "Meta").Delete());
        Assert.Equal("workbook", StandInModel.Last(model.Preview(path, allowTwoWay: true), "previewBlocked").GetProperty("reason").GetString());

        var notXlsx = Path.Combine(model.Folder, "notes.xlsx");
        // A text file with an .xlsx extension fails while being read and comes back as an error
        // reply, not as a blocked preview.
        File.WriteAllText(notXlsx, "不是工作簿");
        Assert.StartsWith("无法读取工作簿：", StandInModel.Last(model.Preview(notXlsx), "error").GetProperty("message").GetString());

        var plain = Path.Combine(model.Folder, "plain.xlsx");
        // A real workbook that lacks the _SheetLink sheet is blocked as an unusable workbook.
        using (var workbook = new XLWorkbook())
        {
            workbook.AddWorksheet("Sheet1").Cell(1, 1).Value = "x";
            workbook.SaveAs(plain);
        }
        Assert.Equal("workbook", StandInModel.Last(model.Preview(plain), "previewBlocked").GetProperty("reason").GetString());
    }

    /// <summary>
    /// Calls WorkbookReader directly to check that columns are matched by header and that damaged
    /// rows raise warnings.
    /// </summary>
    [Fact]
    public void WorkbookReader_finds_moved_columns_and_warns_of_rows_without_id_duplicates_and_lost_headers()
    {
        var (model, path) = Exported();
        var w1 = model.WallList[0];
        Edit(path, wb =>
        {
            var walls = wb.Worksheet("墙");
            // Swap the 注释 and 底部偏移 columns, header and values together.
            walls.Column(4).InsertColumnsBefore(1);
            walls.Column(7).CopyTo(walls.Column(4));
            walls.Column(7).Delete();
            // Renames the header now in column 6, so the reader cannot find 序号 and drops that
            // parameter.
            walls.Cell(1, 6).Value = "编号";
            int last = walls.LastRowUsed()!.RowNumber();
            // Copying row 2 below the data gives a second row with the same UniqueId; the next row
            // has a value but no id.
            walls.Row(2).CopyTo(walls.Row(last + 1));
            walls.Cell(last + 2, 5).Value = "没有 UniqueId 的新行";
        });

        var workbook = WorkbookReader.Read(path);

        var sheet = workbook.Sheets.Single(s => s.SheetName == "墙");
        var row = sheet.Rows.Single(r => r.UniqueId == w1.UniqueId);
        // Both values match the export even though their columns were swapped, because columns are
        // matched by header text.
        Assert.Equal("100", row.Values["BIP:WALL_BASE_OFFSET"]);
        Assert.Equal("注释 1", row.Values["BIP:ALL_MODEL_INSTANCE_COMMENTS"]);
        Assert.DoesNotContain(sheet.Parameters, p => p.Key == "PARAM:序号");
        // Only the three original walls are kept; the duplicate row and the row without an id are
        // not counted.
        Assert.Equal(3, sheet.Rows.Count);
        Assert.Contains(workbook.Warnings, w => w.Contains("找不到列「序号」"));
        Assert.Contains(workbook.Warnings, w => w.Contains("UniqueId 重复"));
        Assert.Contains(workbook.Warnings, w => w.Contains("没有 UniqueId"));
        Assert.True(workbook.HasBaseline);
        Assert.Empty(workbook.FatalErrors);
    }
}
