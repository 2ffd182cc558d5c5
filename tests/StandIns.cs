using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;

namespace TordaDor.Tests
{
    /// <summary>
    /// What the stand-ins and the mail sink that run.sh starts have received: the stand-ins'
    /// output lines and the mails in the sink's Maildir, both under .run/.
    /// </summary>
    public static class StandIns
    {
        private static readonly string RunDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".run");

        /// <summary>
        /// The output lines of the stand-ins that start with prefix and hold every one of parts.
        /// </summary>
        public static List<string> Lines(string prefix, params string[] parts)
        {
            string log = Path.Combine(RunDirectory, "stubs.log");
            using (StreamReader reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd().Split('\n').Where(l => l.StartsWith(prefix) && parts.All(l.Contains)).ToList();
            }
        }

        /// <summary>
        /// The raw mails (headers and body) in the sink that hold every one of parts; waits a
        /// little, since the sink writes a mail after it has answered.
        /// </summary>
        public static List<string> Mails(params string[] parts)
        {
            List<string> mails = new List<string>();
            for (int attempt = 0; attempt < 20 && mails.Count == 0; attempt++)
            {
                Thread.Sleep(100);
                mails = Directory.GetFiles(Path.Combine(RunDirectory, "mail", "new"))
                    .Select(File.ReadAllText)
                    .Where(m => parts.All(m.Contains))
                    .ToList();
            }
            return mails;
        }
    }
}
