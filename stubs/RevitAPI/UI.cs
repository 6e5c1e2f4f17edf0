/*
 * Stand-in for the Revit API (this is not Revit): the UI side an add-in talks to. UIApplication
 * and UIDocument over the in-memory documents, the interfaces of external applications, commands
 * and event handlers, ExternalEvent (Raise only records a request; the host runs it later with
 * RunPending or RunAllPending), ExternalCommandData and UIControlledApplication with its events.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI;

public enum Result { Succeeded, Failed, Cancelled }

public interface IExternalApplication
{
    Result OnStartup(UIControlledApplication application);
    Result OnShutdown(UIControlledApplication application);
}

public interface IExternalCommand
{
    Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
}

public interface IExternalEventHandler
{
    void Execute(UIApplication app);
    string GetName();
}

public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

public sealed class ExternalEvent
{
    private static readonly List<ExternalEvent> Created = new();
    private readonly IExternalEventHandler _handler;

    private ExternalEvent(IExternalEventHandler handler) => _handler = handler;

    public static ExternalEvent Create(IExternalEventHandler handler)
    {
        var externalEvent = new ExternalEvent(handler ?? throw new ArgumentNullException(nameof(handler)));
        lock (Created) Created.Add(externalEvent);
        return externalEvent;
    }

    /// <summary>是否有一个已接受、尚未被宿主执行的请求。</summary>
    public bool IsPending { get; private set; }

    public ExternalEventRequest Raise()
    {
        lock (Created)
        {
            if (IsPending) return ExternalEventRequest.Pending;
            IsPending = true;
            return ExternalEventRequest.Accepted;
        }
    }

    /// <summary>宿主一侧：有待执行的请求时调用处理器一次并返回 true。处理器里可以再次 Raise。</summary>
    public bool RunPending(UIApplication app)
    {
        lock (Created)
        {
            if (!IsPending) return false;
            IsPending = false;
        }
        _handler.Execute(app);
        return true;
    }

    /// <summary>宿主一侧：把所有外部事件的待执行请求各跑一次，返回跑了几个。</summary>
    public static int RunAllPending(UIApplication app)
    {
        List<ExternalEvent> events;
        lock (Created) events = Created.ToList();
        return events.Count(e => e.RunPending(app));
    }
}

public class UIDocument
{
    public UIDocument(Document document)
    {
        Document = document;
        Selection = new Selection.Selection(document);
    }

    public Document Document { get; }

    public Selection.Selection Selection { get; }

    /// <summary>
    /// Only the ids are checked; unlike Revit, no view is changed or zoomed.
    /// </summary>
    public void ShowElements(ICollection<ElementId> elementIds)
    {
        if (elementIds.Count == 0) throw new ArgumentException("No elements to show.", nameof(elementIds));
        var missing = elementIds.FirstOrDefault(id => Document.GetElement(id) is null);
        if (missing is not null) throw new ArgumentException($"Element {missing} is not in the document.", nameof(elementIds));
    }
}

public class UIApplication
{
    private readonly Dictionary<Document, UIDocument> _uiDocuments = new();
    private UIDocument? _active;
    private bool _noneChosen;

    public UIApplication(Application application) => Application = application;

    public Application Application { get; }

    /// <summary>
    /// Always zero here, where Revit returns the handle of its main window.
    /// </summary>
    public IntPtr MainWindowHandle => IntPtr.Zero;

    /// <summary>未指定（或指定的文档已关闭）时取应用里最后打开的文档；显式设为 null 表示没有活动文档。</summary>
    public UIDocument? ActiveUIDocument
    {
        get => _active is { Document.IsClosed: false } || _noneChosen ? _active : _active = Fallback();
        // Revit's ActiveUIDocument has no setter; here null pins "no active document" until
        // another value is set.
        set
        {
            _active = value;
            _noneChosen = value is null;
        }
    }

    private UIDocument? Fallback()
    {
        var document = Application.Documents.LastOrDefault();
        if (document is null) return null;
        if (!_uiDocuments.TryGetValue(document, out var uiDocument)) _uiDocuments[document] = uiDocument = new UIDocument(document);
        return uiDocument;
    }
}

public class ExternalCommandData
{
    public UIApplication Application { get; set; } = new(new Application());
}

public class UIControlledApplication
{
    /// <summary>
    /// Revit gives this class no public constructor and raises its events itself; here tests raise
    /// them through the Raise methods below.
    /// </summary>
    public UIControlledApplication() : this(new ControlledApplication()) { }

    public UIControlledApplication(ControlledApplication controlledApplication) => ControlledApplication = controlledApplication;

    public ControlledApplication ControlledApplication { get; }

    public event EventHandler<ApplicationClosingEventArgs>? ApplicationClosing;

    public event EventHandler<ViewActivatedEventArgs>? ViewActivated;

    public void RaiseApplicationClosing() => ApplicationClosing?.Invoke(this, new ApplicationClosingEventArgs());

    public void RaiseViewActivated(View view) => ViewActivated?.Invoke(this, new ViewActivatedEventArgs(view));
}
