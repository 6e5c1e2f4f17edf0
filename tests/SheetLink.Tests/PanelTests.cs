/*
 * The panel's entry points that run without WPF: App.OnStartup, Command.Execute with no document,
 * PanelSession.HandleInbound, and the requests that PanelSession.Dispatch answers in the same
 * callback (context, selection, settings, recent files, opening a path), routed through Dispatch
 * itself with the panel bound to the stand-in model's document.
 */
using System.Reflection;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SheetLink.Interop;
using SheetLink.Storage;
using Xunit;

namespace SheetLink.Tests;

/// <summary>
/// Calls the panel's entry points without a UI and checks the JSON they send back. HandleInbound is
/// called with real message strings, and Dispatch is reached through reflection after the private
/// bound-document title has been set to the model's title, so the panel behaves as if it were
/// opened on that document. Because that title and the request queue are static, each test leaves
/// state behind, and the tests run one at a time.
/// </summary>
public class PanelTests
{
    /// <summary>
    /// Only replies sent during the call show up at once; a request that is queued for the Revit
    /// callback answers later into this same list.
    /// </summary>
    private static List<JsonElement> Inbound(string json)
    {
        var replies = new List<JsonElement>();
        PanelSession.HandleInbound(json, StandInModel.Collect(replies));
        return replies;
    }

    /// <summary>面板绑定到 model 的文档后，经 PanelSession.Dispatch 处理一条请求。</summary>
    private static JsonElement Dispatch(StandInModel model, string action, object payload)
    {
        // Dispatch checks requests against this static title; without it every document request
        // would look like a document mismatch.
        typeof(PanelSession).GetField("_boundDocTitle", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, model.Doc.Title);
        var replies = new List<JsonElement>();
        var request = new PanelRequest(action, JsonSerializer.SerializeToElement(payload), StandInModel.Collect(replies));
        typeof(PanelSession).GetMethod("Dispatch", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [model.UiApp, request]);
        // Single requires each request here to get exactly one reply.
        return replies.Single();
    }

    [Fact]
    public void App_OnStartup_prepares_the_settings_folder_and_logs_the_start()
    {
        var result = new App().OnStartup(new UIControlledApplication());

        Assert.Equal(Result.Succeeded, result);
        Assert.True(Directory.Exists(SettingsStore.BaseDir));
        Assert.Contains("App.OnStartup：SheetLink 1.0.0，Revit 2026", File.ReadAllText(Diag.LogPath));
    }

    [Fact]
    public void Command_Execute_without_an_active_document_fails_with_its_message()
    {
        // The application has no documents, so there is no active document for Execute to use.
        var uiApp = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
        string message = string.Empty;

        var result = new Command().Execute(new ExternalCommandData { Application = uiApp }, ref message, new ElementSet());

        Assert.Equal(Result.Failed, result);
        Assert.Equal("当前没有打开的文档，请先打开一个项目。", message);
    }

    /// <summary>
    /// Covers messages answered at once and a request that waits in the queue.
    /// </summary>
    [Fact]
    public void HandleInbound_answers_ping_and_protocol_errors_at_once_and_cancelJob_answers_queued_requests()
    {
        var pong = Inbound("{\"action\":\"ping\"}").Single();
        Assert.Equal("pong", pong.GetProperty("type").GetString());
        Assert.Equal("1.0.0", pong.GetProperty("version").GetString());

        // Text that is not JSON is answered with the pseudo-action protocol, not with the action
        // that was meant.
        var notJson = Inbound("not json").Single();
        Assert.Equal("protocol", notJson.GetProperty("action").GetString());
        Assert.StartsWith("消息不是合法的 JSON 对象", notJson.GetProperty("message").GetString());
        Assert.Equal("消息缺少 action 字段。", Inbound("{\"payload\":{}}").Single().GetProperty("message").GetString());

        // getContext needs a Revit callback, so it is queued and nothing is returned yet.
        var queued = Inbound("{\"action\":\"getContext\"}");
        Assert.Empty(queued);
        // cancelJob sends nothing of its own; it answers the queued request through that request's
        // own callback, so the earlier list now holds one cancellation.
        Assert.Empty(Inbound("{\"action\":\"cancelJob\"}"));
        Assert.Equal("已取消。", queued.Single().GetProperty("message").GetString());
        Assert.Equal("getContext", queued.Single().GetProperty("action").GetString());
    }

