/*
 * Stand-in for the Revit API (this is not Revit): ids, elements, element types, categories, the
 * element set, worksharing checkout status and the in-memory Document with its Transaction. The
 * document keeps its elements in memory, hands out ids and UniqueIds, and keeps an undo log so a
 * transaction that is not committed is rolled back.
 */
using System.Collections;
using Autodesk.Revit.Exceptions;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace Autodesk.Revit.DB;

public sealed class ElementId : IEquatable<ElementId>
{
    public ElementId(long id) => Value = id;

    public long Value { get; }

    public static ElementId InvalidElementId { get; } = new(-1);

    public bool Equals(ElementId? other) => other is not null && other.Value == Value;
    public override bool Equals(object? obj) => Equals(obj as ElementId);
    public override int GetHashCode() => Value.GetHashCode();
    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static bool operator ==(ElementId? left, ElementId? right) => left is null ? right is null : left.Equals(right);
    public static bool operator !=(ElementId? left, ElementId? right) => !(left == right);
}

public enum CategoryType { Model, Annotation, AnalyticalModel, Internal, Invalid }

public class Category
{
    public Category(ElementId id, string name, CategoryType categoryType = CategoryType.Model)
    {
        Id = id;
        Name = name;
        CategoryType = categoryType;
    }

    public ElementId Id { get; }
    public string Name { get; }
    public CategoryType CategoryType { get; }

    /// <summary>按 id 找文档认识的类别（元素用过的或登记过的）；找不到返回 null。</summary>
    public static Category? GetCategory(Document document, ElementId categoryId) => document.FindCategory(categoryId);
}

public class Element
{
    private Category? _category;

    /// <summary>
    /// Revit's Element has no public constructor; here any Element or subclass can be built
    /// directly and then placed with Document.AddElement.
    /// </summary>
    public Element(string name = "", Category? category = null)
    {
        Name = name;
        _category = category;
    }

    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    /// <summary>
    /// UniqueId and GroupId have public setters here, while Revit exposes both as read-only.
    /// </summary>
    public string UniqueId { get; set; } = string.Empty;
    public string Name { get; set; }
    public ElementId GroupId { get; set; } = ElementId.InvalidElementId;
    /// <summary>所属类型的 id；没有类型时为 InvalidElementId。</summary>
    public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
    public Document? Document { get; internal set; }
    public ParameterSet Parameters { get; } = new();

    public Category? Category
    {
        get => _category;
        // Revit's Element.Category has no setter; here setting it also registers the category with
        // the element's document, if it has one.
        set
        {
            _category = value;
            if (value is not null) Document?.AddCategory(value);
        }
    }

    public ElementId GetTypeId() => TypeId;

    /// <summary>
    /// Revit has no such method on Element; this one refuses a parameter that is already attached
    /// and otherwise appends it to Parameters.
    /// </summary>
    public Parameter AddParameter(Parameter parameter)
    {
        if (parameter.Element is not null) throw new ArgumentException("The parameter already belongs to an element.", nameof(parameter));
        parameter.Element = this;
        Parameters.Add(parameter);
        return parameter;
    }
}

public class ElementType : Element
{
    public ElementType(string name = "", Category? category = null) : base(name, category) { }
}

public class ProjectInfo : Element
{
    public ProjectInfo(string name = "Project Information") : base(name) { }
}

public class RevitLinkInstance : Element
{
    public RevitLinkInstance(string name = "", Category? category = null) : base(name, category) { }
}

public class View : Element
{
    public View(string name = "", Category? category = null) : base(name, category) { }
}

public class ElementSet : IEnumerable<Element>
{
    private readonly List<Element> _items = new();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public bool Insert(Element element)
    {
        if (_items.Contains(element)) return false;
        _items.Add(element);
        return true;
    }
    public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class DocumentSet : IEnumerable<Document>
{
    private readonly List<Document> _items = new();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public bool Contains(Document document) => _items.Contains(document);
    internal void Insert(Document document) { if (!_items.Contains(document)) _items.Add(document); }
    internal bool Erase(Document document) => _items.Remove(document);
    public IEnumerator<Document> GetEnumerator() => _items.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public enum CheckoutStatus { OwnedByCurrentUser, OwnedByOtherUser, NotOwned }

public static class WorksharingUtils
{
    /// <summary>
    /// Gives only what SetCheckoutStatus stored, and NotOwned for any other id, whatever
    /// IsWorkshared says; Revit reads the real worksharing state of the model.
    /// </summary>
    public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId) => document.GetCheckoutStatus(elementId);
}

public class Document
{
    private readonly SortedDictionary<long, Element> _elements = new();
    private readonly Dictionary<string, Element> _byUniqueId = new(StringComparer.Ordinal);
    private readonly Dictionary<long, Category> _categories = new();
    private readonly Dictionary<long, CheckoutStatus> _checkout = new();
    private readonly List<Action> _undo = new();
    private readonly List<ElementId> _added = new(), _modified = new(), _deleted = new();
    private readonly Units _units = new();
    private long _nextId = 1000;

    /// <summary>
    /// Revit's Document has no public constructor; this one also adds a ProjectInfo element at
    /// once, taking the first id, 1000.
    /// </summary>
    public Document(string title = "", string pathName = "")
    {
        Title = title;
        PathName = pathName;
        ProjectInformation = AddElement(new ProjectInfo());
    }

    public string Title { get; set; }
    public string PathName { get; set; }
    public bool IsWorkshared { get; set; }
    public ProjectInfo ProjectInformation { get; }
    public RevitApplication? Application { get; internal set; }
    internal bool IsClosed { get; set; }
    internal Transaction? OpenTransaction { get; set; }

