/*
 * Holds the panel's session as static state. Messages from the panel arrive at HandleInbound,
 * which answers ping and cancelJob at once and queues everything else as PanelRequest entries,
 * then asks the Revit external event to fire. Execute runs from that event's callback. It either
 * advances the current IJob by one chunk or takes one request off the queue and routes it through
 * Dispatch. Long work starts a job, and a 30 ms dispatcher timer keeps raising the event to drive
 * its later chunks. Model-touching handlers check the active document against the title captured
 * when the panel opened. A preview's plan and workbook stay here until commit reuses them, and a
 * change to the bound model drops them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Microsoft.Win32;
using SheetLink.Core.Model;
using SheetLink.Interop;
using SheetLink.Jobs;
using SheetLink.RevitModel;
using SheetLink.Storage;
using SheetLink.Views;
using WinPath = System.IO.Path;

namespace SheetLink;

/// <summary>
/// 面板的统一会话宿主。无模式面板不能直接修改模型，
/// 所以所有对模型的操作只能挂到 External Event 的回调上——面板的按钮先入队，再通过 Raise 请求执行。
/// </summary>
internal static class PanelSession
{
    private static readonly PanelEventHandler Handler = new();
    /// <summary>
    /// Requests waiting for an external event callback, in arrival order. Execute takes one from
    /// the front per callback. cancelJob and the retry give-up both reply to every entry and then
    /// empty it.
    /// </summary>
    private static readonly List<PanelRequest> Queue = new();

    private static ExternalEvent? _externalEvent;
    private static MainWindow? _window;
    private static UIApplication? _uiApp;
    /// <summary>
    /// The running job. While it is non-null, each callback goes to its next chunk and queued
    /// requests wait, so only one job runs at a time.
    /// </summary>
    private static IJob? _job;
    private static System.Windows.Threading.DispatcherTimer? _jobTimer;
    private static bool _shuttingDown;
    /// <summary>
    /// Ensures at most one retry is pending. _retryCount counts retries since the last Accepted
    /// raise and is checked against 40.
    /// </summary>
    private static bool _retryScheduled;
    private static int _retryCount;
    /// <summary>
    /// Title of the active document when a new window was opened. It is compared case-insensitively
    /// everywhere to decide whether the active or changed document is the one the panel works on.
    /// </summary>
    private static string _boundDocTitle = string.Empty;
    /// <summary>
    /// Time of the last change that passed the one-second debounce in OnDocumentChanged. MinValue
    /// lets the first change through.
    /// </summary>
    private static DateTime _lastModelChangedAt = DateTime.MinValue;
    /// <summary>
    /// Last Raise result that was logged, so repeated identical results during retries are written
    /// only once.
    /// </summary>
    private static string _lastRaiseState = string.Empty;

    // 当前预览 —— 提交阶段要用同一份合并方案
    private static ParameterCatalog? _catalog;
    private static MergePlan? _previewPlan;
    private static ImportedWorkbook? _previewWorkbook;
    private static bool _previewHasBaseline = true;
    private static List<NotExportedItem> _previewNotExported = new();

    /// <summary>SheetLink 自己写入模型时置位，防止“模型已变化”被误报。</summary>
    public static bool SuppressModelChanged { get; set; }

    /// <summary>
    /// A visible window is only restored from minimized and activated, keeping its binding and
    /// preview. Otherwise the panel binds to the active document's title, drops the catalog and
    /// preview, and builds a new window placed from saved settings. With no active document nothing
    /// opens.
    /// </summary>
    public static void ShowOrActivate(UIApplication uiApp)
    {
        _uiApp = uiApp;
        EnsureExternalEvent();

        if (_window is not null && _window.IsVisible)
        {
            if (_window.WindowState == System.Windows.WindowState.Minimized)
            {
                _window.WindowState = System.Windows.WindowState.Normal;
            }

            _window.Activate();
            return;
        }

        var uiDoc = uiApp.ActiveUIDocument;
        if (uiDoc is null) return;
        _boundDocTitle = uiDoc.Document.Title ?? string.Empty;
        _catalog = null;
        ClearPreview();

        var window = new MainWindow();
        ApplyWindowState(window, SettingsStore.Load().Window);

        // 挂到 Revit 主窗口之下，避免跑到桌面被埋住
        var hwnd = uiApp.MainWindowHandle;
        // A zero handle means there is no main window to own the panel, so it opens unowned.
        if (hwnd != IntPtr.Zero)
        {
            new System.Windows.Interop.WindowInteropHelper(window).Owner = hwnd;
        }

        // _window is cleared only if it still points at this window, so a newer window opened
        // since is kept. Outside shutdown, the job is flagged as cancelled and dropped, which also
        // stops its timer.
        window.Closed += (_, _) =>
        {
            SettingsStore.SaveWindowState(window);
            if (ReferenceEquals(_window, window))
            {
                _window = null;
            }

            // 插件关闭时 CleanupOnShutdown 已经停掉任务，这里直接跳过，避免二次处理。
            if (!_shuttingDown)
            {
                if (_job is not null) _job.CancelRequested = true;
                StopJob();
            }
        };

        _window = window;
        window.Show();
    }

    /// <summary>关闭面板（如果还开着）。</summary>
    public static void CloseIfOpen()
    {
        // The field is cleared before Close, so the Closed handler finds nothing to clear and
        // later calls see no window.
        var window = _window;
        _window = null;
        try
        {
            window?.Close();
        }
        catch
        {
            // 忽略：主框架可能已在释放
        }
    }

    /// <summary>插件关闭时调用：标记正在关闭，停掉任务，并尝试关闭面板。</summary>
    public static void CleanupOnShutdown()
    {
        // Set first so that the Closed handler, run by CloseIfOpen, skips its own job handling.
        _shuttingDown = true;
        StopJob();
        CloseIfOpen();
    }

    /// <summary>
    /// Entry point for every panel message. Invalid JSON or a missing or blank action is answered
    /// at once with a protocol error and never queued.
    /// </summary>
    public static void HandleInbound(string json, Action<string> reply)
    {
        InboundMessage? message;
        try
        {
            message = JsonSerializer.Deserialize<InboundMessage>(json, JsonProtocol.Options);
        }
        catch (JsonException ex)
        {
            reply(Messages.Error("protocol", "消息不是合法的 JSON 对象：" + ex.Message));
            return;
        }

        if (message is null || string.IsNullOrWhiteSpace(message.Action))
        {
            reply(Messages.Error("protocol", "消息缺少 action 字段。"));
            return;
        }

        // ping 不触碰模型，直接回应——用来快速验证通讯是否正常
        if (string.Equals(message.Action, "ping", StringComparison.Ordinal))
        {
            reply(Messages.Pong("SheetLink", Core.CoreInfo.Version));
            return;
        }

        // 取消任务不进队列：直接置位取消标记，并回复所有排队中的请求
        if (string.Equals(message.Action, "cancelJob", StringComparison.Ordinal))
        {
            // This only sets the flag. The job stays in _job until a later chunk reports Completed
            // or throws. Queued requests each get an error reply and are discarded.
            if (_job is not null) _job.CancelRequested = true;
            ReplyPending("已取消。");
            Queue.Clear();
            return;
        }

        Diag.Write("Inbound: " + message.Action);
        // Each request carries its own reply callback, so the answer reaches the sender even when
        // handling is deferred across several callbacks.
        Queue.Add(new PanelRequest(message.Action, message.Payload, reply));
        TryRaise();
    }

    /// <summary>
    /// 请求 Revit 执行一次外部事件；未被接受时按情况安排重试或回复忙碌。
    /// </summary>
    private static void TryRaise()
    {
        try
        {
            // Raise goes through EnsureExternalEvent, so the event is created on the first call if
            // it does not exist yet.
            var request = EnsureExternalEvent().Raise();
            var state = request.ToString();
            if (!string.Equals(state, _lastRaiseState, StringComparison.Ordinal))
            {
                _lastRaiseState = state;
                Diag.Write($"ExternalEvent.Raise -> {request}（queue={Queue.Count}，job={(_job is null ? "none" : _job.GetType().Name)}）");
            }

            // Accepted means Execute will run and take requests from the queue, so the retry count
            // starts over.
            if (request == ExternalEventRequest.Accepted)
            {
                _retryCount = 0;
                return;
            }

            // Pending means a raise is already waiting, so a later retry checks again instead of
            // failing anything.
            if (request == ExternalEventRequest.Pending)
            {
                ScheduleRetry();
                return;
            }

            // Denied：上一个 Execute 正在跑 / Revit 正忙。
            if (_job is not null)
            {
                // 任务进行中：稍后重试。
                ScheduleRetry();
                return;
            }

            // Denied with no job fails only the oldest request and retries for the rest, so one
            // busy moment costs a single request.
            if (Queue.Count > 0)
            {
                var first = Queue[0];
                Queue.RemoveAt(0);
                first.Reply(Messages.Error(first.Action, "Revit 当前正忙（可能有对话框打开）。请关闭 Revit 中的对话框后重试。"));
                if (Queue.Count > 0) ScheduleRetry();
            }
        }
        catch (Exception ex)
        {
            // Exceptions from Raise are only logged, and queued requests stay until a later raise
            // or cancel.
            Diag.WriteException("ExternalEvent.Raise 失败", ex);
        }
    }

    /// <summary>把 Raise 挂到 WPF 后台优先级上触发。</summary>
    private static void ScheduleRaise()
    {
        // Queued at Background priority, so the raise happens after the current callback has
        // returned. With no window there is no dispatcher, and nothing is raised.
        var dispatcher = _window?.Dispatcher;
        dispatcher?.BeginInvoke(new Action(TryRaise), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>250ms 后重触发一次完整的出队逻辑，但总次数有上限。</summary>
    private static void ScheduleRetry()
    {
        // Only one retry can be pending. Without a window no retry is scheduled, and queued
        // requests wait for the next inbound message.
        if (_retryScheduled) return;
        var dispatcher = _window?.Dispatcher;
        if (dispatcher is null) return;
        _retryScheduled = true;
        dispatcher.BeginInvoke(new Action(async () =>
        {
            await System.Threading.Tasks.Task.Delay(250);
            _retryScheduled = false;
            if (_window is null) return;

            _retryCount++;
            // Nothing is left to do, so the counters are reset and the next request starts fresh.
            if (_job is null && Queue.Count == 0)
            {
                _retryCount = 0;
                _lastRaiseState = string.Empty;
                return;
            }

            // 重试 ~10 秒（40 × 250ms）后仍无响应 → 大概率有对话框阻塞了 Revit。
            // 给用户可操作的提示，并清空队列，让面板不再挂着。
            if (_retryCount >= 40 && _job is null && Queue.Count > 0)
            {
                ReplyPending("Revit 长时间没有响应，可能有对话框未关闭。请关闭后重试。");
                Queue.Clear();
                _lastRaiseState = string.Empty;
                return;
            }

            TryRaise();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>运行在 External Event 回调中。有任务时推进一块，否则处理队首的请求。</summary>
    internal static void Execute(UIApplication app)
    {
        // Refreshed on every callback, so StartJob and IsDocumentStillOpen use the current
        // application object.
        _uiApp = app;

        // While a job exists, the callback serves only the job and never a queued request.
        if (_job is not null)
        {
            try
            {
                _job.ProcessChunk(app);
            }
            catch (Exception ex)
            {
                Diag.WriteException("任务块失败", ex);
                _window?.PostJson(Messages.Error("job", "任务失败：" + ex.Message));
                // A failing chunk drops the job and stops its timer. The error goes to the window,
                // not through the request's reply.
                StopJob();
            }

            if (_job is not null && _job.Completed)
            {
                Diag.Write("Job completed: " + _job.GetType().Name);
                StopJob();
            }

            // The timer has stopped with the job, so any waiting requests need a fresh raise.
            if (_job is null && Queue.Count > 0)
            {
                ScheduleRaise();
            }

            return;
        }

        // Exactly one request is handled per callback, and the rest get another raise afterwards.
        if (Queue.Count == 0) return;

        var request = Queue[0];
        Queue.RemoveAt(0);

        try
        {
            Dispatch(app, request);
        }
        catch (Exception ex)
        {
            Diag.WriteException("处理请求失败：" + request.Action, ex);
            // A handler exception is answered on the request's own reply, so the panel is never
            // left waiting on it.
            request.Reply(Messages.Error(request.Action, ex.Message));
        }

        if (Queue.Count > 0)
        {
            ScheduleRaise();
        }
    }

    /// <summary>开始一长段 Revit 工作。首块同步推进（足以完成小任务）；
    /// 没做完则启动计时器继续推进——用户能看到进度、能取消。</summary>
    private static void StartJob(IJob job)
    {
        // Any previous job is replaced, and its timer is stopped first.
        StopJobTimer();
        _job = job;
        Diag.Write("StartJob: " + job.GetType().Name);
        try
        {
            // StartJob is reached only through Dispatch inside Execute, which has just set _uiApp.
            job.ProcessChunk(_uiApp!);
        }
        catch (Exception ex)
        {
            Diag.WriteException("启动任务失败", ex);
            _window?.PostJson(Messages.Error("job", "任务失败：" + ex.Message));
            StopJob();
            return;
        }

        if (job.Completed)
        {
            StopJob();
        }
        else
        {
            StartJobTimer();
        }
    }

    /// <summary>任务没做完时，用低优先级计时器推进下一块。计时器只在 Revit 主线程触发，
    /// 且只有在任务存在（_job 非空）时才跑；空闲时停掉，不占资源。</summary>
    private static void StartJobTimer()
    {
        // Each 30 ms tick only raises the external event. The chunk itself runs later in Execute.
        // No timer is created without a window dispatcher.
        StopJobTimer();
        var dispatcher = _window?.Dispatcher;
        if (dispatcher is null) return;
        _jobTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(30),
        };
        _jobTimer.Tick += (_, _) =>
        {
            // The tick stops itself once _job has been cleared elsewhere.
            if (_job is null)
            {
                StopJobTimer();
                return;
            }
            try
            {
                // Raise 请求下一次 Execute，由它推进下一块。
                EnsureExternalEvent().Raise();
            }
            catch (Exception ex)
            {
                Diag.WriteException("任务推进失败", ex);
            }
        };
        _jobTimer.Start();
    }

    private static void StopJobTimer()
    {
        if (_jobTimer is null) return;
        _jobTimer.Stop();
        _jobTimer = null;
    }

    private static void StopJob()
    {
        // This does not set CancelRequested. Callers that want the job cancelled set the flag
        // before calling this.
        _job = null;
        StopJobTimer();
    }

    private static void Dispatch(UIApplication app, PanelRequest request)
    {
        // Routing matches action names exactly and case-sensitively. getCategories starts its job
        // without a bound-document check. Recent files and settings are answered within the same
        // callback. Unknown actions get an error.
        switch (request.Action)
        {
            case "getContext":
                HandleGetContext(app, request);
                break;
            case "getCategories":
                StartJob(new CategoryScanJob(request.Reply));
                break;
            case "scanParameters":
                HandleScanParameters(app, request);
                break;
            case "export":
                HandleExport(app, request);
                break;
            case "chooseImportFile":
                HandleChooseImportFile(request);
                break;
            case "preview":
                HandlePreview(app, request);
                break;
            case "commit":
                HandleCommit(app, request);
                break;
            case "selectElements":
                HandleSelect(app, request);
                break;
            case "openPath":
                HandleOpenPath(request);
                break;
            case "getRecentFiles":
                request.Reply(Messages.RecentFiles(SettingsStore.GetRecent()));
                break;
            case "getSettings":
                request.Reply(Messages.Settings(SettingsStore.Load()));
                break;
            case "saveSettings":
                HandleSaveSettings(request);
                break;
            default:
                request.Reply(Messages.Error(request.Action, "未知指令：" + request.Action));
                break;
        }
    }

    // -----------------------------------------------------------------------
    // 各指令的执行体
    // -----------------------------------------------------------------------

    private static void HandleGetContext(UIApplication app, PanelRequest request)
    {
        // Reports the bound and active titles, with a case-insensitive isBound. The saved flag is
        // true when PathName is non-empty. No active document gives an empty title and path.
        var uiDoc = app.ActiveUIDocument;
        var title = uiDoc?.Document.Title ?? string.Empty;
        var pathName = uiDoc?.Document.PathName ?? string.Empty;
        var isBound = string.Equals(title, _boundDocTitle, StringComparison.OrdinalIgnoreCase);
        var isWorkshared = uiDoc?.Document.IsWorkshared ?? false;
        request.Reply(Messages.Context(_boundDocTitle, title, isBound, pathName, pathName.Length > 0, isWorkshared));
    }

    private static void HandleScanParameters(UIApplication app, PanelRequest request)
    {
        var uiDoc = EnsureBound(app, request.Action, request.Reply);
        if (uiDoc is null) return;

        // ParseLongList drops duplicates and non-numeric items, so [12, "12", "x"] becomes [12].
        var categoryIds = ParseLongList(request.Payload, "categoryIds");
        if (categoryIds.Count == 0)
        {
            request.Reply(Messages.Error(request.Action, "请先选择至少一个类别。"));
            return;
        }

        StartJob(new ParameterScanJob(app, categoryIds, request.Reply));
    }

    private static void HandleExport(UIApplication app, PanelRequest request)
    {
        // Checks run in order: bound document, saved path, scanned catalog, at least one category,
        // and at least one parameter of either kind. The first check that fails replies and stops.
        var uiDoc = EnsureBound(app, request.Action, request.Reply);
        if (uiDoc is null) return;

        var doc = uiDoc.Document;
        if (string.IsNullOrWhiteSpace(doc.PathName))
        {
            request.Reply(Messages.Error(request.Action, "导出前请先保存模型。SheetLink 需要模型路径来识别“原模型”。"));
            return;
        }

        if (_catalog is null)
        {
            request.Reply(Messages.Error(request.Action, "请先选择类别并扫描参数，再执行导出。"));
            return;
        }

        var selection = ParseSelection(request.Payload);
        if (selection.CategoryIds.Count == 0)
        {
            request.Reply(Messages.Error(request.Action, "请先选择至少一个类别。"));
            return;
        }

        if (selection.InstanceKeys.Count == 0 && selection.TypeKeys.Count == 0)
        {
            request.Reply(Messages.Error(request.Action, "请先选择至少一个参数。"));
            return;
        }

        Diag.Write($"导出请求：类别 {selection.CategoryIds.Count}，实例参数 {selection.InstanceKeys.Count}，类型参数 {selection.TypeKeys.Count}");

        // 保存对话框在任务开始前弹出，避免后续阻塞长任务。
        var initialDir = WinPath.GetDirectoryName(doc.PathName) ?? string.Empty;
        // The folder of the saved model may be empty or missing; either case falls back to the
        // user's Documents folder.
        if (initialDir.Length == 0 || !System.IO.Directory.Exists(initialDir))
        {
            initialDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        var dialog = new SaveFileDialog
        {
            Title = "导出 SheetLink 工作簿",
            Filter = "Excel 工作簿 (*.xlsx)|*.xlsx",
            DefaultExt = ".xlsx",
            AddExtension = true,
            FileName = DefaultExportFileName(doc),
            InitialDirectory = initialDir,
            OverwritePrompt = true,
        };

        // The panel is brought forward before the dialog is shown with it as owner. Without a
        // window, the dialog has no owner.
        if (_window is not null) _window.Activate();
        var dialogResult = _window is not null ? dialog.ShowDialog(_window) : dialog.ShowDialog();
        // ShowDialog returns bool?, and anything but true, including null, counts as cancel.
        if (dialogResult != true)
        {
            Diag.Write("导出：用户取消了保存对话框");
            request.Reply(Messages.ExportCancelled());
            return;
        }
        Diag.Write("导出路径：" + dialog.FileName);

        // 导出的选择会沿用到下次打开。
        SettingsStore.SaveSelection(selection.CategoryIds, selection.InstanceKeys, selection.TypeKeys);

        // The catalog reference is taken now. A later SetCatalog replaces the field but not the
        // instance this job holds.
        StartJob(new ExportJob(app, selection, dialog.FileName, _catalog, request.Reply));
    }

    private static void HandleChooseImportFile(PanelRequest request)
    {
        // This touches no model, so no bound check is made. The dialog starts in the folder of the
        // first recent file when that folder still exists.
        var dialog = new OpenFileDialog
        {
            Title = "选择 SheetLink 工作簿",
            Filter = "Excel 工作簿 (*.xlsx)|*.xlsx|所有文件 (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false,
        };

        // 默认打开最近一次所在目录
        var recent = SettingsStore.GetRecent();
        if (recent.Count > 0)
        {
            var dir = WinPath.GetDirectoryName(recent[0]);
            if (!string.IsNullOrWhiteSpace(dir) && System.IO.Directory.Exists(dir))
            {
                dialog.InitialDirectory = dir;
            }
        }

        var result = _window is not null ? dialog.ShowDialog(_window) : dialog.ShowDialog();
        if (result != true)
        {
            // On cancel, the recent list is returned unchanged. On success, the list returned by
            // AddRecent is sent back instead.
            request.Reply(Messages.ImportFileResult(string.Empty, cancelled: true, recent: recent));
            return;
        }

        recent = SettingsStore.AddRecent(dialog.FileName);
        request.Reply(Messages.ImportFileResult(dialog.FileName, cancelled: false, recent: recent));
    }

    private static void HandlePreview(UIApplication app, PanelRequest request)
    {
        var uiDoc = EnsureBound(app, request.Action, request.Reply);
        if (uiDoc is null) return;

        var path = ParseString(request.Payload, "path");
        if (string.IsNullOrWhiteSpace(path))
        {
            request.Reply(Messages.Error(request.Action, "请先选择要导入的工作簿。"));
            return;
        }

        // Missing flags default to false. The strings "true" or "True" also count as true.
        var allowMismatch = ParseBool(request.Payload, "allowMismatch");
        var allowTwoWay = ParseBool(request.Payload, "allowTwoWay");
        // Clearing first means a preview that fails or is cancelled leaves nothing for commit to
        // use.
        ClearPreview();
        StartJob(new PreviewJob(app, path, allowMismatch, allowTwoWay, request.Reply));
    }

    private static void HandleCommit(UIApplication app, PanelRequest request)
    {
        var uiDoc = EnsureBound(app, request.Action, request.Reply);
        if (uiDoc is null) return;

        // Needs the plan and workbook stored by SetPreview. A new preview, a model change or a
        // newly opened panel clears them.
        if (_previewPlan is null || _previewWorkbook is null)
        {
            request.Reply(Messages.Error(request.Action, "没有可提交的预览，请先重新预览。"));
            return;
        }

        var selectedIds = ParseStringList(request.Payload, "selectedIds");
        var unselectedIds = ParseStringList(request.Payload, "unselectedIds");
        var keepDefaults = ParseBool(request.Payload, "keepDefaults");
        // The stored plan, workbook, not-exported list and baseline flag all pass to the commit
        // job unchanged.
        StartJob(new CommitJob(app, _previewPlan, _previewWorkbook, selectedIds, unselectedIds, keepDefaults, _previewNotExported, _previewHasBaseline, request.Reply));
    }

    private static void HandleSelect(UIApplication app, PanelRequest request)
    {
        var uiDoc = EnsureBound(app, request.Action, request.Reply);
        if (uiDoc is null) return;

        // ParseStringList has already removed blanks and ids that differ only by case.
        var ids = ParseStringList(request.Payload, "uniqueIds");
        var elementIds = new List<ElementId>();
        foreach (var uid in ids)
        {
            try
            {
                // Ids that resolve to no element are skipped silently, and ones that throw are
                // caught one at a time.
                var element = uiDoc.Document.GetElement(uid);
                if (element is not null) elementIds.Add(element.Id);
            }
            catch
            {
                // 单个 uniqueId 失效：跳过，不影响其它
            }
        }

        if (elementIds.Count == 0)
        {
            request.Reply(Messages.Error(request.Action, "在模型中找不到这些构件。"));
            return;
        }

        uiDoc.Selection.SetElementIds(elementIds);
        try
        {
            uiDoc.ShowElements(elementIds);
        }
        catch
        {
            // 选中已经完成，视野定位失败不影响主流程
        }

        // The count is of elements found, which can be smaller than the number of ids sent.
        request.Reply(Messages.ActionDone("select", elementIds.Count));
    }

    private static void HandleOpenPath(PanelRequest request)
    {
        // Runs without a bound-document check, and every outcome replies through Opened with an
        // empty message on success. With folder set, a directory opens as is and a file reveals
        // its parent folder. Otherwise only an existing .xlsx file is opened.
        var path = ParseString(request.Payload, "path");
        var reveal = ParseBool(request.Payload, "folder");
        if (string.IsNullOrWhiteSpace(path))
        {
            request.Reply(Messages.Opened(path, "路径为空。"));
            return;
        }

        // Relative forms such as "data\a.xlsx" or the drive-relative "C:a.xlsx" are not fully
        // qualified and are refused.
        if (!WinPath.IsPathFullyQualified(path))
        {
            request.Reply(Messages.Opened(path, "路径必须是完整的本地路径。"));
            return;
        }

        try
        {
            if (reveal)
            {
                var folder = System.IO.Directory.Exists(path)
                    ? path
                    : System.IO.File.Exists(path) ? WinPath.GetDirectoryName(path) : null;
                if (string.IsNullOrEmpty(folder) || !System.IO.Directory.Exists(folder))
                {
                    request.Reply(Messages.Opened(path, "路径不存在。"));
                    return;
                }

                // 路径中不可能含引号，去掉引号防止拼出额外参数
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "\"" + folder.Replace("\"", string.Empty) + "\"",
                    UseShellExecute = true,
                });
            }
            else
            {
                if (!System.IO.File.Exists(path)
                    || !string.Equals(WinPath.GetExtension(path), ".xlsx", StringComparison.OrdinalIgnoreCase))
                {
                    request.Reply(Messages.Opened(path, "只能打开已存在的 Excel 工作簿（.xlsx）。"));
                    return;
                }
                // 用系统默认关联程序打开
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
                {
                    UseShellExecute = true,
                });
            }

            request.Reply(Messages.Opened(path, string.Empty));
        }
        catch (Exception ex)
        {
            Diag.WriteException("打开路径失败：" + path, ex);
            request.Reply(Messages.Opened(path, ex.Message));
        }
    }

    private static void HandleSaveSettings(PanelRequest request)
    {
        // Saves without a document check or a non-empty requirement. Missing or malformed arrays
        // are stored as empty lists.
        var categories = ParseLongList(request.Payload, "categoryIds");
        var instanceKeys = ParseStringList(request.Payload, "instanceKeys");
        var typeKeys = ParseStringList(request.Payload, "typeKeys");
        SettingsStore.SaveSelection(categories, instanceKeys, typeKeys);
        request.Reply(Messages.SettingsSaved());
    }

    // -----------------------------------------------------------------------
    // 会话状态
    // -----------------------------------------------------------------------

    public static void SetCatalog(ParameterCatalog catalog) => _catalog = catalog;

    /// <summary>
    /// Stores the pieces HandleCommit later hands to CommitJob.
    /// </summary>
    public static void SetPreview(MergePlan plan, ImportedWorkbook workbook, PreviewSummary summary, bool hasBaseline, List<NotExportedItem> notExported)
    {
        _previewPlan = plan;
        _previewWorkbook = workbook;
        _previewHasBaseline = hasBaseline;
        _previewNotExported = notExported;
    }

    public static void ClearPreview()
    {
        _previewPlan = null;
        _previewWorkbook = null;
        // A new list replaces the old one rather than clearing it, so a list already passed to a
        // running CommitJob is not emptied.
        _previewNotExported = new List<NotExportedItem>();
    }

    public static void OnViewActivated(ViewActivatedEventArgs e)
    {
        try
        {
            // Each view switch with the panel open sends context for the view's document. Path and
            // workshared flag come from the active UI document instead.
            var window = _window;
            if (window is null) return;

            var viewDocTitle = e.CurrentActiveView?.Document?.Title ?? string.Empty;
            var isBoundDoc = string.Equals(viewDocTitle, _boundDocTitle, StringComparison.OrdinalIgnoreCase);
            var uiDoc = _uiApp?.ActiveUIDocument;
            var pathName = uiDoc?.Document.PathName ?? string.Empty;
            var isWorkshared = uiDoc?.Document.IsWorkshared ?? false;
            window.PostJson(Messages.Context(_boundDocTitle, viewDocTitle, isBoundDoc, pathName, pathName.Length > 0, isWorkshared));

            // 绑定的模型若已从 Revit 会话中消失（被关闭 / 切换），通知前端；
            // 若面板窗口仍可见，也顺手关掉，避免悬在已失效的上下文里。
            if (!isBoundDoc && !string.IsNullOrEmpty(_boundDocTitle) && !IsDocumentStillOpen(_boundDocTitle))
            {
                // IsDocumentStillOpen treats errors or a missing application as open. So this runs
                // only when the document list was read and lacks the bound title. Closing is
                // deferred to a later dispatcher turn rather than done inside the event.
                window.PostJson(Messages.BoundDocumentClosed(_boundDocTitle));
                var dispatcher = window.Dispatcher;
                dispatcher?.BeginInvoke(new Action(CloseIfOpen), System.Windows.Threading.DispatcherPriority.Background);
            }
        }
        catch (Exception ex)
        {
            Diag.WriteException("ViewActivated 处理失败", ex);
        }
    }

    public static void OnDocumentChanged(DocumentChangedEventArgs e)
    {
        try
        {
            // Ignored while SheetLink writes to the model, when no window is open, or for
            // documents other than the bound one.
            if (SuppressModelChanged) return;
            if (_window is null) return;

            var doc = e.GetDocument();
            if (doc is null) return;
            if (!string.Equals(doc.Title, _boundDocTitle, StringComparison.OrdinalIgnoreCase)) return;

            // 只在真实的编辑事件上提示，忽略没有构件增删改的事件
            if (e.GetAddedElementIds().Count == 0
                && e.GetDeletedElementIds().Count == 0
                && e.GetModifiedElementIds().Count == 0)
            {
                return;
            }

            // 合并同一动作触发的多个事件，避免刷屏
            if ((DateTime.Now - _lastModelChangedAt).TotalSeconds < 1)
            {
                return;
            }

            // Changes at 0.0 s, 0.4 s and 1.2 s: the first sets the stamp, the second is under one
            // second later and ignored, and the third is 1.2 s after the stamp and passes.
            _lastModelChangedAt = DateTime.Now;

            // A change matters only when a preview exists. The preview is dropped and the window
            // told, so a later commit must preview again.
            if (_previewPlan is not null)
            {
                ClearPreview();
                _window.PostJson(Messages.ModelChanged());
            }
        }
        catch (Exception ex)
        {
            Diag.WriteException("DocumentChanged 处理失败", ex);
        }
    }

    private static bool IsDocumentStillOpen(string title)
    {
        // Title matching is case-insensitive, the same as the binding checks.
        try
        {
            if (_uiApp is null) return true;
            foreach (Document doc in _uiApp.Application.Documents)
            {
                if (string.Equals(doc.Title, title, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Saved sizes below the window minimum are ignored. Larger sizes are capped at the virtual
    /// screen size but never below the minimum. With MinWidth 600 and a 1920-wide screen, a saved
    /// 3000 becomes 1920 and a saved 500 keeps the default width.
    /// </summary>
    private static void ApplyWindowState(System.Windows.Window window, WindowPlacement state)
    {
        try
        {
            var virtualWidth = System.Windows.SystemParameters.VirtualScreenWidth;
            var virtualHeight = System.Windows.SystemParameters.VirtualScreenHeight;
            var virtualLeft = System.Windows.SystemParameters.VirtualScreenLeft;
            var virtualTop = System.Windows.SystemParameters.VirtualScreenTop;

            // 恢复尺寸和位置；位置超出当前虚拟屏幕时交给 WPF 默认定位，避免窗口跑到屏幕外。
            if (state.Width >= window.MinWidth)
            {
                window.Width = Math.Min(state.Width, Math.Max(window.MinWidth, virtualWidth));
            }

            if (state.Height >= window.MinHeight)
            {
                window.Height = Math.Min(state.Height, Math.Max(window.MinHeight, virtualHeight));
            }

            if (state.Left.HasValue && state.Top.HasValue)
            {
                var left = state.Left.Value;
                var top = state.Top.Value;
                // The corner may sit up to 20 px off the left or top. It must leave at least 120
                // px of width and 80 px of height on screen. On a screen 0 to 1920 wide, a left of
                // 1850 exceeds 1800, so WPF's default placement is used.
                var isVisible =
                    left >= virtualLeft - 20
                    && left <= virtualLeft + virtualWidth - 120
                    && top >= virtualTop - 20
                    && top <= virtualTop + virtualHeight - 80;
                if (isVisible)
                {
                    window.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
                    window.Left = left;
                    window.Top = top;
                }
            }
        }
        catch (Exception ex)
        {
            Diag.WriteException("恢复窗口状态失败", ex);
        }
    }

    /// <summary>
    /// Returns the active UI document only when its title matches the bound title, ignoring case.
    /// Otherwise it replies on the given callback and returns null, so callers simply return.
    /// </summary>
    private static UIDocument? EnsureBound(UIApplication app, string action, Action<string> reply)
    {
        var uiDoc = app.ActiveUIDocument;
        if (uiDoc is null)
        {
            reply(Messages.Error(action, "当前没有打开的文档。"));
            return null;
        }

        var title = uiDoc.Document.Title ?? string.Empty;
        if (!string.Equals(title, _boundDocTitle, StringComparison.OrdinalIgnoreCase))
        {
            reply(Messages.DocumentMismatch(_boundDocTitle, title));
            return null;
        }

        return uiDoc;
    }

    private static string DefaultExportFileName(Document doc)
    {
        // A model saved as Tower.rvt gives Tower_SheetLink_ followed by the date and 24-hour time
        // to the minute. An unsaved model uses its title without extension, and failing that the
        // name SheetLink.
        var modelName = WinPath.GetFileNameWithoutExtension(doc.PathName);
        if (string.IsNullOrWhiteSpace(modelName))
        {
            modelName = WinPath.GetFileNameWithoutExtension(doc.Title);
        }

        if (string.IsNullOrWhiteSpace(modelName)) modelName = "SheetLink";

        return modelName + "_SheetLink_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".xlsx";
    }

    private static ExportSelection ParseSelection(JsonElement? payload)
    {
        // Categories and keys are copied in list order after duplicates were removed by the
        // parsers.
        var selection = new ExportSelection();
        foreach (var id in ParseLongList(payload, "categoryIds"))
        {
            selection.CategoryIds.Add(id);
        }

        foreach (var key in ParseStringList(payload, "instanceKeys"))
        {
            selection.InstanceKeys.Add(key);
        }

        foreach (var key in ParseStringList(payload, "typeKeys"))
        {
            selection.TypeKeys.Add(key);
        }

        return selection;
    }

    private static string ParseString(JsonElement? payload, string property)
    {
        // Anything but a string property on an object payload yields an empty string, which
        // callers treat as missing.
        if (payload is { ValueKind: JsonValueKind.Object } &&
            payload.Value.TryGetProperty(property, out var value) &&
            value.ValueKind == JsonValueKind.String)
        {
            return value.GetString() ?? string.Empty;
        }

        return string.Empty;
    }

    private static bool ParseBool(JsonElement? payload, string property)
    {
        if (payload is not { ValueKind: JsonValueKind.Object } || !payload.Value.TryGetProperty(property, out var value))
        {
            return false;
        }

        // A string counts only if bool.TryParse accepts it, so "TRUE" is true while "yes" or 1 is
        // false.
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => bool.TryParse(value.GetString(), out var b) && b,
            _ => false,
        };
    }

    private static List<string> ParseStringList(JsonElement? payload, string property)
    {
        var list = new List<string>();
        if (payload is not { ValueKind: JsonValueKind.Object } || !payload.Value.TryGetProperty(property, out var array))
        {
            return list;
        }

        if (array.ValueKind != JsonValueKind.Array)
        {
            return list;
        }

        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            var value = item.GetString();
            // Blanks are skipped, and the first spelling wins among case-insensitive duplicates:
            // ["A","a"," ",3,"B"] gives ["A","B"].
            if (!string.IsNullOrWhiteSpace(value) && !list.Contains(value, StringComparer.OrdinalIgnoreCase))
            {
                list.Add(value);
            }
        }

        return list;
    }

    private static List<long> ParseLongList(JsonElement? payload, string property)
    {
        var list = new List<long>();
        if (payload is not { ValueKind: JsonValueKind.Object } || !payload.Value.TryGetProperty(property, out var array))
        {
            return list;
        }

        if (array.ValueKind != JsonValueKind.Array)
        {
            return list;
        }

        foreach (var item in array.EnumerateArray())
        {
            // Numbers outside the long range or with fractions fail TryGetInt64 and are dropped.
            // So [5, "5", 2.5, "7"] gives [5, 7], with Distinct keeping first-occurrence order.
            if (item.ValueKind == JsonValueKind.Number && item.TryGetInt64(out var value))
            {
                list.Add(value);
            }
            else if (item.ValueKind == JsonValueKind.String && long.TryParse(item.GetString(), out var fromString))
            {
                list.Add(fromString);
            }
        }

        return list.Distinct().ToList();
    }

    private static void ReplyPending(string message)
    {
        // Replies to every queued request but leaves them queued. Both callers clear the queue
        // right after.
        foreach (var request in Queue)
        {
            request.Reply(Messages.Error(request.Action, message));
        }
    }

    private static ExternalEvent EnsureExternalEvent()
    {
        // 首次使用时创建，之后复用同一个实例。
        return _externalEvent ??= ExternalEvent.Create(Handler);
    }
}
