/*
 * Builds each outgoing panel message as a JSON string whose type field tells the web side which
 * message it is. The messages are anonymous objects serialized with the shared options, so
 * renaming an anonymous member changes the field name the panel receives. Most methods only map
 * arguments onto fields; the category, parameter, preview and commit messages also shape, sort,
 * trim or total their data.
 */
using System.Collections.Generic;
using System.Linq;
using SheetLink.Core.Model;
using SheetLink.RevitModel;

namespace SheetLink.Interop;

/// <summary>
/// Serialized messages handed to the WebView2 document.
/// </summary>
internal static class Messages
{
    public static string Pong(string product, string version) =>
        JsonProtocol.Serialize(new { type = "pong", product, version });

    public static string Error(string action, string message) =>
        JsonProtocol.Serialize(new { type = "error", action, message });

    public static string Context(string? boundDoc, string? activeDoc, bool bound, string? path, bool saved, bool workshared) =>
        JsonProtocol.Serialize(new { type = "context", boundDoc, activeDoc, bound, path, saved, workshared });

    public static string DocumentMismatch(string boundDoc, string activeDoc) =>
        JsonProtocol.Serialize(new { type = "documentMismatch", boundDoc, activeDoc });

    public static string BoundDocumentClosed(string doc) =>
        JsonProtocol.Serialize(new { type = "boundDocumentClosed", doc });

    public static string ModelChanged() => JsonProtocol.Serialize(new { type = "modelChanged" });

    /// <summary>
    /// total sums the per-category counts, so counts 3 and 4 give 7 and an empty list gives 0.
    /// </summary>
    public static string Categories(IReadOnlyList<CategoryInfo> categories) =>
        JsonProtocol.Serialize(new
        {
            type = "categories",
            categories = categories.Select(c => new { id = c.Id, name = c.Name, count = c.Count }).ToList(),
            total = categories.Sum(c => c.Count),
        });

    /// <summary>
    /// Scope and Kind are sent as their ToString names. byCategory keys use the key's ToString
    /// value, and each list is sorted with OrdinalIgnoreCase, so "area" and "Area" sort together
    /// ahead of "Base".
    /// </summary>
    public static string Parameters(ParameterCatalog catalog) =>
        JsonProtocol.Serialize(new
        {
            type = "parameters",
            parameters = catalog.Entries.Select(p => new
            {
                selectionKey = p.SelectionKey,
                key = p.Key,
                name = p.Name,
                scope = p.Scope.ToString(),
                kind = p.Kind.ToString(),
                unit = p.UnitLabel,
                writable = p.Writable,
                count = p.ElementCount,
            }).ToList(),
            byCategory = catalog.ByCategory.ToDictionary(
                kv => kv.Key.ToString(),
                kv => kv.Value.OrderBy(k => k, System.StringComparer.OrdinalIgnoreCase).ToList()),
        });

    public static string JobProgress(string job, int done, int total) =>
        JsonProtocol.Serialize(new { type = "jobProgress", job, done, total });

    public static string ExportDone(string path, int elementCount, int typeCount, int categoryCount, IReadOnlyList<string> warnings) =>
        JsonProtocol.Serialize(new { type = "exportDone", path, elementCount, typeCount, categoryCount, warnings });

    public static string ExportCancelled() => JsonProtocol.Serialize(new { type = "exportCancelled" });

    /// <summary>
    /// Sends the workbook's recorded identity and the current document's identity side by side so
    /// the two can be compared; the current side carries only title, path, project info id and
    /// Revit version, and canUseTwoWay is passed through unchanged.
    /// </summary>
    public static string PreviewBlocked(string reason, string message, WorkbookMetadata workbook, DocumentFingerprint current, bool canUseTwoWay) =>
        JsonProtocol.Serialize(new
        {
            type = "previewBlocked",
            reason,
            message,
            workbook = new
            {
                title = workbook.DocumentTitle,
                path = workbook.DocumentPath,
                projectInfoUniqueId = workbook.ProjectInfoUniqueId,
                revitVersion = workbook.RevitVersion,
                exportedAt = workbook.ExportedAt == DateTime.MinValue ? (DateTime?)null : workbook.ExportedAt,
                schemaVersion = workbook.SchemaVersion,
            },
            current = new
            {
                title = current.Title,
                path = current.Path,
                projectInfoUniqueId = current.ProjectInfoUniqueId,
                revitVersion = current.RevitVersion,
            },
            canUseTwoWay,
        });