    public Units GetUnits() => _units;

    public Element? GetElement(ElementId id) => id is not null && _elements.TryGetValue(id.Value, out var e) ? e : null;

    public Element? GetElement(string uniqueId) => uniqueId is not null && _byUniqueId.TryGetValue(uniqueId, out var e) ? e : null;

    /// <summary>加入元素：分配 Id（id 大于 0 时用它）与 UniqueId，登记类别。事务内加入的元素在回滚时移除。</summary>
    public T AddElement<T>(T element, long id = 0) where T : Element
    {
        if (element.Document is not null) throw new ArgumentException("The element already belongs to a document.", nameof(element));
        if (id <= 0) id = _nextId;
        if (_elements.ContainsKey(id)) throw new ArgumentException($"Element id {id} is already used.", nameof(id));
        if (element.UniqueId.Length == 0) element.UniqueId = $"{Guid.NewGuid():D}-{id:x8}";
        if (_byUniqueId.ContainsKey(element.UniqueId)) throw new ArgumentException($"UniqueId {element.UniqueId} is already used.", nameof(element));
        _nextId = Math.Max(_nextId, id + 1);
        element.Id = new ElementId(id);
        Insert(element);
        if (element.Category is not null) AddCategory(element.Category);
        // Revit creates elements only inside a transaction; here an add with no open transaction
        // goes through and is neither logged nor rolled back.
        if (OpenTransaction is not null)
        {
            _added.Add(element.Id);
            _undo.Add(() => Remove(element));
        }
        return element;
    }

    /// <summary>删除元素（须在已开始的事务内）；回滚时恢复。</summary>
    public ICollection<ElementId> Delete(ElementId elementId)
    {
        EnsureModifiable();
        if (GetElement(elementId) is not { } element) throw new ArgumentException($"No element with id {elementId}.", nameof(elementId));
        Remove(element);
        _deleted.Add(element.Id);
        _undo.Add(() => Insert(element));
        // Only the requested id comes back; Revit's Delete also removes dependent elements and
        // returns their ids, which this stub never does.
        return new List<ElementId> { element.Id };
    }

    public void AddCategory(Category category) => _categories.TryAdd(category.Id.Value, category);

    public void SetCheckoutStatus(ElementId elementId, CheckoutStatus status) => _checkout[elementId.Value] = status;

    internal CheckoutStatus GetCheckoutStatus(ElementId elementId)
        => _checkout.TryGetValue(elementId.Value, out var status) ? status : CheckoutStatus.NotOwned;

    internal Category? FindCategory(ElementId id) => id is not null && _categories.TryGetValue(id.Value, out var c) ? c : null;

    internal IReadOnlyList<Element> Snapshot() => _elements.Values.ToList();

    internal void EnsureModifiable()
    {
        if (OpenTransaction is null)
            throw new ModificationOutsideTransactionException($"Document '{Title}' cannot be modified outside of an open transaction.");
    }

    internal void RecordModified(ElementId id, Action undo)
    {
        if (!_modified.Contains(id)) _modified.Add(id);
        _undo.Add(undo);
    }

    internal void BeginLog() { _undo.Clear(); _added.Clear(); _modified.Clear(); _deleted.Clear(); }

    internal void RollBackLog()
    {
        for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
        BeginLog();
    }

    internal (List<ElementId> Added, List<ElementId> Modified, List<ElementId> Deleted) CommitLog()
    {
        var result = (_added.ToList(), _modified.Where(id => !_deleted.Contains(id) && !_added.Contains(id)).ToList(), _deleted.ToList());
        BeginLog();
        return result;
    }

    private void Insert(Element element)
    {
        _elements[element.Id.Value] = element;
        _byUniqueId[element.UniqueId] = element;
        element.Document = this;
    }

    private void Remove(Element element)
    {
        _elements.Remove(element.Id.Value);
        _byUniqueId.Remove(element.UniqueId);
        element.Document = null;
    }
}

public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

/// <summary>一个文档同时只能有一个已开始的事务；未 Commit 就 Dispose 会回滚。</summary>
public class Transaction : IDisposable
{
    private readonly Document _document;
    private TransactionStatus _status = TransactionStatus.Uninitialized;

    public Transaction(Document document, string name)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
        Name = name ?? string.Empty;
    }

    public string Name { get; }

    public TransactionStatus GetStatus() => _status;

    public TransactionStatus Start()
    {
        if (_status != TransactionStatus.Uninitialized) throw new InvalidOperationException("The transaction has already been started.");
        if (_document.OpenTransaction is not null) throw new InvalidOperationException("Another transaction is already open in this document.");
        _document.OpenTransaction = this;
        _document.BeginLog();
        return _status = TransactionStatus.Started;
    }

    public TransactionStatus Commit()
    {
        EnsureStarted();
        var (added, modified, deleted) = _document.CommitLog();
        _document.OpenTransaction = null;
        _status = TransactionStatus.Committed;
        // Revit can end a commit through failure handling; this Commit always ends Committed once
        // the transaction is started.
        if (added.Count + modified.Count + deleted.Count > 0)
            _document.Application?.RaiseDocumentChanged(new Events.DocumentChangedEventArgs(_document, added, modified, deleted));
        return _status;
    }

    public TransactionStatus RollBack()
    {
        EnsureStarted();
        _document.RollBackLog();
        _document.OpenTransaction = null;
        return _status = TransactionStatus.RolledBack;
    }

    public void Dispose()
    {
        if (_status == TransactionStatus.Started) RollBack();
        GC.SuppressFinalize(this);
    }

    private void EnsureStarted()
    {
        if (_status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
    }
}
