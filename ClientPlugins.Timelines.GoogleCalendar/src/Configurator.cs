using System;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// The build's Google API keys, taken from the environment (GOOGLE_CLIENT_ID,
    /// GOOGLE_CLIENT_SECRET); a build without them cannot sign in.
    /// </summary>
    public static class Configurator
    {
        public const string GoogleApplicationName = "ClientPlugins.Timelines.GoogleCalendar";

        public static string GoogleClientId => Environment.GetEnvironmentVariable("GOOGLE_CLIENT_ID");

        public static string GoogleClientSecret => Environment.GetEnvironmentVariable("GOOGLE_CLIENT_SECRET");
    }
}
