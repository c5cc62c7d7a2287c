// Stand-in of the host program's plug-in loading: a small container with constructor injection,
// and a loader that builds every [Plugin] class of the plug-in assemblies, as the host does at start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Ioc;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Shared.ObjectBuilding;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }

    public interface IServiceRegistry
    {
        void RegisterInstance<T>(T instance);

        /// <summary>Registers T, built with constructor injection once, on first use.</summary>
        void RegisterInstance<T>();
    }

    public class PluginSpec
    {
        public PluginSpec(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class PluginContext
    {
        public PluginContext(PluginSpec spec, string contentDir)
        {
            Spec = spec;
            ContentDir = contentDir;
        }

        public PluginSpec Spec { get; }

        /// <summary>The plug-in's folder.</summary>
        public string ContentDir { get; }
    }

    public class ServiceContainer : IServiceRegistry, IServiceLocator, IObjectBuilder
    {
        private readonly Dictionary<Type, List<Func<object>>> _services = new Dictionary<Type, List<Func<object>>>();

        public ServiceContainer()
        {
            RegisterInstance<IServiceRegistry>(this);
            RegisterInstance<IServiceLocator>(this);
            RegisterInstance<IObjectBuilder>(this);
        }

        public void RegisterInstance<T>(T instance)
        {
            Add(typeof(T), () => instance);
        }

        public void RegisterInstance<T>()
        {
            var instance = new Lazy<object>(() => Build(typeof(T)));
            Add(typeof(T), () => instance.Value);
        }

        private void Add(Type type, Func<object> get)
        {
            lock (_services)
            {
                if (!_services.TryGetValue(type, out var list))
                    _services[type] = list = new List<Func<object>>();
                list.Add(get);
            }
        }

        /// <summary>The instance registered last for T; an unregistered class is built anew.</summary>
        public T GetInstance<T>()
        {
            return (T)GetInstance(typeof(T));
        }

        /// <summary>Every instance registered for T, in the order of registration.</summary>
        public T[] GetAllInstances<T>()
        {
            List<Func<object>> list;
            lock (_services)
                list = _services.TryGetValue(typeof(T), out var found) ? found.ToList() : new List<Func<object>>();
            return list.Select(get => (T)get()).ToArray();
        }

        public object GetInstance(Type type)
        {
            Func<object> get = null;
            lock (_services)
            {
                if (_services.TryGetValue(type, out var list))
                    get = list[list.Count - 1];
            }

            if (get != null)
                return get();
            if (type.IsInterface || type.IsAbstract)
                throw new InvalidOperationException($"Nothing is registered for {type.FullName}.");
            return Build(type);
        }

        public T Build<T>()
        {
            return (T)Build(typeof(T));
        }

        /// <summary>Builds a new object through its widest public constructor that takes services only
        /// (values and strings are data, not services); each parameter comes from the extra values
        /// given, else from the container.</summary>
        public object Build(Type type, params object[] extras)
        {
            var constructor = type.GetConstructors()
                .Where(c => c.GetParameters().All(p => !p.ParameterType.IsValueType && p.ParameterType != typeof(string)))
                .OrderByDescending(c => c.GetParameters().Length).First();
            var arguments = constructor.GetParameters()
                .Select(p => extras.FirstOrDefault(p.ParameterType.IsInstanceOfType) ?? GetInstance(p.ParameterType))
                .ToArray();
            return constructor.Invoke(arguments);
        }
    }

    /// <summary>The host's start: registers what the host hands the plug-ins, then loads them.</summary>
    public static class StandInHost
    {
        /// <summary>Loads the plug-in assemblies (*Plugins.*.dll) of the folder, or only those named.</summary>
        public static ServiceContainer Start(string folder, string contentDir, params string[] pluginNames)
        {
            var container = new ServiceContainer();
            container.RegisterInstance<ILoggerFactory>(NullLoggerFactory.Instance);
            var registry = new TimelineRegistry();
            container.RegisterInstance(registry);
            container.RegisterInstance<ITimelineTypeRegistry>(registry);
            container.RegisterInstance<ISourceTypeRegistry>(registry);
            container.RegisterInstance<ITimelineEntityFactory>(registry);
            container.RegisterInstance<ITimelineFactory>(new TimelineFactory(registry));
            container.RegisterInstance<IPluginDataRepository>(new PluginDataRepository());
            container.RegisterInstance<ITranslator>(new Translator());
            container.RegisterInstance(new GlobalAppSettings());
            container.RegisterInstance(new TimelinesMessageClient());
            var assemblies = Directory.GetFiles(folder, "*Plugins.*.dll")
                .Where(f => pluginNames.Length == 0 || pluginNames.Contains(Path.GetFileNameWithoutExtension(f)))
                .OrderBy(f => f)
                .Select(Assembly.LoadFrom);
            PluginLoader.Load(container, assemblies, contentDir);
            return container;
        }
    }

    public static class PluginLoader
    {
        /// <summary>Builds each [Plugin] class of the assemblies with the container; each plug-in gets
        /// a PluginContext whose ContentDir is its assembly's folder, or contentDir when given.</summary>
        public static List<object> Load(ServiceContainer container, IEnumerable<Assembly> assemblies, string contentDir = null)
        {
            var plugins = new List<object>();
            foreach (var assembly in assemblies)
            {
                var context = new PluginContext(new PluginSpec(assembly.GetName().Name),
                    contentDir ?? Path.GetDirectoryName(assembly.Location));
                foreach (var type in LoadableTypes(assembly).Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
                    plugins.Add(container.Build(type, context));
            }

            return plugins;
        }

        /// <summary>The assembly's types that load here: a WPF view's type does not, as WPF is not
        /// available to the example and the tests.</summary>
        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.Ioc
{
    public interface IServiceLocator
    {
        T GetInstance<T>();
    }
}

namespace Finkit.ManicTime.Shared.ObjectBuilding
{
    public interface IObjectBuilder
    {
        /// <summary>A new T each time, built with constructor injection.</summary>
        T Build<T>();
    }
}
