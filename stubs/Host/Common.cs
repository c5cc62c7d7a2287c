// Stand-in of the host program's shared helpers that the plug-ins call: logging, COM lookup,
// late binding, a least-recently-used cache, URL extraction and document type names.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception)
        {
            Console.Error.WriteLine("ERROR " + exception);
        }
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        private const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);

        /// <summary>There is no COM here, so no application is ever running: this answers as the
        /// real lookup does then.</summary>
        public static object GetActiveObject(string progId)
        {
            throw new COMException($"Operation unavailable: no running object for {progId}", MK_E_UNAVAILABLE);
        }
    }

    public static class ReflectionDynamicWrapperExtension
    {
        /// <summary>Late-bound member access on the object through reflection.</summary>
        public static dynamic Dynamic(object target)
        {
            return new ReflectionDynamicWrapper(target);
        }

        private class ReflectionDynamicWrapper : DynamicObject
        {
            private const BindingFlags Flags = BindingFlags.Public | BindingFlags.Instance;
            private readonly object _target;

            public ReflectionDynamicWrapper(object target)
            {
                _target = target;
            }

            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                result = _target.GetType().InvokeMember(binder.Name, Flags | BindingFlags.GetProperty, null, _target, null);
                return true;
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.Foundation
{
    /// <summary>Keeps at most capacity entries (null: no bound), the least recently used going first,
    /// each for timeToLive after it was set (null: for ever).</summary>
    public class LruCache<TKey, TValue>
    {
        private readonly int? _capacity;
        private readonly TimeSpan? _timeToLive;
        private readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, DateTime SetAt)>> _entries = new Dictionary<TKey, LinkedListNode<(TKey, TValue, DateTime)>>();
        private readonly LinkedList<(TKey Key, TValue Value, DateTime SetAt)> _order = new LinkedList<(TKey, TValue, DateTime)>();

        public LruCache(int? capacity, TimeSpan? timeToLive)
        {
            _capacity = capacity;
            _timeToLive = timeToLive;
        }

        public TValue this[TKey key]
        {
            set
            {
                lock (_entries)
                {
                    if (_entries.TryGetValue(key, out var old))
                        _order.Remove(old);
                    else if (_capacity != null && _entries.Count >= _capacity)
                    {
                        _entries.Remove(_order.Last.Value.Key);
                        _order.RemoveLast();
                    }

                    _entries[key] = _order.AddFirst((key, value, DateTime.UtcNow));
                }
            }
        }

        public TValue GetValueOrDefault(TKey key)
        {
            if (key == null)
                return default;
            lock (_entries)
            {
                if (!_entries.TryGetValue(key, out var node))
                    return default;
                if (_timeToLive != null && DateTime.UtcNow - node.Value.SetAt > _timeToLive)
                {
                    _entries.Remove(key);
                    _order.Remove(node);
                    return default;
                }

                _order.Remove(node);
                _order.AddFirst(node);
                return node.Value.Value;
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class UrlHelper
    {
        private static readonly Regex UrlPattern = new Regex(@"(?:(?:https?|ftp)://|www\.)[^\s""'<>]+", RegexOptions.IgnoreCase);

        /// <summary>The first URL in the text, or null when it holds none.</summary>
        public static Uri ExtractUrl(string text)
        {
            var match = text == null ? null : UrlPattern.Match(text);
            if (match == null || !match.Success)
                return null;
            var url = match.Value.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "http://" + match.Value : match.Value;
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri : null;
        }
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class DocumentTypes
    {
        public const string WEBSITE = "web";
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ThreadHelper
    {
        /// <summary>Runs the work on a pool thread; what it throws is logged.</summary>
        public static void QueueUserWorkItem(Action work)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    work();
                }
                catch (Exception e)
                {
                    Logging.ApplicationLog.WriteError(e);
                }
            });
        }
    }

    /// <summary>Colours are ints: 0xRRGGBB, or 0xAARRGGBB where the alpha is given.</summary>
    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue)
        {
            return (red << 16) | (green << 8) | blue;
        }

        /// <summary>"#rrggbb" as 0xRRGGBB.</summary>
        public static int ToRgb(string color)
        {
            return Convert.ToInt32(color.TrimStart('#'), 16) & 0xFFFFFF;
        }

        /// <summary>"#rrggbb" as an opaque 0xAARRGGBB.</summary>
        public static int ToArgb(string color)
        {
            return unchecked((int)0xFF000000) | ToRgb(color);
        }
    }

    public static class EnumerableHelper
    {
        public static void Each<T>(IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }
}

namespace Finkit.ManicTime.Common
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    /// <summary>The current language's texts; here there are none, so a key reads as itself.</summary>
    public class Translation
    {
        public static Translation Current { get; } = new Translation();

        public string this[string key] => key;
    }

    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "timelines/add-exchange-calendar";
        public const string HelpAddGoogleTimeline = "timelines/add-google-calendar";
        public const string HelpAddOutlookTimeline = "timelines/add-outlook-calendar";
    }

    public static class RandomColorGenerator
    {
        /// <summary>A colour picked from the text, the same for the same text.</summary>
        public static int GetRandomColor(string text)
        {
            uint hash = 2166136261;
            foreach (var c in text)
                hash = (hash ^ c) * 16777619;
            return (int)(hash & 0xFFFFFF);
        }
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    public class Translator : Common.ITranslator
    {
        public string GetTranslation(string key) => Common.Translation.Current[key];
    }
}

