/*
 * Registers one InventorRetriever as an IDocumentRetreiver in the host's service registry when the
 * plugin is constructed.
 */
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.AutoDeskInventor
{
	[Plugin]
	public class PluginRegistrator
	{
		public PluginRegistrator(IServiceRegistry serviceRegistry)
		{
			serviceRegistry.RegisterInstance<IDocumentRetreiver>(new InventorRetriever());
		}
	}
}