    public static string PreviewDone(MergePlan plan, ImportedWorkbook workbook, bool hasBaseline, PreviewSummary summary)
    {
        // Unchanged plans are filtered out before the cap, so at most 5000 plans that have
        // something to show are sent, which bounds the size of this message.
        const int detailLimit = 5000;
        var returnedPlans = plan.Plans
            .Where(p => p.Decision != ChangeDecision.Unchanged)
            .Take(detailLimit)
            .ToList();
        // truncated compares the full non-Unchanged count with what was sent: 6200 such plans give
        // shownPlans 5000 and truncated true. twoWay is the inverse of hasBaseline, and plan and
        // workbook warnings are merged with exact duplicates dropped.
        return JsonProtocol.Serialize(new
        {
            type = "previewDone",
            summary = new
            {
                elementCount = summary.ElementCount,
                typeCount = summary.TypeCount,
                willChangeElements = summary.WillChangeElements,
                unchangedElements = summary.UnchangedElements,
                conflictElements = summary.ConflictElements,
                skippedElements = summary.SkippedElements,
                invalidElements = summary.InvalidElements,
                safeWrites = summary.SafeWrites,
                conflictWrites = summary.ConflictWrites,
                totalPlans = summary.TotalPlans,
                baselineMissingRows = summary.BaselineMissingRows,
                shownPlans = returnedPlans.Count,
                truncated = plan.Plans.Count(p => p.Decision != ChangeDecision.Unchanged) > returnedPlans.Count,
            },
            twoWay = !hasBaseline,
            metadata = new
            {
                title = workbook.Metadata.DocumentTitle,
                path = workbook.Metadata.DocumentPath,
                projectInfoUniqueId = workbook.Metadata.ProjectInfoUniqueId,
                revitVersion = workbook.Metadata.RevitVersion,
                exportedAt = workbook.Metadata.ExportedAt == DateTime.MinValue ? (DateTime?)null : workbook.Metadata.ExportedAt,
                schemaVersion = workbook.Metadata.SchemaVersion,
                appVersion = workbook.Metadata.AppVersion,
            },
            warnings = plan.Warnings.Concat(workbook.Warnings).Distinct().ToList(),
            plans = returnedPlans,
        });
    }

    /// <summary>
    /// reportPath and reportError are both sent as given, null included. NotExported is sent here
    /// but not in previewDone, while safeWrites, conflictWrites and truncation fields appear only
    /// in the preview.
    /// </summary>
    public static string CommitDone(PreviewSummary summary, string? reportPath, string? reportError) =>
        JsonProtocol.Serialize(new
        {
            type = "commitDone",
            summary = new
            {
                elementCount = summary.ElementCount,
                typeCount = summary.TypeCount,
                changedElements = summary.ChangedElements,
                unchangedElements = summary.UnchangedElements,
                conflictElements = summary.ConflictElements,
                skippedElements = summary.SkippedElements,
                invalidElements = summary.InvalidElements,
                failedElements = summary.FailedElements,
                writtenParams = summary.WrittenParams,
                failedParams = summary.FailedParams,
                notExported = summary.NotExported,
            },
            reportPath,
            reportError,
        });

    /// <summary>
    /// path and cancelled are separate fields, and the recent list goes out with either outcome.
    /// </summary>
    public static string ImportFileResult(string? path, bool cancelled, IReadOnlyList<string> recent) =>
        JsonProtocol.Serialize(new { type = "importFile", path, cancelled, recent });

    public static string RecentFiles(IReadOnlyList<string> files) =>
        JsonProtocol.Serialize(new { type = "recentFiles", files });

    /// <summary>
    /// The settings object is serialized as passed, under the same camelCase and enum-name rules as
    /// every other message.
    /// </summary>
    public static string Settings(object settings) =>
        JsonProtocol.Serialize(new { type = "settings", settings });

    public static string SettingsSaved() => JsonProtocol.Serialize(new { type = "settingsSaved" });

    public static string ActionDone(string action, int count) =>
        JsonProtocol.Serialize(new { type = "actionDone", action, count });

    public static string Opened(string? path, string? error) =>
        JsonProtocol.Serialize(new { type = "opened", path, error });
}
