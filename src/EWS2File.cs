/*
 * Runs the mail service as a console program: Main calls Start, blocks until Ctrl+C and then calls
 * Stop. Start reads the General settings of EWS2File.ini. For every ExchangeMailbox_ section it
 * makes a folder under DataPath named after the mailbox and starts one ExchangeClientThread on its
 * own thread. It then purges old raw mails at once and every hour on a timer. Start sets the
 * public statics SysLog and sRawMailPath, which PurgeRawMails reads, so Start must run before any
 * logging or purge.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace nsEWS2File
{
    //
    // Writes each line, time-stamped, to the console and to EWS2File.log beside the INI file
    //
    public class SysLogger
    {
        public int DaysToKeepRawMails;

        public void SysLog(string sFormat, params object[] args)
        {
            // Without args the text is written as is, so a message with braces, such as "a {b}",
            // cannot make string.Format throw.
            string sLine = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + (args.Length == 0 ? sFormat : string.Format(sFormat, args));

            // One lock covers the console output and the file append from the mailbox threads and
            // the timer, so their lines do not interleave.
            lock (this)
            {
                Console.WriteLine(sLine);
                File.AppendAllText(Path.Combine(Path.GetDirectoryName(PrivateProfile.IniFileFullname()), "EWS2File.log"), sLine + Environment.NewLine);
            }
        }
    }

    public class EWS2File
    {
        public static SysLogger SysLog;
        public static string sRawMailPath;

        static List<ExchangeClientThread> clientThreads = new List<ExchangeClientThread>();
        static Timer purgeTimer;

        static void Main()
        {
            var stopRequested = new ManualResetEvent(false);
            // Cancelling the event keeps the process alive on Ctrl+C, so Main goes on to call
            // Stop.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopRequested.Set(); };

            Start();
            stopRequested.WaitOne();
            Stop();
        }

        //
        // One ExchangeClientThread for each section ExchangeMailbox_<mailbox>
        //
        public static void Start()
        {
            string sIniFile = PrivateProfile.IniFileFullname();

            SysLog = new SysLogger { DaysToKeepRawMails = PrivateProfile.GetIniFileInt(sIniFile, "General", "DaysToKeepRawMails", 0) };
            sRawMailPath = PrivateProfile.GetIniFileString(sIniFile, "General", "RawMailPath", "");
            if (SysLog.DaysToKeepRawMails != 0)
                Directory.CreateDirectory(sRawMailPath);

            foreach (string sSection in PrivateProfile.GetIniFileSections(sIniFile))
            {
                if (!sSection.StartsWith("ExchangeMailbox_", StringComparison.OrdinalIgnoreCase))
                    continue;

                var clientThread = new ExchangeClientThread(sSection.Substring("ExchangeMailbox_".Length));
                Directory.CreateDirectory(Path.Combine(PrivateProfile.DataPath(), clientThread.sMailbox));
                clientThread.ThreadIsRunning = true;
                new Thread(clientThread.RunThread).Start();
                clientThreads.Add(clientThread);
            }
            SysLog.SysLog("EWS2File started, {0} mailbox(es)", clientThreads.Count);

            PurgeRawMails();
            purgeTimer = new Timer(state => PurgeRawMails(), null, TimeSpan.FromHours(1), TimeSpan.FromHours(1));
        }

        public static void Stop()
        {
            purgeTimer.Dispose();
            foreach (var clientThread in clientThreads)
                clientThread.Shutdown();
            // The list is emptied so that a later Start, as the tests make, begins without the
            // stopped threads.
            clientThreads.Clear();
            SysLog.SysLog("EWS2File stopped");
        }

        // Removes the raw mails older than DaysToKeepRawMails days
        static void PurgeRawMails()
        {
            if (SysLog.DaysToKeepRawMails == 0)
                return;

            // With DaysToKeepRawMails=2, a RawMail_*.Log file last written 3 days ago is deleted,
            // one written yesterday is kept, and files of other names are never touched.
            foreach (string sFile in Directory.GetFiles(sRawMailPath, "RawMail_*.Log"))
                if (File.GetLastWriteTimeUtc(sFile) < DateTime.UtcNow.AddDays(-SysLog.DaysToKeepRawMails))
                    File.Delete(sFile);
        }
    }
}
