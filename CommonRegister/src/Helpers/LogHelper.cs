/*
 * Appends diagnostic lines to one shared log file. A static lock serialises the appends from any
 * thread, and WriteExceptionLog formats an exception into a message before handing it to WriteLog.
 */
using System;
using System.IO;

namespace CommonRegister.Helpers
{
    /// <summary>
    /// Appends time-stamped lines to CommonRegister.log in a CommonRegister folder of the user's
    /// temp directory. Logging never throws.
    /// </summary>
    public static class LogHelper
    {
        /// <summary>
        /// Covers folder creation and the append together, so lines from threads of this process
        /// don't interleave.
        /// </summary>
        private static readonly object _lockObj = new object();

        public static string LogFolder { get; } = Path.Combine(Path.GetTempPath(), "CommonRegister");

        public static void WriteLog(string log)
        {
            try
            {
                lock (_lockObj)
                {
                    Directory.CreateDirectory(LogFolder);
                    File.AppendAllText(Path.Combine(LogFolder, "CommonRegister.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + log + Environment.NewLine);
                }
            }
            catch
            {
            }
        }

        public static void WriteExceptionLog(string format, Exception ex)
        {
            // The exception fills {0} in format through its ToString.
            WriteLog(string.Format(format, ex));
        }
    }
}
