/*
 * Stand-in for the Revit API (this is not Revit): the session-level Application with its open
 * documents and DocumentChanged event, and the ControlledApplication an add-in sees at startup
 * (it shares the Application's event).
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices;

public class Application
{
    /// <summary>
    /// In this stub VersionNumber is a settable property fixed at "2026"; in Revit it is read-only
    /// and reports the running release.
    /// </summary>
    public string VersionNumber { get; set; } = "2026";

    public DocumentSet Documents { get; } = new();

    public event EventHandler<DocumentChangedEventArgs>? DocumentChanged;

    /// <summary>把文档加入会话（视为已打开），返回该文档。</summary>
    public Document AddDocument(Document document)
    {
        if (document.Application is not null && document.Application != this)
            throw new ArgumentException("The document is open in another application.", nameof(document));
        document.Application = this;
        document.IsClosed = false;
        Documents.Insert(document);
        return document;
    }

    public bool CloseDocument(Document document)
    {
        if (!Documents.Erase(document)) return false;
        document.IsClosed = true;
        document.Application = null;
        return true;
    }

    public void RaiseDocumentChanged(DocumentChangedEventArgs args) => DocumentChanged?.Invoke(this, args);
}

public class ControlledApplication
{
    public ControlledApplication() : this(new Application()) { }

    public ControlledApplication(Application application) => Application = application;

    public Application Application { get; }

    public string VersionNumber => Application.VersionNumber;

    public event EventHandler<DocumentChangedEventArgs>? DocumentChanged
    {
        add => Application.DocumentChanged += value;
        remove => Application.DocumentChanged -= value;
    }

    public void RaiseDocumentChanged(DocumentChangedEventArgs args) => Application.RaiseDocumentChanged(args);
}