namespace Finkit.ManicTime.Client.Views.WizardShared
{
    public static class ResourceLocator
    {
        /// <summary>The name of the calling plug-in's assembly, as pack URIs name it.</summary>
        public static string ExecutingAssemblyAlias
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get => Assembly.GetCallingAssembly().GetName().Name;
        }
    }
}

namespace Finkit.ManicTime.Shared.AppSettings
{
    public class GlobalAppSettings
    {
        /// <summary>When the day starts, after midnight.</summary>
        public TimeSpan DayStartShift { get; set; }

        public bool ShowDetailedTimelineData { get; set; }

        public AppSettingsSnapshot GetSnapshot(string userName = null, bool refresh = false)
        {
            return new AppSettingsSnapshot(DayStartShift);
        }
    }

    public class AppSettingsSnapshot
    {
        private readonly TimeSpan _dayStartShift;

        public AppSettingsSnapshot(TimeSpan dayStartShift)
        {
            _dayStartShift = dayStartShift;
        }

        public TimeSpan GetDayStartShiftAsTimeSpan() => _dayStartShift;
    }
}

namespace Finkit.ManicTime.Shared.DayStartShift
{
    public static class WindowsDayStartShiftHelper
    {
        /// <summary>Day numbers count days from 0001-01-01.</summary>
        public static int ToDayNumber(DateTime date) => (int)(date.Date - DateTime.MinValue).TotalDays;

        /// <summary>The start of the day: its midnight plus the shift.</summary>
        public static DateTime AsStartDateTime(int day, TimeSpan dayStartShift) => DateTime.MinValue.AddDays(day).Add(dayStartShift);
    }

    public static class DayStartShiftExtensions
    {
        /// <summary>The start of the (shifted) day that holds the time.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date + dayStartShift;

        /// <summary>The time with the shift taken off.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;
    }
}

namespace Finkit.ManicTime.Shared.Json
{
    public static class JsonSettings
    {
        /// <summary>Times are read and written as UTC.</summary>
        public static Newtonsoft.Json.JsonSerializerSettings Default { get; } = new Newtonsoft.Json.JsonSerializerSettings
        {
            DateTimeZoneHandling = Newtonsoft.Json.DateTimeZoneHandling.Utc
        };

        public static string Iso8601Formatted(this DateTimeOffset time) => time.ToString("o");
    }
}
