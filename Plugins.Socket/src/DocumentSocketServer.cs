/*
 * Lets the tracker ask what document a process is showing and whether it is private, using JSON
 * messages that browser clients send over a WebSocket. SocketPluginServiceConfigurator registers a
 * SocketDocumentRetreiver singleton, whose constructor builds a DocumentSocketServer; that sets up
 * two ten-minute LRU caches, calls SetupWSS and starts a ten-second timer that calls SetupWSS
 * again. DocumentExtension writes each incoming message into the id cache or the lower-cased
 * process-name cache. GetDocument and IsPrivate look in the id cache first, then the name cache,
 * where known browser process names share one key. The caches are static and only exist once a
 * DocumentSocketServer has been constructed.
 */
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using WebSocketSharp;
using WebSocketSharp.Server;
using ErrorEventArgs = WebSocketSharp.ErrorEventArgs;

namespace Plugins.Socket
{
    [ApplicationStatusProvider(ApplicationStatusPriority = ApplicationStatusPriority.BeforeNormal)]
    public class SocketStatusProvider : IApplicationStatusProvider
    {
        /// <summary>
        /// Returns null when no message is cached for the process or its IsPrivate is unset, so
        /// other providers decide; true maps to Private, false to Normal.
        /// </summary>
        public ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle)
        {
            var isPrivate = DocumentSocketServer.IsPrivate(process.ProcessName, process.ProcessId);

            return isPrivate.HasValue ? (isPrivate != true ? ApplicationStatus.Normal : ApplicationStatus.Private) : null;
        }
    }

    /// <summary>
    /// Creating this retriever creates the socket server, which sets the static caches that
    /// GetDocument reads; the field only keeps that instance alive.
    /// </summary>
    public class SocketDocumentRetreiver : IDocumentRetreiver
    {
        private DocumentSocketServer documentSocketServer;

        public SocketDocumentRetreiver()
        {
            documentSocketServer = new DocumentSocketServer();
        }

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            return DocumentSocketServer.GetDocument(application.ProcessName, application.ProcessId);
        }
    }

    public class SocketPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // The retriever is built right here, not lazily, so the caches and server exist as
            // soon as services are configured.
            services
                .AddSingleton<IDocumentRetreiver>(new SocketDocumentRetreiver())
                .AddSingleton<IApplicationStatusProvider, SocketStatusProvider>();
        }
    }

    public partial class DocumentSocketServer
    {
        /// <summary>
        /// Static and shared by every instance; each DocumentSocketServer construction replaces
        /// both caches with empty ones.
        /// </summary>
        public static LruCache<int?, BrowserMessage> DocumentCacheById { get; private set; }
        public static LruCache<string, BrowserMessage> DocumentCacheByProcessName { get; private set; }
        WebSocketServer socketServer;
        int port = 51324;

        public DocumentSocketServer()
        {
            // Entries expire ten minutes after they are set, so a browser that stops sending
            // messages stops being reported.
            TimeSpan? maxAge = TimeSpan.FromMinutes(10);

            // Fires every ten seconds, repeatedly, for as long as the process runs.
            var timer = new System.Timers.Timer()
            {
                AutoReset = true,
                Interval = 10 * 1000
            };
            timer.Elapsed += OnTimedEvent;
            timer.Start();

            // Only age limits the caches; no size limit or size getter is given.
            DocumentCacheById = new LruCache<int?, BrowserMessage>(
                setOptions: null,
                maxAge: maxAge,
                maxCacheSize: null,
                sizeGetter: null,
                cleanCheckInterval: null,
                hasPriority: false
            );
            DocumentCacheByProcessName = new LruCache<string, BrowserMessage>(
                setOptions: null,
                maxAge: maxAge,
                maxCacheSize: null,
                sizeGetter: null,
                cleanCheckInterval: null,
                hasPriority: false
            );

            SetupWSS();
        }

        /// <summary>
        /// Null means either no cached message or one whose document name could not be derived.
        /// </summary>
        public static DocumentInfo GetDocument(string processName, int? processId)
        {
            var msg = GetMessage(processName, processId);
            if (msg == null)
            {
                return null;
            }

            return ConvertFromBrowserMessage(msg);
        }

        /// <summary>
        /// Explicit DocumentName and DocumentGroup from the message win; only missing ones are
        /// derived from Document and the type.
        /// </summary>
        private static DocumentInfo ConvertFromBrowserMessage(BrowserMessage browserMessage)
        {
            if (browserMessage.DocumentType == null)
            {
                return ConvertFromBrowserMessageAsUrl(browserMessage);
            }

            var documentType = browserMessage.DocumentType;
            var documentName = browserMessage.DocumentName ??
                ConvertDocumentName(browserMessage.Document, documentType);

            // A file document whose path does not parse as a URI gives no document at all.
            if (documentName == null)
            {
                return null;
            }
            var documentGroup = browserMessage.DocumentGroup ??
                ConvertDocumentGroup(documentName, documentType);

            return new DocumentInfo()
            {
                DocumentGroupName = documentGroup,
                DocumentName = documentName,
                DocumentType = documentType,
                Title = browserMessage.Title
            };
        }

        private static DocumentInfo ConvertFromBrowserMessageAsUrl(BrowserMessage browserMessage)
        {
            // This changes the message object passed in, so the recursive call sees a non-null
            // DocumentType and cannot recurse again.
            browserMessage.Document = browserMessage.Url;
            browserMessage.DocumentType = DocumentInfo.TypeUrl;
            return ConvertFromBrowserMessage(browserMessage);
        }

        /// <summary>
        /// Only file documents are normalised, to the parsed URI's string form; every other type
        /// keeps the raw text.
        /// </summary>
        private static string ConvertDocumentName(string document, string documentType)
        {
            if (documentType != DocumentInfo.TypeFile)
            {
                return document;
            }
            var uri = UriParserHelper.TryParse(document);
            if (uri == null)
            {
                return null;
            }
            return uri.ToString();
        }

        /// <summary>
        /// Domain and URL types group by host, and give null if the name does not parse; file types
        /// group by the last path segment; any other type uses the name itself.
        /// </summary>
        private static string ConvertDocumentGroup(string documentName, string documentType)
        {
            if (documentType == DocumentInfo.TypeDomain || documentType == DocumentInfo.TypeUrl)
            {
                var uri = UriParserHelper.TryParse(documentName);
                if (uri == null)
                {
                    return null;
                }
                return uri.Host;
            }

            if (documentType != DocumentInfo.TypeFile)
            {
                return documentName;
            }

            return Path.GetFileName(documentName);
        }

        /// <summary>
        /// A cached message with no IsPrivate value also yields null, the same as no message.
        /// </summary>
        public static bool? IsPrivate(string processName, int? processId)
        {
            var msg = GetMessage(processName, processId);
            if (msg == null)
            {
                return null;
            }

            return msg.IsPrivate;
        }

        /// <summary>
        /// The name is lower-cased, mapped, then lower-cased again to match the keys OnMessage
        /// stores; for example "Chrome" becomes "chrome", maps to "manictimeBrowser" and is looked
        /// up as "manictimebrowser".
        /// </summary>
        private static BrowserMessage GetMessage(string processName, int? processId) =>
            DocumentCacheById.GetValueOrDefault(processId) ??
            DocumentCacheByProcessName.GetValueOrDefault((_mapProcessNames.GetValueOrDefault(processName.ToLower()) ?? processName).ToLower());

        private void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            SetupWSS();
        }

        /// <summary>
        /// Keys must be lower case because the process name is lower-cased before lookup; these
        /// browsers all share the cache entry of a client that reports itself under the mapped
        /// name.
        /// </summary>
        public static Dictionary<string, string> _mapProcessNames = new Dictionary<string, string>
        {
            { "chrome", "manictimeBrowser" },
            { "msedge", "manictimeBrowser" },
            { "firefox", "manictimeBrowser" },
            { "browser", "manictimeBrowser" },
            { "brave", "manictimeBrowser" },
        };
    }
    public class DocumentExtension : WebSocketBehavior
    {
        public DocumentExtension()
        {
            // Makes the server ignore the client's Sec-WebSocket-Extensions header, so no
            // extension such as per-message compression is negotiated.
            this.IgnoreExtensions = true;
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            // A message with a ProcessId goes only into the id cache, and one without goes under
            // its lower-cased name; a newer message for the same key replaces the older one.
            var message = JsonConvert.DeserializeObject<BrowserMessage>(e.Data);
            if (!message.ProcessId.HasValue)
            {
                DocumentSocketServer.DocumentCacheByProcessName[message.ProcessName.ToLower()] = message;
            }
            else
            {
                DocumentSocketServer.DocumentCacheById[message.ProcessId.Value] = message;
            }
        }

        protected override void OnOpen()
        {
        }

        /// <summary>
        /// Nothing is removed on close, so a closed client's last message stays cached until it
        /// ages out.
        /// </summary>
        protected override void OnClose(CloseEventArgs e)
        {
        }

        protected override void OnError(ErrorEventArgs e)
        {
        }
    }
}
