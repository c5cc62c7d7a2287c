using System;

namespace ManicTime.Client.Plugins.Edge;

public partial class EdgeApplicationStatusProvider
{
	/// <summary>
	/// True for an Edge window opened as an app (an installed site or --app): such a window has no
	/// address bar, a normal browser window has one.
	/// </summary>
	private bool IsApplicationMode(IntPtr windowHandle)
	{
		return !EdgeAddressBar.Exists(windowHandle);
	}
}
