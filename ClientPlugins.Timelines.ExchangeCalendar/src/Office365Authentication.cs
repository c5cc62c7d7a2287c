/*
 * Gets a calendar-read access token through Microsoft.Identity.Client and stores it, with the
 * serialized token cache, in the shared Office365Credentials object. RefreshTokenSilentlyAsync
 * first copies the cache bytes out of the credentials. The silent path loads those bytes into the
 * library's cache through CacheBeforeAccess, and CacheAfterAccess writes changes back into the
 * same field. SetGlobalCredentials then publishes the token together with those bytes. When silent
 * acquisition needs the user, it falls back to interactive sign-in in AuthenticateAsync. Other
 * errors are logged and not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Finkit.ManicTime.Shared.Logging;

using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Authentication
    {
        private readonly Office365Credentials _globalCredentials;
        /// <summary>
        /// These cache bytes pass between the credentials object and the library's token cache.
        /// CacheBeforeAccess reads them, CacheAfterAccess replaces them when the cache changes, and
        /// they are then handed to SetGlobalCredentials.
        /// </summary>
        private byte[] _serializedTokenCache;
        /// <summary>
        /// This is the format label saved next to the bytes, and it matches SerializeMsalV3 in
        /// CacheAfterAccess.
        /// </summary>
        private const string CacheType = "MsalV3";

        public Office365Authentication(Office365Credentials globalCredentials)
        {
            _globalCredentials = globalCredentials;
        }

        public async Task AuthenticateAsync()
        {
            var app = PublicClientApplicationBuilder.Create("ec58f7a2-66a8-484d-b7f4-4666447f4f15")
                .WithRedirectUri("http://localhost")
                .Build();

            // It is registered before the interactive call so the new tokens are serialized into
            // _serializedTokenCache before SetGlobalCredentials receives it.
            app.UserTokenCache.SetAfterAccess(CacheAfterAccess);

            var result = await app.AcquireTokenInteractive(new[] { "Calendars.Read" }).ExecuteAsync();

            _globalCredentials.SetGlobalCredentials(result, _serializedTokenCache, CacheType);
        }

        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate)
        {
            try
            {
                // It is loaded before either branch so that CacheBeforeAccess has bytes to
                // deserialize; if the cache reports no change, these same bytes are stored again.
                _serializedTokenCache = _globalCredentials.SerializedTokenCache;

                if (shouldAuthenticate)
                {
                    await AuthenticateAsync().ConfigureAwait(false);
                }
                else
                {
                    IPublicClientApplication app = PublicClientApplicationBuilder.Create("ec58f7a2-66a8-484d-b7f4-4666447f4f15")
                        .WithRedirectUri("http://localhost")
                        .Build();

                    // It deserializes the stored bytes when the library reads the cache, so
                    // GetAccountsAsync can find accounts that signed in before.
                    app.UserTokenCache.SetBeforeAccess(CacheBeforeAccess);

                    IEnumerable<IAccount> accounts = await app.GetAccountsAsync().ConfigureAwait(false);

                    // Once registered, it makes any cache update from the silent call refresh
                    // _serializedTokenCache.
                    app.UserTokenCache.SetAfterAccess(CacheAfterAccess);

                    // The first cached account is used; if the user must take part, this throws
                    // MsalUiRequiredException, which is handled below.
                    var result = await app.AcquireTokenSilent(new[] { "Calendars.Read" }, accounts.FirstOrDefault()).ExecuteAsync();
                    _globalCredentials.SetGlobalCredentials(result, _serializedTokenCache, CacheType);
                }
            }
            catch (Exception ex)
            {
                // When interaction is required, it falls back to interactive sign-in; any other
                // error is only logged, so callers see no exception.
                if (ex is MsalUiRequiredException)
                {
                    await AuthenticateAsync().ConfigureAwait(false);
                }
                else
                {
                    ApplicationLog.WriteError(ex);
                }
            }
        }

        private void CacheBeforeAccess(TokenCacheNotificationArgs args)
        {
            if (_serializedTokenCache != null)
            {
                try
                {
                    // It tries the MSAL v3 format first, then the older ADAL v3 format; each
                    // failure is logged and no exception leaves the callback.
                    args.TokenCache.DeserializeMsalV3(_serializedTokenCache);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    try
                    {
                        args.TokenCache.DeserializeAdalV3(_serializedTokenCache);
                    }
                    catch (Exception ex2)
                    {
                        ApplicationLog.WriteError(ex2);
                    }
                }
            }
        }

        private void CacheAfterAccess(TokenCacheNotificationArgs args)
        {
            // It serializes again only after a reported change, so an unchanged cache keeps the
            // bytes loaded from the credentials.
            if (args.HasStateChanged)
            {
                _serializedTokenCache = args.TokenCache.SerializeMsalV3();
            }
        }
    }
}
