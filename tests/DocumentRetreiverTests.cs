using System.Linq;
using System.Runtime.InteropServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Xunit;

namespace Plugins.Tests
{
    public class DocumentRetreiverTests
    {
        private static IDocumentRetreiver Retreiver(string plugin)
        {
            return PluginHost.Load(plugin).GetAllInstances<IDocumentRetreiver>().Single();
        }

        [Fact]
        public void Acrobat_LooksUpOnlyAcrobat_AndLogsAFailedLookupOnce()
        {
            var acrobat = Retreiver("Plugins.Acrobat");
            Assert.IsType<Acrobat.AcrobatRetreiver>(acrobat);

            // Notepad is not Acrobat, so no lookup is made and nothing is logged.
            var other = PluginHost.CaptureLog(() => Assert.Null(acrobat.GetDocument(new ApplicationInfo { ProcessName = "notepad" })));
            Assert.Empty(other);

            var first = PluginHost.CaptureLog(() => Assert.Null(acrobat.GetDocument(new ApplicationInfo { ProcessName = "acrobat", WindowTitle = "a.pdf" })));
            Assert.Contains("ERROR", first);
            // This lookup fails too, with the name in another case, but only the first failure is
            // logged.
            var second = PluginHost.CaptureLog(() => Assert.Null(acrobat.GetDocument(new ApplicationInfo { ProcessName = "Acrobat", WindowTitle = "b.pdf" })));
            Assert.Empty(second);
        }

        [Fact]
        public void Inventor_AsksTheRunningInventorForAnyCaseOfItsName()
        {
            var inventor = Retreiver("Plugins.AutoDeskInventor");
            Assert.IsType<AutoDeskInventor.InventorRetriever>(inventor);

            Assert.Null(inventor.GetDocument(new ApplicationInfo { ProcessName = "notepad" }));
            // With no Inventor running, the COM failure reaches the caller instead of turning into
            // null.
            Assert.Throws<COMException>(() => inventor.GetDocument(new ApplicationInfo { ProcessName = "inventorse" }));
        }
    }
}
