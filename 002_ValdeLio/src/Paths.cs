using System;
using System.IO;
using System.Security.Cryptography;

namespace ValdeLio {
    /// <summary>
    /// VALDELIO_DATA, when set, overrides the shared ProgramData folder; every other path here hangs
    /// off Data, so moving it moves config, token and logs together.
    /// </summary>
    public static class Paths {
        public static string Data {
            get { return Environment.GetEnvironmentVariable("VALDELIO_DATA") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ValdeLio"); }
        }
        public static string Config { get { return Path.Combine(Data, "node.json"); } }
        public static string Runtime { get { return Path.Combine(Data, "runtime.json"); } }
        public static string ApiToken { get { return Path.Combine(Data, "api.token"); } }
        public static string Logs { get { return Path.Combine(Data, "logs"); } }
        public static string LogFile { get { return Path.Combine(Logs, "valdelio.log"); } }
        /// <summary>
        /// Unlike the others this is the install folder, not the data folder.
        /// </summary>
        public static string AppDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }
    }
}
