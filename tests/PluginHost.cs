using System;
using System.IO;
using Finkit.ManicTime.Shared.Plugins;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugins.Tests
{
    /// <summary>Loads plug-ins as the example does, and captures what the host logs.</summary>
    public static class PluginHost
    {
        public static ServiceContainer Load(params string[] pluginNames)
        {
            return StandInHost.Start(AppContext.BaseDirectory, null, pluginNames);
        }

        public static string CaptureLog(Action action)
        {
            // Console.Error is shared by the whole process, one reason test parallelization is
            // disabled. It is restored in finally even when an assertion in the action throws.
            var original = Console.Error;
            var log = new StringWriter();
            Console.SetError(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetError(original);
            }

            return log.ToString();
        }
    }
}
