using System;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.Logging;

namespace ManicTime.Client.Plugins.Edge;

/// <summary>
/// The document of an Edge window is the URL its address bar shows: a web page named by the URL,
/// grouped by its host. Other processes, and windows whose URL can't be read, get no document.
/// </summary>
public class EdgeUrlRetreiver: IDocumentRetreiver
{
	private readonly ILogger _logger;

	public EdgeUrlRetreiver(ILoggerFactory loggerFactory)
	{
		_logger = loggerFactory.CreateLogger<EdgeUrlRetreiver>();
	}

	public DocumentInfo GetDocument(ApplicationInfo application)
	{
		if (!EdgeProcessNameMatcher.IsEdgeProcess(application.ProcessName))
		{
			return null;
		}

		string value;
		try
		{
			value = EdgeAddressBar.ReadValue(application.WindowHandle);
		}
		catch (Exception e)
		{
			_logger.LogError(e, "Could not read the address bar of Edge window {WindowHandle}", application.WindowHandle);
			return null;
		}

		if (value == null)
		{
			return null;
		}

		// The address bar may leave out the scheme ("example.com/page"): such an address is https.
		var uri = UrlHelper.ExtractUrl(value.Contains("://") ? value : "https://" + value);
		if (uri == null)
		{
			return null;
		}

		return new DocumentInfo
		{
			DocumentType = DocumentTypes.WEBSITE,
			DocumentName = uri.ToString(),
			DocumentGroupName = uri.Host
		};
	}
}