    [Fact]
    public void Dispatch_answers_context_selection_and_unknown_actions_for_the_bound_document()
    {
        var model = new StandInModel();
        var wall = model.WallList[1];

        // The panel is bound and the document has a path, so context reports it as bound and
        // saved, with the title Tower.
        var context = Dispatch(model, "getContext", new { });
        Assert.True(context.GetProperty("bound").GetBoolean());
        Assert.True(context.GetProperty("saved").GetBoolean());
        Assert.Equal("Tower", context.GetProperty("activeDoc").GetString());

        // Unknown ids are ignored: one of the two ids resolves, and only that wall ends up
        // selected.
        var selected = Dispatch(model, "selectElements", new { uniqueIds = new[] { wall.UniqueId, "gone" } });
        Assert.Equal(1, selected.GetProperty("count").GetInt32());
        Assert.Equal(new[] { wall.Id }, model.UiApp.ActiveUIDocument!.Selection.GetElementIds());
        Assert.Equal("在模型中找不到这些构件。", Dispatch(model, "selectElements", new { uniqueIds = new[] { "gone" } }).GetProperty("message").GetString());

        // The active document now has another title than the bound one, so document requests are
        // refused with documentMismatch.
        model.UiApp.ActiveUIDocument = new UIDocument(model.App.AddDocument(new Document("Other")));
        var mismatch = Dispatch(model, "selectElements", new { uniqueIds = new[] { wall.UniqueId } });
        Assert.Equal("documentMismatch", mismatch.GetProperty("type").GetString());
        Assert.Equal("未知指令：fly", Dispatch(model, "fly", new { }).GetProperty("message").GetString());
    }

    [Fact]
    public void Dispatch_saves_and_returns_settings_and_recent_files_and_refuses_paths_it_cannot_open()
    {
        var model = new StandInModel();
        // The checks below show how settings are normalised: 5 and "5" collapse into one entry,
        // 2.5 is dropped, "7" becomes 7, and "a" is dropped as a duplicate of "A" while the first
        // spelling is kept.
        Assert.Equal("settingsSaved", Dispatch(model, "saveSettings", new { categoryIds = new object[] { 5, "5", 2.5, "7" }, instanceKeys = new[] { "A", "a", "B" }, typeKeys = new[] { "T" } }).GetProperty("type").GetString());
        var settings = Dispatch(model, "getSettings", new { }).GetProperty("settings");
        Assert.Equal("[5,7]", settings.GetProperty("categoryIds").GetRawText());
        Assert.Equal("[\"A\",\"B\"]", settings.GetProperty("instanceKeys").GetRawText());

        // Six workbooks are added in order, then book3 is added again and moves to the front;
        // deleting book6 takes it off the list, and book1 is missing from the result as well.
        var files = Enumerable.Range(1, 6).Select(i => Path.Combine(model.Folder, $"book{i}.xlsx")).ToList();
        files.ForEach(f => File.WriteAllText(f, string.Empty));
        files.ForEach(f => SettingsStore.AddRecent(f));
        SettingsStore.AddRecent(files[2]);
        File.Delete(files[5]);
        var recent = Dispatch(model, "getRecentFiles", new { }).GetProperty("files").EnumerateArray().Select(f => f.GetString()).ToList();
        Assert.Equal(new[] { files[2], files[4], files[3], files[1] }, recent);

        // A relative path, a non-.xlsx file and a missing folder are each refused with their own
        // error text.
        Assert.Equal("路径必须是完整的本地路径。", Dispatch(model, "openPath", new { path = "data/a.xlsx" }).GetProperty("error").GetString());
        Assert.Equal("只能打开已存在的 Excel 工作簿（.xlsx）。", Dispatch(model, "openPath", new { path = model.Doc.PathName }).GetProperty("error").GetString());
        Assert.Equal("路径不存在。", Dispatch(model, "openPath", new { path = Path.Combine(model.Folder, "gone", "x.xlsx"), folder = true }).GetProperty("error").GetString());
    }
}
