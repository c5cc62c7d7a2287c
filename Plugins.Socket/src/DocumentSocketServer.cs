/*
 * Keeps two static LRU caches of browser messages, one keyed by process id and one by lowercased
 * process name, and turns a cached message into a DocumentInfo for the tracker. Each lookup tries
 * the id first, then the name, after mapping some browser process names onto one shared name. The
 * private-mode answer comes from the same lookup. The constructor builds both caches, calls
 * StartServer, and a timer calls StartServer again every minute. Because the caches are static,
 * building another instance replaces them for every caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Timers;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Foundation;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
    public partial class DocumentSocketServer
    {
        /// <summary>
        /// Keys match case-insensitively, so a process named "YANDEX" maps to "browser" and is
        /// looked up under that name.
        /// </summary>
        public static Dictionary<string, string> _mapProcessNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"Yandex", "browser"},
            {"YandexBrowser", "browser"}
        };

        public static LruCache<int?, BrowserMessage> DocumentCacheById { get; private set; }

        public static LruCache<string, BrowserMessage> DocumentCacheByProcessName { get; private set; }

        private int port = 990;

        private WebSocketServer server;

        public DocumentSocketServer()
        {
            // Cached entries expire after 120 minutes.
            TimeSpan? timeToLive = TimeSpan.FromMinutes(120);
            // With AutoReset set, this fires every 60,000 ms until it is stopped.
            var timer = new Timer()
            {
                AutoReset = true,
                Interval = 60_000 * 1
            };
            timer.Elapsed += onTimerElapsed;
            timer.Start();

            DocumentCacheById = new LruCache<int?, BrowserMessage>(null, timeToLive);
            DocumentCacheByProcessName = new LruCache<string, BrowserMessage>(null, timeToLive);
            StartServer();
        }

        public static DocumentInfo GetDocument(string processName, int? processId)
        {
            var browserMessage = getBrowserMessage(processName, processId);
            return browserMessage is not null ? getDocumentFromBrowserMessage(browserMessage) : null;
        }

        private static DocumentInfo getDocumentFromBrowserMessage(BrowserMessage e)
        {
            string type = e.DocumentType;

            if (type is null) // plain website
            {
                return fromWebsite(e);
            }

            var name = e.DocumentName ?? normalizeName(e.Document, type);

            if (name is null)
            {
                return null;
            }

            var group = e.DocumentGroup ?? NormalizeGroupName(name, type);

            return new DocumentInfo
            {
                Title = e.Title,
                DocumentType = type,
                DocumentName = name,
                DocumentGroupName = group
            };
        }

        /// <summary>
        /// Sets the type to WEBSITE before recursing, which ends the recursion after one step.
        /// Because it writes to the cached object, later lookups take the website path directly.
        /// </summary>
        private static DocumentInfo fromWebsite(BrowserMessage e)
        {
            e.DocumentType = DocumentTypes.WEBSITE;
            e.Document = e.Url;

            return getDocumentFromBrowserMessage(e);
        }

        private static string normalizeName(string name, string type)
        {
            switch (type)
            {
                case DocumentTypes.WEBSITE:
                    {
                        var uri = UrlHelper.ExtractUrl(name);
                        return uri is null ? null : uri.ToString();
                    }

                default:
                    return name;
            }
        }

        private static string NormalizeGroupName(string name, string type)
        {
            switch (type)
            {
                case DocumentTypes.WEBSITE:
                    {
                        var uri = UrlHelper.ExtractUrl(name);
                        return uri is null ? null : uri.Host;
                    }

                // For Word, the name is the full path, so "C:\Docs\a.docx" is grouped as "a.docx".
                case "Word":
                    return Path.GetFileName(name);

                default:
                    return name;
            }
        }

        /// <summary>
        /// Returns false both when nothing is cached and when the message leaves IsPrivate unset.
        /// </summary>
        public static bool IsPrivate(string processName, int? processId)
        {
            var browserMessage = getBrowserMessage(processName, processId);
            if (browserMessage?.IsPrivate is not null)
            {
                return (bool)browserMessage.IsPrivate;
            }

            return false;
        }

        /// <summary>
        /// A null id is still looked up in the id cache before falling back to the name. For the
        /// name, "YandexBrowser" becomes "browser", while an unmapped name is just lowercased.
        /// </summary>
        private static BrowserMessage getBrowserMessage(string processName, int? processId)
        {
            var browserMessage = DocumentCacheById.GetValueOrDefault(processId);
            if (browserMessage is null)
            {
                browserMessage = DocumentCacheByProcessName.GetValueOrDefault(_mapProcessNames.GetValueOrDefault(processName.ToLower())?.ToLower() ?? processName.ToLower());
            }

            return browserMessage;
        }

        /// <summary>
        /// Runs on every timer tick, once a minute.
        /// </summary>
        private void onTimerElapsed(object sender, ElapsedEventArgs e)
        {
            StartServer();
        }
    }
}
