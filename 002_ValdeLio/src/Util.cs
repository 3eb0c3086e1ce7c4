using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace ValdeLio {
    public static class Util {
        /// <summary>
        /// Milliseconds since the Unix epoch in UTC.
        /// </summary>
        public static long NowMs { get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds; } }
        /// <summary>
        /// No zone suffix, so the result is only unambiguous if callers pass UTC.
        /// </summary>
        public static string Iso(DateTime t) { return t.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Writes to a sibling .tmp then swaps it in, so a crash leaves either the old or the new
        /// file, never a half-written one.
        /// </summary>
        public static void AtomicWrite(string path, string text) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            // File.Replace needs an existing target, so the first write uses Move instead.
            if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
        }
        // For async ops with no native cancellation (TcpClient.ConnectAsync): the op keeps
        // running in the background, but the CALLER is released on time.
        public static async Task<T> WithTimeout<T>(Task<T> t, int ms, string what) {
            if (await Task.WhenAny(t, Task.Delay(ms)).ConfigureAwait(false) != t) throw new TimeoutException(what + " timed out");
            // Awaiting again surfaces the task's own exception rather than an AggregateException.
            return await t.ConfigureAwait(false);
        }
    }
}
