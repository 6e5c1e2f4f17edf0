/*
 * Holds the user's chosen categories and parameter keys, with keys compared ignoring case, along
 * with plain records for result counts and for identifying a document.
 */
using System.Collections.Generic;

namespace SheetLink.RevitModel;

internal sealed class ExportSelection
{
    public HashSet<long> CategoryIds { get; } = new();
    /// <summary>
    /// Instance and type keys are kept in separate sets, so choosing a key at one scope does not
    /// select it at the other.
    /// </summary>
    public HashSet<string> InstanceKeys { get; } = new(System.StringComparer.OrdinalIgnoreCase);
    public HashSet<string> TypeKeys { get; } = new(System.StringComparer.OrdinalIgnoreCase);
}

internal sealed class PreviewSummary
{
    public int ElementCount { get; set; }
    public int TypeCount { get; set; }
    public int WillChangeElements { get; set; }
    public int UnchangedElements { get; set; }
    public int ConflictElements { get; set; }
    public int SkippedElements { get; set; }
    public int InvalidElements { get; set; }
    public int ChangedElements { get; set; }
    public int FailedElements { get; set; }
    public int SafeWrites { get; set; }
    public int ConflictWrites { get; set; }
    public int WrittenParams { get; set; }
    public int FailedParams { get; set; }
    public int TotalPlans { get; set; }
    public int BaselineMissingRows { get; set; }
    public int NotExported { get; set; }
}

/// <summary>
/// Identifying details of a document, each an empty string until it is set.
/// </summary>
internal sealed class DocumentFingerprint
{
    public string Title { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string ProjectInfoUniqueId { get; set; } = string.Empty;
    public string RevitVersion { get; set; } = string.Empty;
}
