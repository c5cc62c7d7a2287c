using System;
using System.Windows.Automation;

namespace ManicTime.Client.Plugins.Edge;

/// <summary>
/// The address bar of an Edge window, found through UI Automation. Only these members touch UI
/// Automation, and their signatures name none of its types, so nothing loads it for other processes.
/// </summary>
internal static class EdgeAddressBar
{
	// The class name of the address bar edit control in Edge, whatever the language of its UI.
	private const string AddressBarClassName = "OmniboxViewViews";

	/// <summary>
	/// The text the address bar shows, or null when the window has no address bar.
	/// </summary>
	public static string ReadValue(IntPtr windowHandle)
	{
		var addressBar = Find(windowHandle);
		return addressBar == null
			? null
			: ((ValuePattern)addressBar.GetCurrentPattern(ValuePattern.Pattern)).Current.Value;
	}

	public static bool Exists(IntPtr windowHandle)
	{
		return Find(windowHandle) != null;
	}

	private static AutomationElement Find(IntPtr windowHandle)
	{
		return AutomationElement.FromHandle(windowHandle).FindFirst(TreeScope.Descendants,
			new AndCondition(
				new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit),
				new PropertyCondition(AutomationElement.ClassNameProperty, AddressBarClassName)));
	}
}
