/*
 * The export side on stand-in models: the category list, the parameter scan and its catalog, and
 * the export job with the workbook it writes, run the way PanelSession starts them.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using SheetLink.Jobs;
using SheetLink.RevitModel;
using Xunit;

namespace SheetLink.Tests;

public class ExportTests
{
    [Fact]
    public void CategoryScanJob_counts_model_elements_without_group_members_sorted_by_count_then_name()
    {
        var model = new StandInModel(walls: 4, doors: 2, windows: 2);
        // Group id 77 marks this wall as a group member, so the wall count must stay at 4 rather
        // than 5.
        model.AddWall("组内墙", 9, groupId: new ElementId(77));
        // An element in an annotation category, which the scan must leave out of the model
        // categories.
        model.Doc.AddElement(new Element("标记", new Category(new ElementId(-2005000), "标记", CategoryType.Annotation)));
        var replies = new List<JsonElement>();

        var job = new CategoryScanJob(StandInModel.Collect(replies));
        // This small model fits in one chunk, so a single call is enough for the job to report
        // Completed.
        job.ProcessChunk(model.UiApp);

        Assert.True(job.Completed);
        var reply = StandInModel.Last(replies, "categories");
        var categories = reply.GetProperty("categories").EnumerateArray()
            .Select(c => (c.GetProperty("name").GetString()!, c.GetProperty("count").GetInt32())).ToList();
        // Walls lead with 4; windows and doors tie at 2 and fall back to name order, which puts 窗
        // before 门.
        Assert.Equal(new[] { ("墙", 4), ("窗", 2), ("门", 2) }, categories);
        // 4 + 2 + 2 = 8, so neither the grouped wall nor the annotation element is counted in the
        // total either.
        Assert.Equal(8, reply.GetProperty("total").GetInt32());
    }

    /// <summary>
    /// Entries are looked up by selection key; the T: key is asserted to have Type scope, and the
    /// shared parameter's key carries its GUID in D format.
    /// </summary>
    [Fact]
    public void ParameterScanJob_lists_kinds_writability_and_categories_and_hands_the_catalog_to_the_session()
    {
        var model = new StandInModel();
        var replies = new List<JsonElement>();

        var catalog = model.Scan(replies);

        // The scan sends a progress reply before its parameters reply.
        Assert.Equal("jobProgress", replies[0].GetProperty("type").GetString());
        var reply = StandInModel.Last(replies, "parameters");
        var entries = reply.GetProperty("parameters").EnumerateArray().ToDictionary(p => p.GetProperty("selectionKey").GetString()!);
        string Kind(string key) => entries[key].GetProperty("kind").GetString()!;
        bool Writable(string key) => entries[key].GetProperty("writable").GetBoolean();
        Assert.Equal("Text", Kind("I:BIP:ALL_MODEL_INSTANCE_COMMENTS"));
        Assert.Equal("Integer", Kind("I:PARAM:序号"));
        Assert.Equal("Number", Kind("I:BIP:WALL_BASE_OFFSET"));
        // A length parameter is reported as Number with the document's display unit, which the
        // Units class defaults to millimetres.
        Assert.Equal("mm", entries["I:BIP:WALL_BASE_OFFSET"].GetProperty("unit").GetString());
        Assert.Equal("YesNo", Kind("I:SP:" + StandInModel.StructuralGuid.ToString("D")));
        Assert.Equal("Unsupported", Kind("I:PARAM:标高"));
        Assert.False(Writable("I:PARAM:标高"));
        Assert.False(Writable("I:PARAM:长度"));
        Assert.True(Writable("I:PARAM:序号"));
        Assert.Equal("Type", entries["T:BIP:ALL_MODEL_TYPE_COMMENTS"].GetProperty("scope").GetString());
        Assert.Equal(5, entries["I:BIP:ALL_MODEL_INSTANCE_COMMENTS"].GetProperty("count").GetInt32());

        var byCategory = reply.GetProperty("byCategory");
        // byCategory is keyed by the category id written as a decimal string, and each value lists
        // selection keys.
        var wallKeys = byCategory.GetProperty(model.Walls.Id.Value.ToString()).EnumerateArray().Select(k => k.GetString()).ToList();
        var doorKeys = byCategory.GetProperty(model.Doors.Id.Value.ToString()).EnumerateArray().Select(k => k.GetString()).ToList();
        Assert.Contains("T:BIP:ALL_MODEL_TYPE_COMMENTS", wallKeys);
        // 序号 appears for walls but not here, so keys are listed per category rather than merged
        // across all of them.
        Assert.DoesNotContain("I:PARAM:序号", doorKeys);
        Assert.Contains("T:BIP:DOOR_WIDTH", doorKeys);
        // The catalog returned by Scan must be the very object found under the session's _catalog
        // name, not a copy.
        Assert.Same(catalog, StandInModel.Session<ParameterCatalog>("_catalog"));
    }

    [Fact]
    public void ExportJob_writes_the_protected_workbook_in_chunks_with_typed_cells_and_meta_records()
    {
        var model = new StandInModel(walls: 205, doors: 3);
        // The grouped wall here and the link instance on the next line are both left out of the
        // export; together they give the warning's count of 2.
        model.AddWall("组内墙", 999, groupId: new ElementId(77));
        model.Doc.AddElement(new RevitLinkInstance("链接"));
        var path = Path.Combine(model.Folder, "export.xlsx");

        var replies = model.Export(path,
            ["BIP:ALL_MODEL_INSTANCE_COMMENTS", "PARAM:序号", "BIP:WALL_BASE_OFFSET", "SP:" + StandInModel.StructuralGuid.ToString("D")],
            ["BIP:ALL_MODEL_TYPE_COMMENTS", "BIP:DOOR_WIDTH"]);

        // Two progress replies mean the 208 exported elements were processed over two chunks.
        Assert.Equal(2, replies.Count(r => r.GetProperty("type").GetString() == "jobProgress"));
        var done = StandInModel.Last(replies, "exportDone");
        Assert.Equal(path, done.GetProperty("path").GetString());
        // 208 = 205 walls + 3 doors, without the grouped wall and the link instance.
        Assert.Equal(208, done.GetProperty("elementCount").GetInt32());
        Assert.Equal(2, done.GetProperty("typeCount").GetInt32());
        Assert.Equal(2, done.GetProperty("categoryCount").GetInt32());
        Assert.Equal("有 2 个构件/链接实例未导出，详见导入报告。", done.GetProperty("warnings")[0].GetString());

        using var workbook = new XLWorkbook(path);
        // The 说明 sheet comes first, then each category's instance sheet followed by its _类型 type
        // sheet, and the _SheetLink meta sheet last.
        Assert.Equal(new[] { "说明", "墙", "墙_类型", "门", "门_类型", "_SheetLink" }, workbook.Worksheets.Select(s => s.Name));
        // VeryHidden keeps the meta sheet out of Excel's Unhide list, so only code can show it
        // again.
        Assert.Equal(XLWorksheetVisibility.VeryHidden, workbook.Worksheet("_SheetLink").Visibility);
        Assert.True(workbook.Worksheet("墙").IsProtected);

        var walls = workbook.Worksheet("墙");
        var headers = walls.Row(1).CellsUsed().Select(c => c.GetString()).ToList();
        // Three fixed columns lead, then the instance keys in the order they were selected; the
        // length header carries its display unit.
        Assert.Equal(new[] { "_UniqueId", "_ElementId", "名称", "注释", "序号", "底部偏移（mm）", "结构" }, headers);
        var wall = model.WallList[1];
        var row = walls.RowsUsed().First(r => r.Cell(1).GetString() == wall.UniqueId);
        Assert.Equal(wall.Id.Value, row.Cell(2).GetValue<long>());
        Assert.Equal("注释 2", row.Cell(4).GetText());
        Assert.Equal(2, row.Cell(5).GetDouble());
        // Lengths are held in feet inside the document, so 200 mm is stored as 200 / 304.8 ft; the
        // 9-digit tolerance absorbs rounding from converting back.
        Assert.Equal(200, row.Cell(6).GetDouble(), 9);
        // The Yes/No value is written as the text 否 rather than as 0.
        Assert.Equal("否", row.Cell(7).GetText());
        Assert.Equal(205, workbook.Worksheet("墙_类型").Row(2).Cell(4).GetDouble());

        var meta = workbook.Worksheet("_SheetLink").RowsUsed().Select(r => (Kind: r.Cell(1).GetString(), Sheet: r.Cell(2).GetString(), Key: r.Cell(3).GetString(), Value: r.Cell(4).GetString())).ToList();
        Assert.Equal(model.Doc.ProjectInformation.UniqueId, meta.Single(m => m.Key == "projectInfoUniqueId").Value);
        // 210 baseline records = 208 instance rows + 2 type rows, one for each exported element.
        Assert.Equal(210, meta.Count(m => m.Kind == "Baseline"));
        // Each data sheet is recorded with its scope, in workbook order.
        Assert.Equal(new[] { "墙:Instance", "墙_类型:Type", "门:Instance", "门_类型:Type" }, meta.Where(m => m.Kind == "Sheet").Select(m => m.Sheet + ":" + m.Value));
        Assert.Equal(7, meta.Count(m => m.Kind == "Header" && m.Sheet == "墙"));
        var baseline = JsonSerializer.Deserialize<Dictionary<string, string>>(meta.Single(m => m.Kind == "Baseline" && m.Key == wall.UniqueId).Value)!;
        // The baseline keeps the displayed millimetre value, 200, not the internal value in feet.
        Assert.Equal("200", baseline["BIP:WALL_BASE_OFFSET"]);
    }

    [Fact]
    public void ExportJob_cancelled_replies_exportCancelled_and_writes_no_file()
    {
        var model = new StandInModel(walls: 250);
        var catalog = model.Scan();
        var selection = new ExportSelection();
        selection.CategoryIds.Add(model.Walls.Id.Value);
        selection.InstanceKeys.Add("PARAM:序号");
        var path = Path.Combine(model.Folder, "cancelled.xlsx");
        var replies = new List<JsonElement>();
        var job = new ExportJob(model.UiApp, selection, path, catalog, StandInModel.Collect(replies));

        // The first chunk starts the export; the flag set next is only seen by the following call,
        // which ends the job as cancelled.
        job.ProcessChunk(model.UiApp);
        job.CancelRequested = true;
        job.ProcessChunk(model.UiApp);

        Assert.True(job.Completed);
        Assert.Equal("exportCancelled", replies.Last().GetProperty("type").GetString());
        // No workbook is left at the path after cancelling.
        Assert.False(File.Exists(path));
    }
}
