/*
 * Watches one Exchange mailbox over EWS and turns each new message into a text file on disk. The
 * constructor reads all settings for one mailbox section once; RunThread then loops about once a
 * second, building the ExchangeService through CreateExchangeService when none exists and the
 * retry interval has passed, optionally opening a streaming subscription whose handlers only set
 * flags, and calling GetNewEmails on a notification or when the poll interval is due. GetNewEmails
 * logs each message raw, checks its sender, writes accepted ones to the mail directory and then
 * applies the delete method. A failure drops the service through DisconnectAndDispose so the loop
 * rebuilds it later, and Shutdown stops the loop and waits for ThreadIsRunning to drop.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace nsEWS2File
{
    public class ExchangeClientThread
    {
        // Accessed from outside
        public bool ThreadShouldRun;
        /// <summary>
        /// RunThread sets this to false only after its loop has ended and DisconnectAndDispose has
        /// run, and Shutdown waits on it.
        /// </summary>
        public bool ThreadIsRunning;
        /// <summary>
        /// Used in the INI section name "ExchangeMailbox_" + sMailbox, as the prefix of log lines
        /// and as the subdirectory of the data path that output files go to.
        /// </summary>
        public string sMailbox;

        // Local
        int iRetrieveMethod;
        /// <summary>
        /// Seconds between timed polls; it is only used when RetrieveMethod is 1 or 3.
        /// </summary>
        int iPollInterval;
        /// <summary>
        /// 0 leaves mail in place and moves dtLastReceived forward, while 1, 2 and 3 delete each
        /// handled mail with the EWS hard, move-to-deleted-items or soft mode.
        /// </summary>
        int iDeleteMethod;
        DateTime dtLastPoll;
        string sURI;
        string sUserName;
        string sPassword;
        string sDomain;
        string sClientId;
        string sTenantId;
        string sAzureCloudInstance;
        int iFolderId;
        /// <summary>
        /// Taken from the pipe-separated Scopes value, so "a|b" gives two scopes and an empty value
        /// gives an array holding one empty string.
        /// </summary>
        string[] sScopes;
        int iExchangeVersion;
        int iAuthenticationMethod;
        bool bIgnoreServerCertificate;
        /// <summary>
        /// Seconds that must pass after a service creation attempt before RunThread tries again.
        /// </summary>
        int iAuthenticationRetryInterval;
        DateTime dtLastAuthenticationAttempt;
        /// <summary>
        /// Lower bound for the FindItems filter; only DeleteMethod 0 moves it forward, so with
        /// other methods it stays at MinValue and every item in the folder matches.
        /// </summary>
        DateTime dtLastReceived;
        /// <summary>
        /// Static and shared by every instance, because the certificate callback it feeds is
        /// process-wide and must know all URIs that skip the check.
        /// </summary>
        static System.Collections.Concurrent.ConcurrentDictionary<string, bool> URIsIgnoringServerCertificate = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>();

        Microsoft.Exchange.WebServices.Data.ExchangeService exchangeService = null;
        Microsoft.Exchange.WebServices.Data.StreamingSubscription streamingSubscription = null;
        Microsoft.Exchange.WebServices.Data.StreamingSubscriptionConnection connection = null;
        /// <summary>
        /// Set by OnEWSNotification on the subscription's callback thread and cleared by RunThread
        /// before it retrieves.
        /// </summary>
        bool bHaveGotNewMail = false;
        /// <summary>
        /// Set by the disconnect and subscription error handlers; RunThread reacts to it by tearing
        /// everything down.
        /// </summary>
        bool bSubscriptionFailed = false;

        /// <summary>
        /// Reads every setting once, so a changed value in the mailbox section needs a new
        /// instance. The three timestamps start at MinValue, so the first authentication attempt
        /// and the first timed poll are both due at once.
        /// </summary>
        public ExchangeClientThread(string sSection)
        {
            ThreadShouldRun = true;
            dtLastPoll = DateTime.MinValue.ToUniversalTime();
            dtLastAuthenticationAttempt = DateTime.MinValue.ToUniversalTime();
            dtLastReceived = DateTime.MinValue.ToUniversalTime();

            sMailbox = sSection;
            iRetrieveMethod = PrivateProfile.GetIniFileInt(PrivateProfile.IniFileFullname(), "ExchangeMailbox_" + sMailbox, "RetrieveMethod", 0);
            iPollInterval = PrivateProfile.GetIniFileInt(PrivateProfile.IniFileFullname(), "ExchangeMailbox_" + sMailbox, "PollInterval", 60);
            iDeleteMethod = PrivateProfile.GetIniFileInt(PrivateProfile.IniFileFullname(), "ExchangeMailbox_" + sMailbox, "DeleteMethod", 0);

            sURI = PrivateProfile.GetIniFileString(PrivateProfile.IniFileFullname(), "ExchangeMailbox_" + sMailbox, "URI", "");
            iExchangeVersion = PrivateProfile.GetIniFileInt(PrivateProfile.IniFileFullname(), "ExchangeMailbox_" + sMailbox, "ExchangeVersion", 0);
            iAuthenticationMethod = PrivateProfile.GetIniFileInt(PrivateProfile.IniFileFullname(), "ExchangeMailbox_" + sMailbox, "AuthenticationMethod", 0);
            iFolderId = PrivateProfile.GetIniFileInt(PrivateProfile.IniFileFullname(), "ExchangeMailbox_" + sMailbox, "FolderId", 4); // 4 = Inbox
            sUserName = PrivateProfile.GetIniFileString(PrivateProfile.IniFileFullname(), "ExchangeMailbox_" + sMailbox, "UserName", "");
            sPassword = PrivateProfile.GetIniFileString(PrivateProfile.IniFileFullname(), "ExchangeMailbox_" + sMailbox, "Password", "");
            sDomain = PrivateProfile.GetIniFileString(PrivateProfile.IniFileFullname(), "ExchangeMailbox_" + sMailbox, "Domain", "");
            bIgnoreServerCertificate = PrivateProfile.GetIniFileInt(PrivateProfile.IniFileFullname(), "ExchangeMailbox_" + sMailbox, "IgnoreServerCertificate", 0) != 0;

            sAzureCloudInstance = PrivateProfile.GetIniFileString(PrivateProfile.IniFileFullname(), "ExchangeMailbox_" + sMailbox, "AzureCloudInstance", "");
            sClientId = PrivateProfile.GetIniFileString(PrivateProfile.IniFileFullname(), "ExchangeMailbox_" + sMailbox, "ClientId", "");
            sTenantId = PrivateProfile.GetIniFileString(PrivateProfile.IniFileFullname(), "ExchangeMailbox_" + sMailbox, "TenantId", "");
            sScopes = PrivateProfile.GetIniFileString(PrivateProfile.IniFileFullname(), "ExchangeMailbox_" + sMailbox, "Scopes", "").Split('|');
            iAuthenticationRetryInterval = PrivateProfile.GetIniFileInt(PrivateProfile.IniFileFullname(), "ExchangeMailbox_" + sMailbox, "AuthenticationRetryInterval", 600);
        }

        public void CreateExchangeService()
        {
            if (bIgnoreServerCertificate)
            {
                URIsIgnoringServerCertificate[sURI] = true;
                // ServicePointManager holds one callback for the whole process; it accepts a
                // certificate without policy errors, or any certificate whose request URI string
                // matches a key in the shared dictionary exactly.
                System.Net.ServicePointManager.ServerCertificateValidationCallback = delegate (object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
                {
                    // **** Accept any certificate of the URI of a mailbox that ignores it, check all others
                    return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None || (sender is System.Net.WebRequest request && URIsIgnoringServerCertificate.ContainsKey(request.RequestUri.OriginalString));
                };
            }
            else
                System.Net.ServicePointManager.ServerCertificateValidationCallback = null;


            EWS2File.SysLog.SysLog(sMailbox + ": Creating the ExchangeService and its credentials");

            try
            {
                // The INI integer is cast straight to the ExchangeVersion enum, so it must match
                // one of that enum's members.
                exchangeService = new Microsoft.Exchange.WebServices.Data.ExchangeService((Microsoft.Exchange.WebServices.Data.ExchangeVersion)iExchangeVersion);

                switch (iAuthenticationMethod)
                {
                    // Basic authentication
                    case 0:
                        exchangeService.Credentials = new Microsoft.Exchange.WebServices.Data.WebCredentials(sUserName, sPassword, sDomain);
                        exchangeService.UseDefaultCredentials = false;
                        break;
                    // Windows authentication
                    case 1:
                        exchangeService.UseDefaultCredentials = true;
                        break;
                    case 2:
                        // OAuth through MSAL with the username and password flow; the token is
                        // fetched once here, so a new token is only obtained when the whole
                        // service is recreated.
                        var clientApp = Microsoft.Identity.Client.PublicClientApplicationBuilder.Create(sClientId).WithAuthority(sAzureCloudInstance, sTenantId, validateAuthority: true).Build();
                        System.Security.SecureString securePassword = new System.Net.NetworkCredential("", sPassword).SecurePassword;
                        var tokenTask = clientApp.AcquireTokenByUsernamePassword(sScopes, sUserName, securePassword).ExecuteAsync();
                        // Blocks this thread until the token call ends; a failure comes out as an
                        // exception that the outer catch logs, which leaves the service null.
                        tokenTask.Wait();

                        var authenticationResult = tokenTask.Result;
                        exchangeService.Credentials = new Microsoft.Exchange.WebServices.Data.OAuthCredentials(authenticationResult.AccessToken);
                        exchangeService.Url = new Uri(sURI);
                        break;
                }

                exchangeService.Url = new Uri(sURI);

                try
                {
                    // Listing up to 20 folders under the root is the check that the URI and
                    // credentials really work, because creating the service alone makes no
                    // request.
                    var folders = exchangeService.FindFolders(Microsoft.Exchange.WebServices.Data.WellKnownFolderName.MsgFolderRoot, new Microsoft.Exchange.WebServices.Data.FolderView(20)).Folders;
                    var sFoldersFound = "";
                    foreach (var folder in folders)
                    {
                        sFoldersFound += folder.DisplayName;
                        sFoldersFound += ",";
                    }
                    sFoldersFound = sFoldersFound.TrimEnd(',');

                    EWS2File.SysLog.SysLog(sMailbox + ": The ExchangeService and its credentials was created, we found some folders (display name) '{0}'", sFoldersFound);
                }
                catch (Exception exRes)
                {
                    // A null service makes RunThread try again once the retry interval has passed.
                    exchangeService = null;
                    EWS2File.SysLog.SysLog(sMailbox + ": The ExchangeService was created but credentials seems to have failed '{0}'", exRes.Message);
                }
            }
            catch (Exception ex)
            {
                EWS2File.SysLog.SysLog(sMailbox + ": Couldn't create ExchangeService, its credentials or URI '{0}'", ex.Message);
                exchangeService = null;
            }
        }

        /// <summary>
        /// Called for any end of the streaming connection, with or without an error, so every
        /// disconnect leads to a full rebuild on the next loop pass.
        /// </summary>
        private void OnEWSDisconnect(object sender, Microsoft.Exchange.WebServices.Data.SubscriptionErrorEventArgs args)
        {
            if (args.Exception != null && args.Exception.Message != null)
                EWS2File.SysLog.SysLog(sMailbox + ": ExchangeService was disconnected: '{0}'", args.Exception.Message);
            else
                EWS2File.SysLog.SysLog(sMailbox + ": ExchangeService was disconnected (no error occured)");
            bSubscriptionFailed = true;
        }

        // This handler only gets called when using streaming subscription
        private void OnEWSNotification(object sender, Microsoft.Exchange.WebServices.Data.NotificationEventArgs args)
        {
            EWS2File.SysLog.SysLog(sMailbox + ": Got notification");
            bHaveGotNewMail = true;
        }

        private void OnEWSSubscriptionError(object sender, Microsoft.Exchange.WebServices.Data.SubscriptionErrorEventArgs args)
        {
            EWS2File.SysLog.SysLog(sMailbox + ": ExchangeService subscription failed: '{0}'", args.Exception.Message);
            bSubscriptionFailed = true;
        }
       
        /// <summary>
        /// Tears down the connection, subscription and service, with each step in its own try so
        /// one failure does not skip the rest. The handlers are removed first so that a late event
        /// cannot set a flag again after cleanup.
        /// </summary>
        private void DisconnectAndDispose()
        {
            if (connection != null)
            {
                try
                {
                    connection.OnNotificationEvent -= OnEWSNotification;
                    connection.OnDisconnect -= OnEWSDisconnect;
                    connection.OnSubscriptionError -= OnEWSSubscriptionError;

                    try { connection.Close(); } catch { }
                    try { connection.RemoveSubscription(streamingSubscription); } catch { }
                    try { connection.Dispose(); } catch { }

                    connection = null;
                }
                catch
                {
                    connection = null;
                }
            }

            if (streamingSubscription != null)
            {
                try
                {
                    streamingSubscription.Unsubscribe();
                    streamingSubscription = null;
                }
                catch
                {
                    streamingSubscription = null;
                }
            }

            // Nulling the service is what makes RunThread call CreateExchangeService again,
            // subject to the retry interval.
            exchangeService = null;
            return;
        }

        /// <summary>
        /// Main loop for one mailbox. RetrieveMethod 1 polls on a timer, 2 relies only on streaming
        /// notifications, 3 does both, and 0 runs the loop without ever retrieving.
        /// </summary>
        public void RunThread()
        {
            // An out-of-range method skips the loop but still runs the cleanup and clears
            // ThreadIsRunning.
            if (iRetrieveMethod < 0 || iRetrieveMethod > 3)
                ThreadShouldRun = false;

            while (ThreadShouldRun)
            {
                // Teardown comes before the creation check below, so a failed subscription is
                // replaced in the same pass if the retry interval allows it.
                if (bSubscriptionFailed)
                {
                    bSubscriptionFailed = false;
                    DisconnectAndDispose();
                }

                // Example: with the default interval of 600, an attempt that failed at 10:00:00 is
                // retried on the first pass at or after 10:10:00; a service dropped at 10:20:00 is
                // rebuilt at once because the last attempt was more than 600 seconds earlier.
                if (exchangeService == null && (dtLastAuthenticationAttempt.AddSeconds(iAuthenticationRetryInterval) <= DateTime.UtcNow))
                {
                    CreateExchangeService();
                    dtLastAuthenticationAttempt = DateTime.UtcNow;

                    if (exchangeService == null)
                        EWS2File.SysLog.SysLog(sMailbox + ": Failed to create ExchangeService - we will try again at " + dtLastAuthenticationAttempt.AddSeconds(iAuthenticationRetryInterval).ToLocalTime());
                    else
                    {
                        // Are we supposed to use streaming subscription mode
                        if (iRetrieveMethod == 2 || iRetrieveMethod == 3)
                        {
                            try
                            {
                                // Clears both fields before subscribing so that a half-built
                                // subscription is not left behind when the calls below throw.
                                connection = null;
                                streamingSubscription = null;

                                // Subscribes to NewMail and Copied events on the configured folder
                                // only; the notification carries no item data and only triggers a
                                // normal GetNewEmails pass.
                                streamingSubscription = exchangeService.SubscribeToStreamingNotifications(
                                        new Microsoft.Exchange.WebServices.Data.FolderId[] { (Microsoft.Exchange.WebServices.Data.WellKnownFolderName)iFolderId },
                                        Microsoft.Exchange.WebServices.Data.EventType.NewMail,
                                        Microsoft.Exchange.WebServices.Data.EventType.Copied
                                        );
                                // The EWS connection lifetime is in minutes; when it runs out,
                                // OnDisconnect fires and the loop rebuilds the service and the
                                // subscription.
                                connection = new Microsoft.Exchange.WebServices.Data.StreamingSubscriptionConnection(exchangeService, 30); // Timeout can be 1 - 30

                                connection.AddSubscription(streamingSubscription);
                                connection.OnNotificationEvent += OnEWSNotification;
                                connection.OnDisconnect += OnEWSDisconnect;
                                connection.OnSubscriptionError += OnEWSSubscriptionError;
                                // Handlers are attached before Open so no event can be missed. If
                                // any step throws, the service stays in place and the mailbox goes
                                // on with timed polling alone, if that is enabled.
                                connection.Open();
                            }
                            catch (Exception exStreaming)
                            {
                                connection = null;
                                streamingSubscription = null;
                                EWS2File.SysLog.SysLog(sMailbox + ": SubscribeToStreamingNotifications failed, '{0}'", exStreaming.Message);
                            }
                        }
                    }
                }

                // Sets the pace of the loop: flags, the poll interval and ThreadShouldRun are
                // checked about once a second.
                Thread.Sleep(1000);

                if (exchangeService != null)
                {
                    // Decide if we should retrieve
                    if (bHaveGotNewMail == true)
                        bHaveGotNewMail = false;
                    else
                    {
                      // A notification skips the interval check altogether. Otherwise, with method
                      // 1 or 3 and the default interval of 60, a poll at 10:00:00 makes every pass
                      // continue until 10:01:00.
                      if (!(iRetrieveMethod == 1 || iRetrieveMethod == 3) ||
                            dtLastPoll.AddSeconds(iPollInterval) > DateTime.Now.ToUniversalTime())
                            continue; // No time to poll yet
                    }

                    GetNewEmails();
                    // Set after the retrieve finishes, so the interval is counted from the end of
                    // the last pass.
                    dtLastPoll = DateTime.Now.ToUniversalTime();
                }
            }
            // Is being shut down - clean up 
            DisconnectAndDispose();
            ThreadIsRunning = false;
        }


        /// <summary>
        /// Fetches up to 50 items per call, oldest first, received strictly after dtLastReceived;
        /// items left beyond that are taken on the next call. Any exception, including one from the
        /// write step, stops the batch before that mail's delete step and drops the service.
        /// </summary>
        void GetNewEmails()
        {
            try
            {
                // LogLevel and the allow list are read on each call rather than cached in a field.
                if (PrivateProfile.GetIniFileInt(PrivateProfile.IniFileFullname(), "General", "LogLevel", 0) > 0)
                    EWS2File.SysLog.SysLog(sMailbox + ": Polling mail started");

                var pset = new Microsoft.Exchange.WebServices.Data.PropertySet(Microsoft.Exchange.WebServices.Data.BasePropertySet.FirstClassProperties);
                pset.RequestedBodyType = Microsoft.Exchange.WebServices.Data.BodyType.Text;

                // First-class properties with the body as plain text; Load uses the same set below
                // so each message has its body before it is written.
                var oView = new Microsoft.Exchange.WebServices.Data.ItemView(50) { PropertySet = pset };
                oView.OrderBy.Add(Microsoft.Exchange.WebServices.Data.ItemSchema.DateTimeReceived, Microsoft.Exchange.WebServices.Data.SortDirection.Ascending);

                // Hämta listan med maila i vald mailfolder
                // The oldest first, after the last one that was left in it (DeleteMethod 0)
                //
                var emails = exchangeService.FindItems((Microsoft.Exchange.WebServices.Data.WellKnownFolderName)iFolderId, new Microsoft.Exchange.WebServices.Data.SearchFilter.IsGreaterThan(Microsoft.Exchange.WebServices.Data.ItemSchema.DateTimeReceived, dtLastReceived), oView);

                foreach (Microsoft.Exchange.WebServices.Data.EmailMessage email in emails)
                {
                    email.Load(pset); // Hämta innehll

                    // Runs before the sender check, so rejected mails are also kept in the raw log
                    // when that log is enabled.
                    StoreRawMail(email);

                    string sAllowedSendersOrDomains = PrivateProfile.GetIniFileString(PrivateProfile.IniFileFullname(), "General", "AllowedSendersOrDomains", "");

                    // A rejected mail still goes through the delete step below, so it is deleted
                    // or skipped past just like an accepted one.
                    if (FixupAndCheckIfDomainIsAllowed(email.Sender?.Address, sAllowedSendersOrDomains))
                    {
                        // Spara ned mailet i mailkatalogen
                        WriteFileToMailDirectory(email);
                        EWS2File.SysLog.SysLog("Accepted e-mail from '{0}', Subject: {1}", email.Sender?.Address, email.Subject);
                    }
                    else
                        EWS2File.SysLog.SysLog("Threw e-mail from '{0}', Subject: {1} (invalid domain or sender)", email.Sender?.Address, email.Subject);

                    
                    // Om mailet ska deletas i Email-Inbox

                    switch (iDeleteMethod)
                    {
                        // 0 - Leave in mailbox, the next poll goes on after it
                        case 0:
                            // The filter is strictly greater-than, so storing this time keeps the
                            // next call from fetching this message again.
                            dtLastReceived = email.DateTimeReceived;
                            break;
                        // 1 - Remove completely - no way back!
                        case 1:
                            email.Delete(Microsoft.Exchange.WebServices.Data.DeleteMode.HardDelete);
                            break;
                        // 2 - To deleted items
                        case 2:
                            email.Delete(Microsoft.Exchange.WebServices.Data.DeleteMode.MoveToDeletedItems);
                            break;

                        // 3 - Soft delete
                        case 3:
                            email.Delete(Microsoft.Exchange.WebServices.Data.DeleteMode.SoftDelete);
                            break;
                    }
                    Thread.Sleep(25);
                }
                if (PrivateProfile.GetIniFileInt(PrivateProfile.IniFileFullname(), "General", "LogLevel", 0) > 0)
                    EWS2File.SysLog.SysLog(sMailbox + ": Polling mail finished");
            } // try något gick fel
            catch (Exception ex)
            {
                // Dropping the service makes RunThread build a new one once the retry interval has
                // passed.
                EWS2File.SysLog.SysLog(sMailbox + ": Polling mail failed: " + ex.Message);
                DisconnectAndDispose();
            }
        
        }

        /// <summary>
        /// Clears the run flag and blocks the caller until RunThread has left its loop and cleaned
        /// up; a retrieve in progress finishes first.
        /// </summary>
        public void Shutdown()
        {
            //
            // Mailboxthreaded should stop
            //
            ThreadShouldRun = false;

            while (ThreadIsRunning)
            {
                Thread.Sleep(100);
            }
        }



        //
        // Is domain or sender in the AllowedSendersOrDomains list that forces
        // only those in the list to use the archive.
        //
        bool FixupAndCheckIfDomainIsAllowed(string sSender, string sAllowedSendersOrDomains)
        {
            //
            // Plocka ut domänen
            //
            string sDomain = "";

            // The domain is everything after the first '@'; a null sender throws here and leaves
            // the domain empty.
            try
            {
                if (sSender.IndexOf('@') >= 0)
                    sDomain = sSender.Substring(sSender.IndexOf('@') + 1).Trim();
            }
            catch { sDomain = ""; }

            // An empty list allows every sender, even one with no address.
            if (sAllowedSendersOrDomains.Length == 0) // Everyone is allowed
                return true;

            //
            // Loopa igenom listan med tillåtna absändare och domäner
            //
            string[] items = sAllowedSendersOrDomains.Split(',');

            // With a list set, a sender without a domain never matches.
            if (sDomain.Length == 0)
                return false;

            foreach (string item in items)
            {
                if (item.IndexOf('@') >= 0)
                {
                    if (item.Trim().Equals(sSender, StringComparison.OrdinalIgnoreCase))
                        return true;

                }
                else
                {
                    // Enbart domän
                    if (item.Trim().Equals(sDomain, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            return false; // Nej
        }

        //
        // Skriv ett textfile i samma format som EWS för att servern ska kunna indexera
        //
        public void WriteFileToMailDirectory(Microsoft.Exchange.WebServices.Data.EmailMessage emailMessage)
        {
            string sSenderAddress = "", sSenderName = "", sReceiverAddress = "", sReceiverName = "";
            // Each value stays "" when the property cannot be read.
            TryToGetNames(emailMessage, ref sSenderAddress, ref sSenderName, ref sReceiverAddress, ref sReceiverName);


            // The file name is the local time to the millisecond, under a subdirectory named after
            // the mailbox.
            string sFullPath = System.IO.Path.Combine(PrivateProfile.DataPath(), sMailbox, string.Format("{0:yyyyMMdd_HHmmss_fff}", DateTime.Now));

            try
            {
                // Six lines in a fixed order: sender address, sender name, receiver address,
                // receiver name, subject, then the body text, which can span many lines.
                using (System.IO.StreamWriter file = System.IO.File.CreateText(sFullPath + ".temp"))
                {
                    file.WriteLine(sSenderAddress);
                    file.WriteLine(sSenderName);
                    file.WriteLine(sReceiverAddress);
                    file.WriteLine(sReceiverName);
                    file.WriteLine(emailMessage.Subject);
                    try {
                        // A body that cannot be read becomes one empty line, so the first five
                        // lines keep their places.
                        file.WriteLine(emailMessage.Body.Text);
                    } catch { file.WriteLine(""); }
                    file.Close();
                }

                // The .mail name only appears once the content is complete; if a .mail file of
                // that name already exists, Move throws and the catch below rethrows.
                System.IO.File.Move(sFullPath + ".temp", sFullPath + ".mail");
            }
            catch (Exception ex)
            {
                EWS2File.SysLog.SysLog("Kunde inte spara mail till '" + sFullPath + "' (" + ex.Message + ")");
                throw; // Not saved: stop before the mail is deleted
            }
        }

        /// <summary>
        /// Fills the four values one at a time, each in its own try, so a missing Sender or
        /// ReceivedBy leaves only the values that depend on it unchanged.
        /// </summary>
        public void TryToGetNames(Microsoft.Exchange.WebServices.Data.EmailMessage emailMessage, ref string sSenderAddress, ref string sSenderName, ref string sReceiverAddress, ref string sReceiverName)
        {
            try
            {
                if (emailMessage.Sender.Address == null)
                    sSenderAddress = "";
                else
                    sSenderAddress = emailMessage.Sender.Address;
            }
            catch { }

            try
            {

                if (emailMessage.Sender.Name == null)
                    sSenderName = "";
                else
                    sSenderName = emailMessage.Sender.Name;
            }
            catch { }

            try
            {

                if (emailMessage.ReceivedBy.Address == null)
                    sReceiverAddress = "";
                else
                    sReceiverAddress = emailMessage.ReceivedBy.Address;
            }
            catch { }

            try
            {

                if (emailMessage.ReceivedBy.Name == null)
                    sReceiverName = "";
                else
                    sReceiverName = emailMessage.ReceivedBy.Name;
            }
            catch { }
        }

        /// <summary>
        /// Appends a readable copy of the mail to the raw log when DaysToKeepRawMails is not 0.
        /// Every error is swallowed, so this step never stops a mail from being processed.
        /// </summary>
        public void StoreRawMail(Microsoft.Exchange.WebServices.Data.EmailMessage emailMessage)
        {
            if (EWS2File.SysLog.DaysToKeepRawMails == 0) // Should not store raw mails
                return;

            // Locks on this instance, which keeps calls on the same object apart.
            lock (this)
            {

                try
                {
                    // One log file per mail, named by local time to the millisecond; AppendText
                    // adds to a file if that name already exists.
                    System.IO.StreamWriter file = System.IO.File.AppendText(EWS2File.sRawMailPath + @"\RawMail_" + string.Format("{0:yyyyMMdd_HHmmss_fff}", DateTime.Now) + ".Log");

                    var sSenderAddress = "";
                    var sSenderName = "";
                    var sReceiverAddress = "";
                    var sReceiverName = "";

                    try
                    {
                        TryToGetNames(emailMessage, ref sSenderAddress, ref sSenderName, ref sReceiverAddress, ref sReceiverName);

                        file.WriteLine("Mail received " + DateTime.Now.ToString() + ", " + sSenderAddress + " (" + sSenderName + "), " + sReceiverAddress + " (" + sReceiverName + ")");
                        file.WriteLine("------------------------------------HEADER------------------------------------------------");

                        // Reading the headers can fail, and a placeholder line is written in their
                        // place.
                        try {
                            foreach (Microsoft.Exchange.WebServices.Data.InternetMessageHeader header in emailMessage.InternetMessageHeaders)
                                file.WriteLine(header.Name + ": " + header.Value);
                        } catch
                        {
                            file.WriteLine("(Exchange internal - no message headers)");
                        }
                        
                        file.WriteLine("-------------------------------------BODY-------------------------------------------------");
                        try
                        {
                            file.WriteLine(emailMessage.Body.Text);
                        }
                        catch { }
                    }
                    catch { }

                    // Reached even when writing fails, because the inner catch swallows the error
                    // first.
                    file.Close();
                }
                catch { return; }
            } // lock
        }

    }
}
