using System;
using System.IO;
using System.Linq;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Xunit;

namespace Plugins.Tests
{
    /// <summary>UI Automation isn't here: only the answers for other processes run, and an Edge window
    /// shows itself by the attempt to load it.</summary>
    public class EdgeTests
    {
        [Fact]
        public void Edge_ReadsOnlyMsEdgeWindows_InAnyCase()
        {
            var container = PluginHost.Load("Plugins.Edge");
            var retreiver = Assert.IsType<ManicTime.Client.Plugins.Edge.EdgeUrlRetreiver>(container.GetAllInstances<IDocumentRetreiver>().Single());
            var provider = Assert.IsType<ManicTime.Client.Plugins.Edge.EdgeApplicationStatusProvider>(container.GetAllInstances<IApplicationStatusProvider>().Single());

            Assert.Null(provider.GetApplicationStatus(new ActiveProcess { ProcessName = "chrome" }, IntPtr.Zero));
            Assert.Null(retreiver.GetDocument(new ApplicationInfo { ProcessName = "msedgewebview2" }));

            Assert.Throws<FileNotFoundException>(() => provider.GetApplicationStatus(new ActiveProcess { ProcessName = "MSEdge" }, IntPtr.Zero));
            // The retriever logs the failed read and answers no document.
            Assert.Null(retreiver.GetDocument(new ApplicationInfo { ProcessName = "msedge" }));
        }
    }
}
