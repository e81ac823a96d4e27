using Finkit.ManicTime.Shared;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System;
using System.Collections.Generic;
using System.IO;
using WebSocketSharp;
using WebSocketSharp.Server;
using Url = Finkit.ManicTime.Shared.Helpers.UriParserHelper;

namespace Plugins.Socket
{
    public partial class DocumentSocketServer
    {
        public static LruCache<int?, BrowserMessage> DocumentCacheById { get; private set; }
        public static LruCache<string, BrowserMessage> DocumentCacheByProcessName { get; private set; }

        public static Dictionary<string, string> _mapProcessNames = new()
        {
            ["msedge"] = "chrome",
            ["chromium"] = "chrome",
            ["brave"] = "chrome",
            ["opera"] = "chrome",
            ["vivaldi"] = "chrome",
        };

        private int _port;
        private WebSocketServer WebSocketServer;

        public DocumentSocketServer()
        {
#if DEBUG
            _port = 19935;
#else
            _port = 29935;
#endif
            TimeSpan? duration = TimeSpan.FromMinutes(3);

            System.Timers.Timer timer = new System.Timers.Timer
            {
                AutoReset = true,
                Interval = 5000
            };

            timer.Elapsed += Timer_Elapsed;
            timer.Start();

            DocumentCacheByProcessName = new LruCache<string, BrowserMessage>(null, duration, skipDoubleCheckLocking: true);
            DocumentCacheById = new LruCache<int?, BrowserMessage>(null, duration, skipDoubleCheckLocking: true);

            Refresh();
        }
        public static DocumentInfo GetDocument(string processName, int? processId)
        {
            BrowserMessage doc = GetDocumentMessage(processName, processId);

            if (doc == null)
            {
                return null;
            }

            return GetDocument(doc);
        }

        private static DocumentInfo GetDocument(BrowserMessage browserMessage)
        {
            if (browserMessage.DocumentType == null)
            {
                return ParseFromUrl(browserMessage);
            }

            string documentType = browserMessage.DocumentType;
            string document = browserMessage.DocumentName ?? ParseFromUrl(browserMessage.Document, documentType);

            if (document == null)
            {
                return null;
            }

            //extract document group name from url if it is not passed in message
            string documentGroup = browserMessage.DocumentGroup ?? ParseFromHost(document, documentType);

            return new DocumentInfo
            {
                DocumentGroupName = documentGroup,
                DocumentName = document,
                DocumentType = documentType,
                Title = browserMessage.Title,
            };
        }

        private static DocumentInfo ParseFromUrl(BrowserMessage browserMessage)
        {
            browserMessage.Document = browserMessage.Url;
            browserMessage.DocumentType = "website";

            return GetDocument(browserMessage);
        }

        private static string ParseFromUrl(string document, string documentType)
        {
            if (documentType == "website")
            {
                Uri url = Url.TryParse(document);
                if (url == null) { return null; }
                return url.ToString();
            }

            return document;
        }
        private static string ParseFromHost(string url, string documentType)
        {
            if (documentType == "website")
            {
                Uri uri = Url.TryParse(url);
                if (uri == null) { return null; }
                return uri.Host;
            }

            if (documentType != "applicationwindow")
            {
                return url;
            }

            //for an application window read document group (= application name) from executable path
            return Path.GetFileName(url);
        }

        public static bool? IsPrivate(string processName, int? processId)
        {
            BrowserMessage message = GetDocumentMessage(processName, processId);
            if (message == null) { return null; }
            return message.IsPrivate;
        }

        private static BrowserMessage GetDocumentMessage(string processName, int? processId)
        {
            BrowserMessage doc = DocumentCacheById.GetValueOrDefault(processId);

            if (doc == null)
            {
                doc = DocumentCacheByProcessName.GetValueOrDefault((_mapProcessNames.GetValueOrDefault(processName.ToLower()) ?? processName).ToLower());
            }

            return doc;
        }

        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Refresh();
        }
    }
}
