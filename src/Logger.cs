/*
 * Appends one timestamped error line per call to exception.log, resolved against the current
 * directory, which Main sets to the executable's folder.
 */
using System;
using System.Globalization;
using System.IO;

namespace SybeRo
{
    internal static class Logger
    {
        public const string FileName = "exception.log";

        internal static void WriteError(Exception ex)
        {
            WriteError(ex.ToString());
        }

        internal static void WriteError(string message)
        {
            // Append mode creates a missing file and never truncates it, so entries accumulate
            // across runs.
            using (FileStream fileStream = new FileStream(FileName, FileMode.Append, FileAccess.Write))
            {
                using (StreamWriter myStreamWriter = new StreamWriter(fileStream))
                {
                    myStreamWriter.WriteLine("[ERROR]:[{0}]:{1}", DateTime.Now.ToString(CultureInfo.InvariantCulture), message);
                }
            }
        }
    }
}
