/*
 * Turns a merge plan and the imported workbook into a PreviewSummary, once before writing and once
 * after. Both methods count parameter-level plans directly, then group plans by (IsType, UniqueId)
 * so each element or type is counted once and placed in at most one outcome bucket by a fixed
 * priority. ForCommit reads WriteSucceeded, where a null value counts as neither written nor
 * failed.
 */
using System.Linq;
using SheetLink.Core.Model;
using SheetLink.RevitModel;

namespace SheetLink.Jobs;

internal static class SummaryBuilder
{
    public static PreviewSummary ForPreview(MergePlan plan, ImportedWorkbook workbook, int notExported)
    {
        var summary = new PreviewSummary
        {
            TotalPlans = plan.Plans.Count,
            SafeWrites = plan.Plans.Count(p => p.Decision == ChangeDecision.Write && p.DefaultSelected),
            ConflictWrites = plan.Plans.Count(p => p.Decision == ChangeDecision.Conflict),
            BaselineMissingRows = workbook.Sheets.Sum(s => s.Rows.Count(r => r.BaselineMissing)),
            NotExported = notExported,
        };
        foreach (var element in plan.Plans.GroupBy(p => (p.IsType, p.UniqueId)))
        {
            if (element.Key.IsType) summary.TypeCount++; else summary.ElementCount++;
            var willChange = element.Any(p => p.Decision == ChangeDecision.Write);
            var conflict = element.Any(p => p.Decision == ChangeDecision.Conflict);
            var invalid = element.Any(p => p.Decision == ChangeDecision.Invalid);
            var skipped = element.Any(p => p.Decision == ChangeDecision.Skip);
            // Priority is Write, Conflict, Invalid, Skip: an element with one Write plan and one
            // Conflict plan counts only as will-change, and an element whose plans are all
            // Unchanged lands in UnchangedElements.
            if (willChange) summary.WillChangeElements++;
            else if (conflict) summary.ConflictElements++;
            else if (invalid) summary.InvalidElements++;
            else if (skipped) summary.SkippedElements++;
            else summary.UnchangedElements++;
        }
        return summary;
    }

    public static PreviewSummary ForCommit(MergePlan plan, ImportedWorkbook workbook, int notExported)
    {
        var summary = new PreviewSummary
        {
            TotalPlans = plan.Plans.Count,
            WrittenParams = plan.Plans.Count(p => p.WriteSucceeded == true),
            FailedParams = plan.Plans.Count(p => p.WriteSucceeded == false),
            BaselineMissingRows = workbook.Sheets.Sum(s => s.Rows.Count(r => r.BaselineMissing)),
            NotExported = notExported,
        };
        foreach (var element in plan.Plans.GroupBy(p => (p.IsType, p.UniqueId)))
        {
            if (element.Key.IsType) summary.TypeCount++; else summary.ElementCount++;
            var failed = element.Any(p => p.WriteSucceeded == false);
            var changed = element.Any(p => p.WriteSucceeded == true);
            var conflict = element.Any(p => p.Decision == ChangeDecision.Conflict);
            var invalid = element.Any(p => p.Decision == ChangeDecision.Invalid);
            var skipped = element.Any(p => p.Decision == ChangeDecision.Skip);
            // Unlike the preview, an element can match no bucket, e.g. Unchanged plus a Write plan
            // whose WriteSucceeded is null; it still counts in ElementCount or TypeCount, so the
            // buckets need not sum to the total.
            var unchanged = element.All(p => p.Decision == ChangeDecision.Unchanged);
            if (failed) summary.FailedElements++;
            else if (changed) summary.ChangedElements++;
            else if (conflict) summary.ConflictElements++;
            else if (invalid) summary.InvalidElements++;
            else if (skipped) summary.SkippedElements++;
            else if (unchanged) summary.UnchangedElements++;
        }
        return summary;
    }
}
