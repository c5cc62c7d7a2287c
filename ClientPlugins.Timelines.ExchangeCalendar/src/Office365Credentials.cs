/*
 * Holds the current Office 365 access token, its expiry, the account name and the serialized token
 * cache with its format label, shared with Office365Authentication. Values come from the
 * constructor, from an authentication result through SetGlobalCredentials, or from saved timeline
 * options through SetGlobalCredentialsFromTimelineOptions. Every setter is private, so only these
 * members change the state.
 */
using System;
using System.Linq;

using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Credentials
    {
        internal DateTimeOffset ValidUntil { get; private set; }
        internal string AccessToken { get; private set; }
        internal string Username { get; private set; }
        internal byte[] SerializedTokenCache { get; private set; }
        /// <summary>
        /// The four-argument constructor does not set this, so it stays null there.
        /// </summary>
        internal string SerializedTokenCacheFormat { get; private set; }

        public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache)
        {
            ValidUntil = validUntilUtc;
            AccessToken = accessToken;
            Username = email;
            SerializedTokenCache = serializedTokenCache;
        }

        public Office365Credentials() { }

        /// <summary>
        /// The access token held, or null when nobody has signed in.
        /// </summary>
        public string GetToken() => AccessToken;

        public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
        {
            // The expiry is converted to UTC, the same basis as the constructor's validUntilUtc
            // parameter.
            ValidUntil = authResult.ExpiresOn.ToUniversalTime();
            Username = authResult.Account.Username;
            SerializedTokenCache = serializedTokenCache;
            SerializedTokenCacheFormat = serializedTokenCacheFormat;
            AccessToken = authResult.AccessToken;
        }

        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            try
            {
                // An expiry that cannot be parsed becomes DateTimeOffset.MinValue, so it reads as
                // long expired and the load does not fail.
                ValidUntil = DateTimeOffset.Parse(timeline.ValidUntilUtc);
            }
            catch (FormatException)
            {
                ValidUntil = DateTimeOffset.MinValue;
            }

            // Username is not touched here and keeps its earlier value.
            AccessToken = timeline.AccessToken;
            // Each stored element is cast to a byte to rebuild the cache bytes that
            // Office365Authentication deserializes.
            SerializedTokenCache = timeline.SerializedTokenCache.Select(a => (byte)a).ToArray();
            SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
