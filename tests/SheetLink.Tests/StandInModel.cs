/*
 * Test helpers: a small model built in the Revit stand-in (walls with a type, doors, windows), the
 * jobs run to completion the way PanelSession runs them, and the replies they send parsed as JSON.
 * Settings and logs go to a fresh folder per test run, and tests run one at a time because
 * PanelSession holds static state.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SheetLink.Core.Model;
using SheetLink.Interop;
using SheetLink.Jobs;
using SheetLink.RevitModel;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SheetLink.Tests;

internal sealed class StandInModel
{
    /// <summary>
    /// A fixed GUID lets tests build the SP: key of the shared 结构 parameter ahead of time.
    /// </summary>
    public static readonly Guid StructuralGuid = new("6f1c3b7e-2d4a-4c55-9e0b-1a2b3c4d5e6f");

    public Application App { get; } = new();
    public Document Doc { get; }
    public UIApplication UiApp { get; }
    public Category Walls { get; } = new(new ElementId(-2000011), "墙");
    public Category Doors { get; } = new(new ElementId(-2000023), "门");
    public Category Windows { get; } = new(new ElementId(-2000014), "窗");
    public ElementType WallType { get; }
    public ElementType DoorType { get; }
    public List<Element> WallList { get; } = new();
    /// <summary>
    /// A new temporary directory for each instance, so workbooks from different tests never
    /// collide.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("sheetlink-").FullName;

    /// <summary>
    /// Lengths are given in millimetres and stored in feet by dividing by 304.8; the windows get no
    /// parameters at all.
    /// </summary>
    public StandInModel(int walls = 3, int doors = 2, int windows = 0, string title = "Tower")
    {
        Doc = App.AddDocument(new Document(title, Path.Combine(Folder, title + ".rvt")));
        WallType = Doc.AddElement(new ElementType("常规 200", Walls));
        WallType.AddParameter(Parameter.Length("宽度", 200 / 304.8));
        WallType.AddParameter(Parameter.Text("类型注释", "原类型注释", BuiltInParameter.ALL_MODEL_TYPE_COMMENTS));
        DoorType = Doc.AddElement(new ElementType("单扇 900", Doors));
        DoorType.AddParameter(Parameter.Length("门宽", 900 / 304.8, BuiltInParameter.DOOR_WIDTH));
        for (int i = 1; i <= walls; i++) WallList.Add(AddWall("墙 " + i, i));
        for (int i = 1; i <= doors; i++)
        {
            var door = Doc.AddElement(new Element("门 " + i, Doors) { TypeId = DoorType.Id });
            door.AddParameter(Parameter.Text("注释", "门注释 " + i, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS));
        }
        for (int i = 1; i <= windows; i++) Doc.AddElement(new Element("窗 " + i, Windows));
        UiApp = new UIApplication(App);
    }

    /// <summary>
    /// The index gives each wall its own values: comment "注释 i", 序号 i and a base offset of i × 100
    /// mm; length is always 5000 mm and read-only.
    /// </summary>
    public Element AddWall(string name, int index, ElementId? groupId = null)
    {
        var wall = Doc.AddElement(new Element(name, Walls) { TypeId = WallType.Id, GroupId = groupId ?? ElementId.InvalidElementId });
        wall.AddParameter(Parameter.Text("注释", "注释 " + index, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS));
        wall.AddParameter(Parameter.Integer("序号", index));
        wall.AddParameter(Parameter.Length("底部偏移", index * 100 / 304.8, BuiltInParameter.WALL_BASE_OFFSET));
        wall.AddParameter(Parameter.YesNo("结构", false, shared: StructuralGuid));
        wall.AddParameter(Parameter.Length("长度", 5000 / 304.8, readOnly: true));
        wall.AddParameter(Parameter.Id("标高", new ElementId(311)));
        return wall;
    }

    /// <summary>在一个事务里改模型。</summary>
    public void Change(Action change)
    {
        // The changes are made inside a started transaction and then committed.
        using var tx = new Transaction(Doc, "test");
        tx.Start();
        change();
        tx.Commit();
    }

    /// <summary>
    /// Matches by display name and throws if the element has no such parameter.
    /// </summary>
    public static Parameter Param(Element element, string name) => element.Parameters.First(p => p.Definition.Name == name);

    /// <summary>
    /// Only walls and doors are scanned, so any windows are never in the catalog.
    /// </summary>
    public ParameterCatalog Scan(List<JsonElement>? replies = null)
    {
        var job = new ParameterScanJob(UiApp, new[] { Walls.Id.Value, Doors.Id.Value }, Collect(replies ?? new()));
        Run(job, UiApp);
        return job.Catalog;
    }

    /// <summary>扫描参数后导出所给的实例 / 类型参数键到 path，返回回复。</summary>
    public List<JsonElement> Export(string path, string[] instanceKeys, string[] typeKeys)
    {
        // The scan comes first because the export job needs its catalog.
        var catalog = Scan();
        var selection = new ExportSelection();
        selection.CategoryIds.UnionWith(new[] { Walls.Id.Value, Doors.Id.Value });
        selection.InstanceKeys.UnionWith(instanceKeys);
        selection.TypeKeys.UnionWith(typeKeys);
        var replies = new List<JsonElement>();
        Run(new ExportJob(UiApp, selection, path, catalog, Collect(replies)), UiApp);
        return replies;
    }

    /// <summary>
    /// The mismatch and two-way flags are passed as they are, so a blocked preview can be retried
    /// with one of them set.
    /// </summary>
    public List<JsonElement> Preview(string path, bool allowMismatch = false, bool allowTwoWay = false)
    {
        var replies = new List<JsonElement>();
        Run(new PreviewJob(UiApp, path, allowMismatch, allowTwoWay, Collect(replies)), UiApp);
        return replies;
    }

    /// <summary>按 PanelSession.HandleCommit 的方式，用会话里保存的预览建 CommitJob。</summary>
    public CommitJob CommitJob(string[] selectedIds, string[] unselectedIds, bool keepDefaults, List<JsonElement> replies)
        => new(UiApp, Session<MergePlan>("_previewPlan"), Session<ImportedWorkbook>("_previewWorkbook"), selectedIds, unselectedIds,
            keepDefaults, Session<List<NotExportedItem>>("_previewNotExported"), Session<bool>("_previewHasBaseline"), Collect(replies));

    /// <summary>
    /// Reads a private static field of PanelSession by name; a renamed field makes GetField return
    /// null and the test throws.
    /// </summary>
    public static T Session<T>(string field)
        => (T)typeof(PanelSession).GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    /// <summary>像计时器一样反复推进任务直到完成，返回推进次数。</summary>
    public static int Run(IJob job, UIApplication app)
    {
        // Stops after 1000 chunks even if the job never completes, so a stuck job shows up as
        // failed checks, not as a hang.
        int chunks = 0;
        while (!job.Completed && chunks < 1000)
        {
            job.ProcessChunk(app);
            chunks++;
        }
        return chunks;
    }

    /// <summary>
    /// Clone copies each element out of its parsed document, so it stays usable after the parse.
    /// </summary>
    public static Action<string> Collect(List<JsonElement> replies)
        => json => replies.Add(JsonDocument.Parse(json).RootElement.Clone());

    /// <summary>
    /// Throws if no reply has that type, which fails the test at the point where the reply was
    /// expected.
    /// </summary>
    public static JsonElement Last(List<JsonElement> replies, string type)
        => replies.Last(r => r.GetProperty("type").GetString() == type);
}

internal static class TestSetup
{
    /// <summary>
    /// Runs once when the test assembly loads, before any test reaches the settings or the log.
    /// </summary>
    [ModuleInitializer]
    internal static void IsolateSettings()
        => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("sheetlink-config-").FullName);
}
