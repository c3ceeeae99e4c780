using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using IrcDotNet;

namespace BF3Bot
{
    /// <summary>
    /// Appends HTML-formatted lines to files under "Logs". A new file is started after LogLifeSpan,
    /// and the oldest files are deleted while the directory exceeds MaxLogFilesSize.
    /// </summary>
    class DataLogger
    {
        private const long MaxLogFilesSize = 52428800; //Max size of log directory, in bytes (50 MB)
        private const long LogLifeSpan = 86400000; //How long individual log files should last, in milliseconds (24 hours)

        private string LogFileName; //Filename of the log file we're currently using
        private Stopwatch Timer;    //Keeps track of the time that has elapsed since the current log was created
        private bool Enabled;       //Saves data to log files
        
        /// <summary>
        /// Class constructor
        /// </summary>
        public DataLogger(bool E)
        {
            Enabled = E;
            if (Enabled)
            {
                Timer = new Stopwatch();
                Timer.Start();
                CreateNewLog();
            }
        }

        /// <summary>
        /// Picks a new log file in the local directory, and deletes old ones if need be
        /// </summary>
        private void CreateNewLog()
        {
            long size = 0;
            string FilePath = Path.Combine(Directory.GetCurrentDirectory(), "Logs");
            //Creates the log directory if it doesn't exist
            if (!Directory.Exists(FilePath))
            {
                Directory.CreateDirectory(FilePath);
            }
            List<string> OldLogFiles = new List<string>(Directory.GetFiles(FilePath));
            // Oldest first, so the deletion loop below removes the oldest files before newer ones.
            OldLogFiles.Sort((A, B) => File.GetLastWriteTime(A).CompareTo(File.GetLastWriteTime(B))); //Oldest first
            Dictionary<String, Int64> LogFileSizeMappings = new Dictionary<String, Int64>();
            //Restart the timer
            Timer = new Stopwatch();
            Timer.Start();
            //Pick the name of our new log file
            DateTime now = DateTime.Now;
            // Day-month-year, with ';' in place of ':' because ':' is not allowed in Windows file
            // names.
            string FileName = String.Format("{0:D2}-{1:D2}-{2:D4} {3:D2};{4:D2};{5:D2}", now.Day, now.Month, now.Year, now.Hour, now.Minute, now.Second);
            // This relative path resolves against the current directory at write time, the same
            // base used for FilePath.
            LogFileName = Path.Combine("Logs", FileName + ".html");
            //Check how much space all of the files are taking up, and remove old ones as needed.
            try
            {
                foreach (String file in OldLogFiles)
                {
                    FileInfo info = new FileInfo(file);
                    size += info.Length;
                    LogFileSizeMappings[file] = info.Length; //Count required, each file may have different sizes
                }
                // The new log is not counted, because it doesn't exist yet. Deletion stops once
                // the total is at most 50 MB, and this can remove every old file.
                while (size > MaxLogFilesSize)
                {
                    size -= LogFileSizeMappings[OldLogFiles.First()];
                    File.Delete(OldLogFiles.First());
                    OldLogFiles.RemoveAt(0);
                }
            }
            catch (Exception ex)
            {
                // Log is reached here with LogFileName already set and the timer just restarted,
                // so it doesn't rotate again. When this is called from Log, the nested lock(this)
                // is on the same thread and does not block.
                Log("Error while trying to delete excess log files: " + ex);
            }
        }

        /// <summary>
        /// Logs data, given as a string
        /// </summary>
        public void Log(String Line)
        {
            if (Enabled)
            {
                // Serializes writes and rotation across the thread pool workers calling Log.
                lock (this)
                {
                    //if we've been logging for a while, create a new file
                    if (Timer.ElapsedMilliseconds > LogLifeSpan)
                    {
                        CreateNewLog();
                    }
                    //Write the line to the log file
                    TextWriter LogWriter = File.AppendText(LogFileName);
                    // Line is written as-is inside PRE; LogIrcMsg HTML-encodes its fields before
                    // calling.
                    LogWriter.WriteLine("<PRE><FONT COLOR=\"#FF0000\">[" + DateTime.Now.ToString() + ", " + Timer.ElapsedMilliseconds + "]</FONT> " + Line + "</PRE>");
                    LogWriter.Close();
                }
            }
        }

        public void LogIrcMsg(IrcClient.IrcMessage Msg)
        {
            if (Enabled)
            {
                // Reads Parameters[0] and Parameters[1], so the message must carry at least two
                // parameters.
                string FinalMsg = "From IRC Server:" + "\n" + "Prefix:  " + WebUtility.HtmlEncode(Msg.Prefix) + "\n" + "Origin:  " + WebUtility.HtmlEncode(Msg.Parameters[0]) + "\n" + "Command: " + WebUtility.HtmlEncode(Msg.Command) + "\n" + "Message: " + WebUtility.HtmlEncode(Msg.Parameters[1]);
                Log(FinalMsg);
            }
        }
    }
}
