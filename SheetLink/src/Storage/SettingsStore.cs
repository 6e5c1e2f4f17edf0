/*
 * Stores the add-in's settings as one indented JSON file under the roaming application data
 * folder. Load never throws: a missing, unreadable or null file yields fresh defaults. Each Save
 * helper reloads the whole file, replaces only its own part and writes it back, so window
 * placement, selection and recent files saved by different calls do not overwrite one another.
 * Failures are logged through Diag and swallowed.
 */
using SheetLink.Interop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;

namespace SheetLink.Storage;

internal sealed class AppSettings
{
    public List<long> CategoryIds { get; set; } = new();
    public List<string> InstanceKeys { get; set; } = new();
    public List<string> TypeKeys { get; set; } = new();
    public List<string> RecentFiles { get; set; } = new();
    public WindowPlacement Window { get; set; } = new();
}

internal sealed class WindowPlacement
{
    /// <summary>
    /// These sizes are the defaults until a placement is saved, and Left and Top stay null until
    /// then.
    /// </summary>
    public double Width { get; set; } = 1180;
    public double Height { get; set; } = 780;
    public double? Left { get; set; }
    public double? Top { get; set; }
}

internal static class SettingsStore
{
    private static readonly JsonSerializerOptions WriteOptions = new(JsonProtocol.Options)
    {
        WriteIndented = true
    };

    public static string BaseDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SheetLink");

    public static string SettingsPath => Path.Combine(BaseDir, "settings.json");

    public static void EnsureInitialized()
    {
        try { Directory.CreateDirectory(BaseDir); }
        catch (Exception ex) { Diag.WriteException("初始化设置目录失败", ex); }
    }

    public static AppSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return new AppSettings();
            var json = File.ReadAllText(SettingsPath, System.Text.Encoding.UTF8);
            // A file that holds only the JSON literal null deserializes to null, which also falls
            // back to defaults.
            return JsonSerializer.Deserialize<AppSettings>(json, JsonProtocol.Options) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            Diag.WriteException("读取设置失败", ex);
            return new AppSettings();
        }
    }

    public static void Save(AppSettings settings)
    {
        try
        {
            Directory.CreateDirectory(BaseDir);
            // Writes UTF-8 without a byte order mark.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, WriteOptions), new System.Text.UTF8Encoding(false));
        }
        catch (Exception ex) { Diag.WriteException("保存设置失败", ex); }
    }

    public static void SaveWindowState(Window window)
    {
        try
        {
            var settings = Load();
            settings.Window = new WindowPlacement
            {
                Width = window.Width,
                Height = window.Height,
                Left = window.Left,
                Top = window.Top
            };
            Save(settings);
        }
        catch (Exception ex) { Diag.WriteException("保存窗口位置失败", ex); }
    }

    public static void SaveSelection(
        IEnumerable<long> categoryIds,
        IEnumerable<string> instanceKeys,
        IEnumerable<string> typeKeys)
    {
        try
        {
            var settings = Load();
            // Ids are deduplicated by exact value and parameter keys ignoring case, so of "abc"
            // and "ABC" only the first one seen is kept.
            settings.CategoryIds = categoryIds.Distinct().ToList();
            settings.InstanceKeys = instanceKeys.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            settings.TypeKeys = typeKeys.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            Save(settings);
        }
        catch (Exception ex) { Diag.WriteException("保存选择失败", ex); }
    }

    public static List<string> AddRecent(string path)
    {
        try
        {
            var settings = Load();
            // Moves an existing entry to the front instead of duplicating it, matching
            // case-insensitively, then caps the list at five. For example, with [a, b, c, d, e],
            // adding C gives [C, a, b, d, e], while adding f to the same list gives [f, a, b, c,
            // d].
            settings.RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            settings.RecentFiles.Insert(0, path);
            if (settings.RecentFiles.Count > 5)
            {
                settings.RecentFiles = settings.RecentFiles.Take(5).ToList();
            }
            Save(settings);
            return settings.RecentFiles;
        }
        catch (Exception ex)
        {
            Diag.WriteException("保存最近文件失败", ex);
            // On failure the caller gets an empty list, not the stored one.
            return new List<string>();
        }
    }

    public static List<string> GetRecent()
    {
        try
        {
            // Entries whose file no longer exists are left out of the result only; the stored list
            // is not changed.
            return Load().RecentFiles.Where(File.Exists).Take(5).ToList();
        }
        catch
        {
            return new List<string>();
        }
    }
}
