/*
 * Reads 'key=value' version data from a local file or a URL, parses version and integer strings,
 * and runs a handler on a repeating timer. Both version readers pass their lines to
 * ParseVersionLines, so a local file and a downloaded one give the same dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Timers;

namespace BF3Bot.Common
{
    internal static class Misc
    {
        // Reads a version file, one 'key=value' a line.
        public static Dictionary<string, string> ParseVersionFile(string FilePath)
        {
            return ParseVersionLines(File.ReadAllLines(FilePath));
        }

        // Reads the version file 'Name' found at 'Url'.
        public static Dictionary<string, string> GetUpdateInfo(string Url, string Name)
        {
            // Blocks on Result until the download ends, so a failed request is thrown as an
            // AggregateException; the address is Url + Name joined as they are.
            using (HttpClient Client = new HttpClient())
                return ParseVersionLines(Client.GetStringAsync(Url + Name).Result.Split('\n'));
        }

        private static Dictionary<string, string> ParseVersionLines(IEnumerable<string> Lines)
        {
            Dictionary<string, string> Pairs = new Dictionary<string, string>();

            foreach (string Line in Lines)
            {
                int Split = Line.IndexOf('=');
                // Split > 0 skips lines with no '=' and lines whose key would be empty; a repeated
                // key keeps its last value, and Trim also removes the '\r' that splitting on '\n'
                // leaves.
                if (Split > 0)
                    Pairs[Line.Substring(0, Split).Trim()] = Line.Substring(Split + 1).Trim();
            }

            return Pairs;
        }

        public static Version ParseVersion(string Ver)
        {
            return new Version(Ver);
        }

        public static bool IsInt(string Str)
        {
            int Num;
            return int.TryParse(Str, out Num);
        }

        // Calls its handler every Interval ms, and once right away when RunNow is set.
        public class BFTimer
        {
            private System.Timers.Timer Timer;

            public BFTimer(double Interval, ElapsedEventHandler Handler, bool RunNow = false)
            {
                Timer = new System.Timers.Timer(Interval);
                Timer.Elapsed += Handler;
                Timer.Start();

                // The first run has null event args and can overlap a timer tick.
                if (RunNow)
                    ThreadPool.QueueUserWorkItem(State => Handler(this, null));
            }

            public void StopTimer()
            {
                Timer.Stop();
                Timer.Dispose();
            }
        }
    }
}
