/*
 * Appends timestamped lines to one log file per day under the user's roaming application data
 * folder, serializing writers with a lock and swallowing every I/O error; the first write in a
 * process also deletes old logs.
 */
using System.IO;
using System.Text;

namespace SheetLink
{
    internal static class Diag
    {
        private static readonly object Gate = new object();
        private static readonly UTF8Encoding Utf8NoBom =
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        private static string? _logPath;
        /// <summary>
        /// Computed once on first access, so the date is fixed then and a session running past
        /// midnight keeps the earlier day's file.
        /// </summary>
        public static string LogPath => _logPath ??= BuildLogPath();

        private static bool _cleaned;

        public static string BaseDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SheetLink");

        private static string BuildLogPath()
        {
            string dir = Path.Combine(BaseDir, "logs");
            try { Directory.CreateDirectory(dir); } catch { /* 写日志时还会再建一次，这里只是先试着建一次 */ }
            return Path.Combine(dir, $"sheetlink-{DateTime.Now:yyyyMMdd}.log");
        }

        public static void Write(string message)
        {
            try
            {
                lock (Gate)
                {
                    string? dir = Path.GetDirectoryName(LogPath);
                    // Created again on each write because the attempt in BuildLogPath may have
                    // failed or the folder may have been removed.
                    Directory.CreateDirectory(dir!);
                    CleanupOldLogs(dir!);
                    // Each line starts with the time, such as 14:03:07.512, then two spaces and
                    // the message.
                    File.AppendAllText(
                        LogPath,
                        $"{DateTime.Now:HH:mm:ss.fff}  {message}{Environment.NewLine}",
                        Utf8NoBom);
                }
            }
            catch { /* 日志写不进去也不能让 SheetLink 挂掉 */ }
        }

        public static void WriteException(string context, Exception ex)
        {
            var sb = new StringBuilder();
            sb.AppendLine(context);
            int depth = 0;
            // Walks at most ten levels of inner exceptions, numbered [0], [1] and so on, and only
            // the outermost gets a stack trace.
            for (Exception? current = ex; current != null && depth < 10; current = current.InnerException, depth++)
            {
                sb.AppendLine($"  [{depth}] {current.GetType().FullName}");
                sb.AppendLine($"      Message: {current.Message}");
                if (depth == 0) sb.AppendLine($"      StackTrace: {current.StackTrace}");
            }
            Write(sb.ToString());
        }

        /// <summary>把 7 天前的日志删掉，只做一次（下次进程启动才会再删）。</summary>
        private static void CleanupOldLogs(string dir)
        {
            if (_cleaned) return;
            // The flag is set before trying, so a failed cleanup is not retried in this process.
            _cleaned = true;
            try
            {
                DateTime cutoff = DateTime.Now.AddDays(-7);
                foreach (string file in Directory.GetFiles(dir, "sheetlink-*.log"))
                {
                    // Age goes by last write time, not the name: at 10:00 the cutoff is 10:00
                    // seven days back, so a file last written at 09:00 that day is deleted.
                    if (File.GetLastWriteTime(file) < cutoff)
                        File.Delete(file);
                }
            }
            catch { /* 清理失败不影响正常使用 */ }
        }
    }
}
