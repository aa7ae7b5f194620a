// Stand-in for the EWS Managed API (Microsoft.Exchange.WebServices.Data), which no package registry serves.
// It holds only the members that EWS2File calls. Each call is a JSON POST over HTTPS (HttpWebRequest) to
// ExchangeService.Url, answered by stubs/exchange_standin.py, the stand-in for the Exchange server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2007_SP1, Exchange2010, Exchange2010_SP1, Exchange2010_SP2, Exchange2013, Exchange2013_SP1 }

    public enum WellKnownFolderName
    {
        Calendar, Contacts, DeletedItems, Drafts, Inbox, Journal, Notes, Outbox, SentItems, Tasks, MsgFolderRoot,
        PublicFoldersRoot, Root, JunkEmail, SearchFolders, VoiceMail, RecoverableItemsRoot, RecoverableItemsDeletions
    }

    public enum EventType { NewMail = 1, Copied = 5 }

    public enum DeleteMode { HardDelete, SoftDelete, MoveToDeletedItems }

    public enum BodyType { HTML, Text }

    public enum BasePropertySet { IdOnly, FirstClassProperties }

    public enum SortDirection { Ascending, Descending }

    // Only DateTimeReceived is known: the time a mail came into its folder
    public class PropertyDefinition { }

    public static class ItemSchema
    {
        public static readonly PropertyDefinition DateTimeReceived = new PropertyDefinition();
    }

    public abstract class SearchFilter
    {
        public class IsGreaterThan : SearchFilter
        {
            internal object Value;

            /// <summary>
            /// The property definition is dropped and only the value reaches the server, whereas
            /// the library's filter compares the given property.
            /// </summary>
            public IsGreaterThan(PropertyDefinition propertyDefinition, object value) { Value = value; }
        }
    }

    public class OrderByCollection
    {
        internal bool Ascending;

        /// <summary>
        /// Keeps only the direction of the last call and ignores the property, while the library's
        /// collection keeps each property with its direction.
        /// </summary>
        public void Add(PropertyDefinition propertyDefinition, SortDirection sortDirection) { Ascending = sortDirection == SortDirection.Ascending; }
    }

    public abstract class ExchangeCredentials
    {
        internal abstract string Authorization { get; }
    }

    public class WebCredentials : ExchangeCredentials
    {
        readonly string user;
        readonly string password;

        public WebCredentials(string user, string password, string domain)
        {
            this.user = string.IsNullOrEmpty(domain) ? user : domain + "\\" + user;
            this.password = password;
        }

        internal override string Authorization => "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
    }

    public class OAuthCredentials : ExchangeCredentials
    {
        readonly string token;

        public OAuthCredentials(string token) { this.token = token; }

        internal override string Authorization => "Bearer " + token;
    }

    public class ExchangeService
    {
        /// <summary>
        /// The version is ignored in this stub, while the library keeps it as the server version
        /// its requests state.
        /// </summary>
        public ExchangeService(ExchangeVersion requestedServerVersion) { }

        public ExchangeCredentials Credentials { get; set; }
        public bool UseDefaultCredentials { get; set; }
        public Uri Url { get; set; }

        internal T Call<T>(object request)
        {
            var http = (HttpWebRequest)WebRequest.Create(Url);
            http.Method = "POST";
            http.ContentType = "application/json";
            http.UseDefaultCredentials = UseDefaultCredentials;
            if (Credentials != null)
                http.Headers[HttpRequestHeader.Authorization] = Credentials.Authorization;
            var body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(request));
            using (var stream = http.GetRequestStream())
                stream.Write(body, 0, body.Length);
            using (var response = http.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return new JavaScriptSerializer().Deserialize<T>(reader.ReadToEnd());
        }

        public FindFoldersResults FindFolders(WellKnownFolderName parentFolderName, FolderView view)
        {
            return new FindFoldersResults { Folders = Call<List<Folder>>(new { Op = "FindFolders", Folder = parentFolderName.ToString(), Max = view.PageSize }) };
        }

        public List<EmailMessage> FindItems(WellKnownFolderName parentFolderName, SearchFilter searchFilter, ItemView view)
        {
            var after = ((SearchFilter.IsGreaterThan)searchFilter).Value;
            var items = Call<List<EmailMessage>>(new { Op = "FindItems", Folder = parentFolderName.ToString(), Max = view.PageSize, After = after, view.OrderBy.Ascending });
            items.ForEach(item => item.Service = this);
            return items;
        }

        /// <summary>
        /// The event types are not sent, so the subscription carries only folders, while the
        /// library subscribes to the given events only.
        /// </summary>
        public StreamingSubscription SubscribeToStreamingNotifications(FolderId[] folderIds, params EventType[] eventTypes)
        {
            var folders = Array.ConvertAll(folderIds, folderId => folderId.Name.ToString());
            var subscription = Call<StreamingSubscription>(new { Op = "Subscribe", Folders = folders });
            subscription.Service = this;
            return subscription;
        }
    }

    public class FolderId
    {
        internal WellKnownFolderName Name;

        public static implicit operator FolderId(WellKnownFolderName name) => new FolderId { Name = name };
    }

    public class FolderView
    {
        internal int PageSize;

        public FolderView(int pageSize) { PageSize = pageSize; }
    }

    public class ItemView
    {
        internal int PageSize;

        public ItemView(int pageSize) { PageSize = pageSize; }

        public PropertySet PropertySet { get; set; }
        public OrderByCollection OrderBy { get; } = new OrderByCollection();
    }

    public class PropertySet
    {
        public PropertySet(BasePropertySet basePropertySet) { }

        public BodyType RequestedBodyType { get; set; }
    }

    public class Folder
    {
        public string DisplayName { get; set; }
    }

    public class FindFoldersResults
    {
        public List<Folder> Folders { get; internal set; }
    }

    public class EmailAddress
    {
        public string Name { get; set; }
        public string Address { get; set; }
    }

    public class MessageBody
    {
        public string Text { get; set; }
    }

    public class InternetMessageHeader
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class EmailMessage
    {
        internal ExchangeService Service;

        public string Id { get; set; }
        public EmailAddress Sender { get; set; }
        public EmailAddress ReceivedBy { get; set; }
        public string Subject { get; set; }
        public DateTime DateTimeReceived { get; set; }
        public MessageBody Body { get; set; }
        public List<InternetMessageHeader> InternetMessageHeaders { get; set; }

        /// <summary>
        /// Only five properties are copied back and the property set supplies just the body type,
        /// whereas the library loads what the set names.
        /// </summary>
        public void Load(PropertySet propertySet)
        {
            var loaded = Service.Call<EmailMessage>(new { Op = "GetItem", Id, BodyType = propertySet.RequestedBodyType.ToString() });
            Sender = loaded.Sender;
            ReceivedBy = loaded.ReceivedBy;
            Subject = loaded.Subject;
            Body = loaded.Body;
            InternetMessageHeaders = loaded.InternetMessageHeaders;
        }

        public void Delete(DeleteMode deleteMode)
        {
            Service.Call<object>(new { Op = "Delete", Id, Mode = deleteMode.ToString() });
        }
    }

    public class StreamingSubscription
    {
        internal ExchangeService Service;

        public string Id { get; set; }

        public void Unsubscribe()
        {
            Service.Call<object>(new { Op = "Unsubscribe", Id });
        }
    }

    public class NotificationEventArgs : EventArgs { }

    public class SubscriptionErrorEventArgs : EventArgs
    {
        public Exception Exception { get; internal set; }
    }

    public class StreamingSubscriptionConnection : IDisposable
    {
        readonly ExchangeService service;
        readonly int lifetime;
        readonly List<StreamingSubscription> subscriptions = new List<StreamingSubscription>();
        volatile bool open;

        public event EventHandler<NotificationEventArgs> OnNotificationEvent;
        public event EventHandler<SubscriptionErrorEventArgs> OnSubscriptionError;
        public event EventHandler<SubscriptionErrorEventArgs> OnDisconnect;

        // lifetime: minutes until the connection raises OnDisconnect
        public StreamingSubscriptionConnection(ExchangeService service, int lifetime)
        {
            this.service = service;
            this.lifetime = lifetime;
        }

        public void AddSubscription(StreamingSubscription subscription) { subscriptions.Add(subscription); }

        public void RemoveSubscription(StreamingSubscription subscription) { subscriptions.Remove(subscription); }

        public void Open()
        {
            open = true;
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Close() { open = false; }

        public void Dispose() { open = false; }

        // Asks the server for the new mail of each subscription until closed, out of subscriptions or out of lifetime
        void Listen()
        {
            var end = DateTime.UtcNow.AddMinutes(lifetime);
            Exception error = null;
            try
            {
                while (open && subscriptions.Count > 0 && DateTime.UtcNow < end)
                    foreach (var subscription in subscriptions.ToArray())
                        try
                        {
                            if (service.Call<List<string>>(new { Op = "GetEvents", subscription.Id }).Count > 0)
                                OnNotificationEvent?.Invoke(this, new NotificationEventArgs());
                        }
                        catch (WebException ex) when (ex.Response != null)
                        {
                            subscriptions.Remove(subscription);
                            OnSubscriptionError?.Invoke(this, new SubscriptionErrorEventArgs { Exception = ex });
                        }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            OnDisconnect?.Invoke(this, new SubscriptionErrorEventArgs { Exception = error });
        }
    }
}
