/*
 * End-to-end xUnit tests. Each test object takes a free loopback port and a temporary root holding
 * a mailbox Inbox folder, runs the Python script exchange_standin.py on that port, writes
 * EWS2File.ini beside the test binaries and calls EWS2File.Start. Tests put .eml files into the
 * mailbox, then poll the shared EWS2File.log and the .mail files under Data/Test every 200 ms for
 * up to 30 seconds. Dispose stops the program, kills the script and deletes the root. The INI
 * file, the log file and the program's static state are shared by every test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace nsEWS2File.Tests
{
    // Each test runs the program's start with an INI file it writes, against the Exchange stand-in on a free port
    public class EWS2FileTests : IDisposable
    {
        /// <summary>
        /// A new Guid per test object keeps each test's mailbox, data and raw-mail folders apart.
        /// </summary>
        readonly string sRoot = Path.Combine(Path.GetTempPath(), "ews2file-" + Guid.NewGuid().ToString("N"));
        readonly int iPort;
        Process standIn;
        bool bStarted;

        public EWS2FileTests()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            iPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Directory.CreateDirectory(Path.Combine(sRoot, "mbx", "Inbox"));
            // The old log is deleted so that Log and the message counts see only this test's
            // lines.
            File.Delete(LogFile);
        }

        public void Dispose()
        {
            Stop();
            if (standIn != null && !standIn.HasExited)
                standIn.Kill();
            Directory.Delete(sRoot, true);
        }

        static string LogFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EWS2File.log");
        // Read as the program writes it, with the file shared
        static string Log
        {
            get
            {
                if (!File.Exists(LogFile))
                    return "";
                using (var reader = new StreamReader(new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return reader.ReadToEnd();
            }
        }
        string[] MailFiles => Directory.Exists(Path.Combine(sRoot, "Data", "Test")) ? Directory.GetFiles(Path.Combine(sRoot, "Data", "Test"), "*.mail") : new string[0];

        void StartStandIn(string sFlags = "")
        {
            string sScript = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/exchange_standin.py");
            standIn = Process.Start(new ProcessStartInfo("python3", $"\"{sScript}\" --port {iPort} --mailbox \"{sRoot}/mbx\" --user tester --password pw {sFlags}") { UseShellExecute = false });
            // Waits until the script accepts TCP connections, and fails the test after 30 seconds.
            Assert.True(WaitFor(() => { try { new TcpClient("127.0.0.1", iPort).Close(); return true; } catch { return false; } }));
        }

        // The settings given stand before the defaults, and the first of two equal keys counts
        void Start(string sGeneral, string sMailbox)
        {
            File.WriteAllText(PrivateProfile.IniFileFullname(), $"[General]\n{sGeneral}\nDataPath={sRoot}/Data\nRawMailPath={sRoot}/Raw\nLogLevel=1\n" +
                $"[ExchangeMailbox_Test]\n{sMailbox}\nRetrieveMethod=1\nPollInterval=3600\nURI=https://127.0.0.1:{iPort}/EWS/Exchange.asmx\n" +
                "UserName=tester\nPassword=pw\nIgnoreServerCertificate=1\nAuthenticationRetryInterval=1\n");
            EWS2File.Start();
            bStarted = true;
        }

        void Stop()
        {
            // Before the first Start purgeTimer is null and EWS2File.Stop would throw, so Stop
            // runs only after a Start; the flag also keeps a second Stop from running.
            if (bStarted)
                EWS2File.Stop();
            bStarted = false;
        }

        void PutMail(string sName, string sFrom, string sSubject = "Hello")
        {
            string sFile = Path.Combine(sRoot, "mbx", "Inbox", sName);
            // A null sender writes no From header, and the filter test expects such a mail to be
            // logged as thrown from ''.
            File.WriteAllText(sFile, (sFrom == null ? "" : $"From: Sender Name <{sFrom}>\n") + $"To: Receiver Name <receiver@example.org>\nSubject: {sSubject}\n\nBody of {sName}\n");
            File.Move(sFile, sFile + ".eml");
        }

        static bool WaitFor(Func<bool> condition)
        {
            for (var end = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < end; Thread.Sleep(200))
                if (condition())
                    return true;
            return false;
        }

        [Fact]
        public void PollsTheFolderAndWritesEachMailWithItsRawMail()
        {
            StartStandIn();
            PutMail("1", "alice@example.com", "First");
            PutMail("2", "bob@example.com", "Second");
            Start("DaysToKeepRawMails=7", "");

            Assert.True(WaitFor(() => Log.Contains("Test: Polling mail finished")), Log);
            Assert.Contains("we found some folders (display name) 'Inbox'", Log);
            Assert.Equal(2, MailFiles.Length);
            // mail[4] is the subject line. The lines hold sender address, sender name, receiver
            // address, receiver name, subject and body, in that order.
            var lines = MailFiles.Select(File.ReadAllLines).Single(mail => mail[4] == "First");
            Assert.Equal(new[] { "alice@example.com", "Sender Name", "receiver@example.org", "Receiver Name", "First", "Body of 1" }, lines.Take(6));
            var rawMails = Directory.GetFiles(Path.Combine(sRoot, "Raw"), "RawMail_*.Log").Select(File.ReadAllText).ToList();
            Assert.Equal(2, rawMails.Count);
            Assert.Contains(rawMails, raw => raw.Contains("Subject: First") && raw.Contains("Body of 1"));

            Stop();
            Assert.Contains("EWS2File stopped", Log);
        }

        [Fact]
        public void WritesOnlyMailFromAllowedSendersOrDomains()
        {
            StartStandIn();
            PutMail("0", null);
            PutMail("1", "boss@a.com");
            PutMail("2", "anyone@B.org");
            PutMail("3", "boss@c.net");
            Directory.CreateDirectory(Path.Combine(sRoot, "Raw"));
            Start("AllowedSendersOrDomains=Boss@a.com, b.org\nDaysToKeepRawMails=0", "");

            Assert.True(WaitFor(() => Log.Contains("Test: Polling mail finished")), Log);
            Assert.Contains("Threw e-mail from 'boss@c.net'", Log);
            Assert.Contains("Threw e-mail from ''", Log);
            Assert.Equal(2, MailFiles.Length);
            Assert.Empty(Directory.GetFiles(Path.Combine(sRoot, "Raw")));
        }

        [Fact]
        public void DeleteMethodLeavesHardDeletesMovesOrSoftDeletesTheMail()
        {
            StartStandIn();
            foreach (int iDeleteMethod in new[] { 1, 2, 3, 0 })
            {
                // The log is cleared each round so that the two "Polling mail finished" lines
                // counted belong to this round.
                File.Delete(LogFile);
                PutMail("m" + iDeleteMethod, "a@example.com");
                Start("", "DeleteMethod=" + iDeleteMethod + "\nPollInterval=1");
                Assert.True(WaitFor(() => Regex.Matches(Log, "Test: Polling mail finished").Count == 2), Log);
                Stop();

                var found = new[] { "Inbox", "DeletedItems", "RecoverableItemsDeletions" }.Select(sFolder => File.Exists(Path.Combine(sRoot, "mbx", sFolder, "m" + iDeleteMethod + ".eml")));
                // DeleteMethod 0 leaves the mail in Inbox, 2 puts it in DeletedItems and 3 in
                // RecoverableItemsDeletions; with 1 the mail is in none of the three.
                Assert.Equal(new[] { iDeleteMethod == 0, iDeleteMethod == 2, iDeleteMethod == 3 }, found);
            }
            Assert.Equal(4, MailFiles.Length); // Once each, the mail left in the mailbox too

            // A mail that could not be written stays in the mailbox
            PutMail("x", "a@example.com");
            Start("", "DeleteMethod=1");
            // Removing the data folder after Start makes the write fail. The "Kunde inte spara"
            // line is then expected, and the mail must stay in Inbox even with DeleteMethod=1.
            Directory.Delete(Path.Combine(sRoot, "Data", "Test"), true);
            Assert.True(WaitFor(() => Log.Contains("Kunde inte spara")), Log);
            Stop();
            Assert.True(File.Exists(Path.Combine(sRoot, "mbx", "Inbox", "x.eml")));
        }

        [Fact]
        public void StreamingFetchesNewMailAtOnceAndSubscribesAgainAfterADisconnect()
        {
            StartStandIn();
            Start("", "RetrieveMethod=2\nDeleteMethod=1");
            Assert.True(WaitFor(() => Log.Contains("we found some folders")), Log);
            // The mail is put 1.5 s after the folder lookup is logged. With the default
            // PollInterval=3600, only the streaming path can fetch it within the 30-second wait.
            Thread.Sleep(1500);
            PutMail("1", "a@example.com");
            Assert.True(WaitFor(() => MailFiles.Length == 1), Log);

            // Killing the script drops the connection. The program must log the disconnect and,
            // once the script runs again, look up the folders a second time and fetch new mail
            // again.
            standIn.Kill();
            Assert.True(WaitFor(() => Log.Contains("Test: ExchangeService was disconnected")), Log);
            StartStandIn();
            Assert.True(WaitFor(() => Regex.Matches(Log, "we found some folders").Count == 2), Log);
            Thread.Sleep(1500);
            PutMail("2", "b@example.com");
            Assert.True(WaitFor(() => MailFiles.Length == 2), Log);
        }

        [Fact]
        public void WrongPasswordOrUntrustedCertificateIsLoggedAndRetried()
        {
            StartStandIn();
            PutMail("1", "a@example.com");
            // A wrong password and a checked certificate must each fail. With
            // AuthenticationRetryInterval=1 the failure is logged twice, which shows a retry, and
            // no mail is written.
            foreach (string sSetting in new[] { "Password=wrong", "IgnoreServerCertificate=0" })
            {
                File.Delete(LogFile);
                Start("", sSetting);
                Assert.True(WaitFor(() => Regex.Matches(Log, "Test: The ExchangeService was created but credentials seems to have failed").Count == 2), Log);
                Stop();
                Assert.Empty(MailFiles);
            }

            // Another server's certificate is checked
            Start("", $"URI=https://localhost:{iPort}/EWS/Exchange.asmx");
            Assert.True(WaitFor(() => Log.Contains("we found some folders")), Log);
            Assert.Throws<WebException>(() => WebRequest.Create($"https://127.0.0.1:{iPort}/").GetResponse());
        }

        [Fact]
        public void OAuthSignsInThroughMsalAndAWrongPasswordIsLogged()
        {
            StartStandIn();
            PutMail("1", "a@example.com");
            string sOAuth = $"AuthenticationMethod=2\nAzureCloudInstance=https://localhost:{iPort}\nTenantId=tenant\nClientId=client\nScopes=https://localhost/EWS.AccessAsUser.All|https://localhost/Mail.Read";

            // Password=wrong stands before the default Password=pw, so sign-in fails with the
            // logged message and no mail is written; the second Start signs in with pw.
            Start("", sOAuth + "\nPassword=wrong");
            Assert.True(WaitFor(() => Log.Contains("invalid username or password")), Log);
            Stop();
            Assert.Empty(MailFiles);

            Start("", sOAuth);
            Assert.True(WaitFor(() => MailFiles.Length == 1), Log);
        }

        [Fact]
        public void WindowsLoginReadsTheMailboxWithoutCredentials()
        {
            // The script runs with --windows, and the test expects the mail to be read with
            // AuthenticationMethod=1 even though Password=wrong is set.
            StartStandIn("--windows");
            PutMail("1", "a@example.com");
            Start("", "AuthenticationMethod=1\nPassword=wrong");
            Assert.True(WaitFor(() => MailFiles.Length == 1), Log);
        }

        [Fact]
        public void RawMailsOlderThanDaysToKeepRawMailsAreRemoved()
        {
            string sRaw = Path.Combine(sRoot, "Raw");
            Directory.CreateDirectory(sRaw);
            foreach (var sName in new[] { "RawMail_old.Log", "RawMail_new.Log", "Other.Log" })
            {
                File.WriteAllText(Path.Combine(sRaw, sName), "");
                File.SetLastWriteTimeUtc(Path.Combine(sRaw, sName), DateTime.UtcNow.AddDays(sName == "RawMail_new.Log" ? -1 : -3));
            }
            // RawMail_old.Log and Other.Log are 3 days old and RawMail_new.Log is 1 day old, so
            // DaysToKeepRawMails=2 removes only RawMail_old.Log. The check can follow Start at
            // once because Start runs the first purge before it returns.
            Start("DaysToKeepRawMails=2", "RetrieveMethod=9");

            Assert.Equal(new[] { "Other.Log", "RawMail_new.Log" }, Directory.GetFiles(sRaw).Select(Path.GetFileName).OrderBy(sName => sName));
        }

        [Fact]
        public void IniFileIsReadByTheWindowsProfileRules()
        {
            string sFile = Path.Combine(sRoot, "rules.ini");
            File.WriteAllText(sFile, "[general]\n  Key = first value \nkey=second\nCount=12abc\nWord=abc\n[ ExchangeMailbox_A ]\n");

            // "GENERAL" and "KEY" find the first value, trimmed. A key of another section is not
            // seen. "12abc" gives 12, "abc" gives 0 and a missing key gives the default 5. Section
            // names keep their case from the file, with the spaces inside the brackets trimmed.
            Assert.Equal("first value", PrivateProfile.GetIniFileString(sFile, "GENERAL", "KEY", "default"));
            Assert.Equal("default", PrivateProfile.GetIniFileString(sFile, "General", "Missing", "default"));
            Assert.Equal("default", PrivateProfile.GetIniFileString(sFile, "ExchangeMailbox_A", "Key", "default"));
            Assert.Equal(new[] { 12, 0, 5 }, new[] { "Count", "Word", "Missing" }.Select(sKey => PrivateProfile.GetIniFileInt(sFile, "General", sKey, 5)));
            Assert.Equal(new[] { "general", "ExchangeMailbox_A" }, PrivateProfile.GetIniFileSections(sFile));
        }
    }
}
