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

            public override bool TrySetMember(SetMemberBinder binder, object value)
            {
                _target.GetType().InvokeMember(binder.Name, Flags | BindingFlags.SetProperty, null, _target, new[] { value });
                return true;
            }

            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                result = _target.GetType().InvokeMember(binder.Name, Flags | BindingFlags.InvokeMethod, null, _target, args);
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
