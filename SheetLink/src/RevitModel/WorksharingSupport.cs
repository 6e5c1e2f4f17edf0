/*
 * Turns an element's checkout status into a skip reason, where an empty string means writable. Any
 * element in a non-workshared document counts as writable, and so does an element owned by the
 * current user.
 */
using Autodesk.Revit.DB;

namespace SheetLink.RevitModel;

/// <summary>「工作集」：Document 级只读查询。
/// 按 WorksharingUtils.GetCheckoutStatus 给出跳过原因；只有当前用户拥有的元素可写，不自动借用。</summary>
internal static class WorksharingSupport
{
    /// <summary>判断能否写入元素；无法写入返回跳过原因；空串表示可写。非工作共享文档一律可写。</summary>
    public static string GetSkipReason(Document doc, ElementId elementId)
    {
        try
        {
            if (!doc.IsWorkshared) return string.Empty;
            var status = WorksharingUtils.GetCheckoutStatus(doc, elementId);
            return status switch
            {
                CheckoutStatus.OwnedByCurrentUser => string.Empty,
                CheckoutStatus.OwnedByOtherUser => "被他人签出",
                CheckoutStatus.NotOwned => "未签出（v1 不自动借用）",
                _ => "不可编辑",
            };
        }
        catch
        {
            // A failed status lookup returns empty, so the element counts as writable and the
            // write itself decides.
            return string.Empty;
        }
    }
}
