/*
 * The core library's version, which the workbook metadata, the panel's pong and the report carry.
 */
namespace SheetLink.Core;

/// <summary>SheetLink.Core 的版本信息。</summary>
public static class CoreInfo
{
    /// <summary>产品版本号。</summary>
    public const string Version = "1.0.0";
}
