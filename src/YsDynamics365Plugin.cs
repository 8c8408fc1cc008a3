/*
 * Exposes asynchronous entry points that take loosely typed object arrays, check them, obtain an
 * Azure AD token through ADAL and hand the work to ContactOperation. State lives in static fields:
 * the shared AuthJson with resource, appId and token, and the token's expiry time, so every
 * instance of the class sees the same sign-in. AccessToken, or SetParams without a token, must run
 * before ShowContact or StoreCallInformation, which check the stored resource and appId and
 * refresh the token once the expiry time has passed. No method awaits anything, so each runs to
 * completion on the calling thread and returns an already finished task.
 */
using System;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;

using Microsoft.IdentityModel.Clients.ActiveDirectory;

namespace YsDynamics365Plugin
{
    /// <summary>
    /// Holds the Web API base address (resource), the application id used for sign-in and the
    /// current bearer token. Each field starts as an empty string, so String.IsNullOrEmpty tests
    /// treat a fresh or cleared object as not configured.
    /// </summary>
    class AuthJson
    {
        public string accessToken { get; set; }
        public string resource { get; set; }
        public string appId { get; set; }

        public AuthJson()
        {
            accessToken = "";
            resource = "";
            appId = "";
        }
        /// <summary>
        /// Leaves accessToken untouched, so a token already stored stays in place until it is
        /// replaced.
        /// </summary>
        public void SetAuthInfo(string _resource, string _appId)
        {
            resource = _resource;
            appId = _appId;
        }
        public void ClearAuthInfo()
        {
            accessToken = "";
            resource = "";
            appId = "";
        }
    }

    /// <summary>
    /// Entry points take object arrays and return codes: "401" means SetParams has not been called,
    /// "402" means a parameter is empty or can't be used, "404" means sign-in failed, and "" means done.
    /// </summary>
    public class YsDynamics365Plugin
    {
        /// <summary>
        /// Static, so the sign-in outlives any single plugin instance; each ContactOperation
        /// receives this same object and reads the token from it.
        /// </summary>
        static private AuthJson authInfo = new AuthJson();
        static private string appId = "";
        static private string resource = "";
        private readonly string needParams = "401";
        private readonly string errorParams = "402";
        private readonly string authFailed = "404";

        /// <summary>
        /// With no custom browser path, the URL goes to the shell, which opens the default handler;
        /// otherwise the given executable is started with the URL as its argument. An empty URL is
        /// logged and not opened.
        /// </summary>
        static bool LaunchUrl(string url, string customBrowserPath)
        {
            if (String.IsNullOrEmpty(url))
            {
                LogHelper.Log($"{DateTime.Now} Error: Launch url failed.", false);
                return false;
            }

            if (String.IsNullOrEmpty(customBrowserPath))
            {
                Process.Start(url);
            }
            else
            {
                Process.Start(customBrowserPath, url);
            }

            return true;
        }

        /// <summary>
        /// Expiry of the current token. It is DateTime.MinValue until a token is obtained and again
        /// after ClearToken, which forces a refresh on the next call.
        /// </summary>
        static DateTime expiresOn;

        /// <summary>
        /// Accepts only the exact yyyy-MM-dd HH:mm:ss form, read with the current culture because
        /// the provider is null, and returns null for anything else, such as text without the
        /// seconds part.
        /// </summary>
        static DateTime? convertToDateTime(string s)
        {
            DateTime value;
            var isSuccess = DateTime.TryParseExact(s,
                                         "yyyy-MM-dd HH:mm:ss",
                                         null,
                                         DateTimeStyles.None,
                                         out value);
            return isSuccess ? value : default(DateTime?);
        }

        /// <summary>
        /// Interactive ADAL request, which may show a sign-in window unless a cached token can be
        /// used. Only AdalException is caught, and then token and expiry keep their previous
        /// values; any other exception goes on to the caller's catch.
        /// </summary>
        void RefreshToken(string _resource, string _appId)
        {
            string _redirectUri = "https://localhost/api/oauth2crm";
            try
            {
                AuthenticationContext authenticationContext = new AuthenticationContext("https://login.windows.net/common", false);
                AuthenticationResult result = authenticationContext.AcquireToken(resource: _resource, clientId: _appId, redirectUri: new Uri(_redirectUri));
                authInfo.accessToken = result.AccessToken;
                // ExpiresOn.DateTime keeps the clock time without its offset; callers compare it
                // with DateTime.Now converted to UTC.
                expiresOn = result.ExpiresOn.DateTime;
            }
            catch (AdalException exception)
            {
                LogHelper.Log($"{DateTime.Now} Warning: RefreshToken an exception occurs. Reason: {exception.Message}", false);
            }
        }

        public async Task<object> SetLogPath(object input)
        {
            //保活
            var pingSender = new Ping();
            // The handler disposes the Ping once a reply or timeout arrives; the result itself is
            // never read.
            pingSender.PingCompleted += (sender, e) => ((IDisposable)sender).Dispose();
            pingSender.SendAsync("127.0.0.1", null);

            // The text is used only if that folder exists.
            LogHelper.SetLogPath(input.ToString());
            return null;
        }

        public async Task<object> SetParams(object[] input)
        {
            //保活
            var pingSender = new Ping();
            pingSender.PingCompleted += (sender, e) => ((IDisposable)sender).Dispose();
            pingSender.SendAsync("127.0.0.1", null);

            // Every element must have non-empty text; the first empty one returns false and leaves
            // earlier settings as they were. Elements 0 and 1 are then read as resource and appId,
            // so at least two are needed.
            for (Int32 count = 0; count < input.Length; count++)
            {
                string item = input[count].ToString();
                LogHelper.Log($"{DateTime.Now} Fun[SetParams]: input[{count}] = {input[count]}.", false);
                if (String.IsNullOrEmpty(item))
                {
                    LogHelper.Log($"{DateTime.Now} Fun[SetParams]: input[{count}] = {input[count]}.", false);
                    return false;
                }
            }

            resource = input[0].ToString();
            appId = input[1].ToString();

            // Stores only resource and appId; no token is fetched here, so a token from an earlier
            // AccessToken call is kept.
            authInfo.SetAuthInfo(resource, appId);

            return true;
        }


        public async Task<object> AccessToken(object[] input)
        {
            for (Int32 count = 0; count < input.Length; count++)
            {
                string item = input[count].ToString();
                LogHelper.Log($"{DateTime.Now} Fun[AccessToken]: input[{count}] = {input[count]}.", false);
                if (String.IsNullOrEmpty(item))
                {
                    LogHelper.Log($"{DateTime.Now} Fun[AccessToken]: input[{count}] = {input[count]}.", false);
                    return errorParams;
                }
            }

            // Stays 404 unless a token is actually obtained below.
            string ret = authFailed;

            //保活
            var pingSender = new Ping();
            pingSender.PingCompleted += (sender, e) => ((IDisposable)sender).Dispose();
            pingSender.SendAsync("127.0.0.1", null);

            LogHelper.Log($"{DateTime.Now} Notice: ----async end.---- ", false);

            // Cleared first, so a failed sign-in leaves no token from an earlier session and the
            // check below sees an empty token.
            authInfo.ClearAuthInfo();
            try
            {
                resource = input[0].ToString();
                appId = input[1].ToString();
                // Keeps only scheme and host. The search for '/' starts at index 8, past the eight
                // characters of "https" plus "://", so the first slash found is the one that
                // begins the path, and everything from it on is dropped. With no such slash, the
                // whole string is kept.
                string origin = resource.Substring(0, resource.IndexOf(@"/", 8) == -1 ? resource.Length : resource.IndexOf(@"/", 8));
                authInfo.SetAuthInfo(origin, appId);

                // The origin, not the full input, is both the stored resource and the token's
                // audience, so later Web API URLs are built from it.
                RefreshToken(origin, appId);
                if (!String.IsNullOrEmpty(authInfo.accessToken))
                {
                    LogHelper.Log($"{DateTime.Now} AccessToken success. ", false);
                    ret = "";
                }
            }
            catch (Exception ex)
            {
                LogHelper.Log($"{DateTime.Now} Error: Authentication an exception occurs. Reason: {ex.Message}", false);
                return authFailed;
            }

            LogHelper.Log($"{DateTime.Now} Fun[AccessToken]: ret = {ret}.", false);
            return ret;
        }

        public async Task<object> ClearToken()
        {
            //保活
            var pingSender = new Ping();
            pingSender.PingCompleted += (sender, e) => ((IDisposable)sender).Dispose();
            pingSender.SendAsync("127.0.0.1", null);

            // Also clears resource and appId, so ShowContact and StoreCallInformation return 401
            // until SetParams or AccessToken runs again.
            authInfo.ClearAuthInfo();
            expiresOn = DateTime.MinValue;

            return null;
        }

        public async Task<object> ShowContact(object[] input)
        {
            // Expected order: number, count of trailing digits to keep, create flag, browser path.
            for (Int32 count = 0; count < input.Length; count++)
            {
                string item = input[count].ToString();
                LogHelper.Log($"{DateTime.Now} Fun[ShowContact]: input[{count}] = {input[count]}.", false);
                if (String.IsNullOrEmpty(item) && (count != 3)) //默认浏览器路径参数可为空                
                {
                    LogHelper.Log($"{DateTime.Now} Fun[ShowContact]: input[{count}] = {input[count]}.", false);
                    return errorParams;
                }
            }

            if (String.IsNullOrEmpty(authInfo.resource) || String.IsNullOrEmpty(authInfo.appId))
            {
                LogHelper.Log($"{DateTime.Now} Fun[ShowContact] need params, please use Fun[SetParams].", false);
                return needParams;
            }

            //保活
            var pingSender = new Ping();
            pingSender.PingCompleted += (sender, e) => ((IDisposable)sender).Dispose();
            pingSender.SendAsync("127.0.0.1", null);

            LogHelper.Log($"{DateTime.Now} Notice: ----async end.---- ", false);
            try
            {
                string number = input[0].ToString();
                int length = int.Parse(input[1].ToString());
                // int.Parse and Convert.ToInt32 throw on non-numeric text, which the catch turns
                // into 402; any value above 0 turns creation on.
                bool createIfNotFound = Convert.ToInt32(input[2].ToString()) > 0;
                string customBrowserPath = input[3].ToString();

                // Keeps the last length characters: 123456789 with length 6 gives 456789. A number
                // no longer than length is sent unchanged.
                string sendNumber = number.Length > length ? number.Substring(number.Length - length) : number;

                string Now = DateTime.Now.ToUniversalTime().ToString();

                LogHelper.Log($"{DateTime.Now} Fun[ShowContact] expiresOn: {expiresOn}.", false);
                LogHelper.Log($"{DateTime.Now} Fun[ShowContact] now: {Now}.", false);
                // DateTime.ToString never returns empty, so the time test decides. The token is
                // reused while the current UTC time is before expiresOn and refreshed otherwise,
                // including the first call, when expiresOn is still MinValue.
                if (!String.IsNullOrEmpty(expiresOn.ToString()) && (DateTime.Now.ToUniversalTime() < expiresOn))
                {
                    ;
                }
                else
                {
                    RefreshToken(authInfo.resource, authInfo.appId);
                    LogHelper.Log($"{DateTime.Now} Fun[ShowContact] RefreshToken success. ", false);
                }

                // Built per call on the shared authInfo, so it uses the token refreshed just
                // above.
                ContactOperation contactOper = new ContactOperation(authInfo);
                if (contactOper != null)
                {
                    // LaunchUrl's result is not checked, so a number that could not be found or
                    // created still ends with the empty success code.
                    LaunchUrl(contactOper.ShowContact(sendNumber, createIfNotFound), customBrowserPath);
                }
                else
                {
                    LogHelper.Log($"{DateTime.Now} Out of memory: new ContactOperation failed.", false);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Log($"{DateTime.Now} Error: New ShowContact an exception occurs. Reason: {ex.Message}", false);
                return errorParams;
            }

            return "";
        }

        public async Task<object> StoreCallInformation(object[] input)
        {
            // Expected order: number, digit count, call type, call state, start time, end time;
            // unlike ShowContact, every element must be non-empty.
            for (Int32 count = 0; count < input.Length; count++)
            {
                string item = input[count].ToString();
                LogHelper.Log($"{DateTime.Now} Fun[ShowContact]: input[{count}] = {input[count]}.", false);
                if (String.IsNullOrEmpty(item))
                {
                    LogHelper.Log($"{DateTime.Now} Fun[StoreCallInformation]: input[{count}] = {input[count]}.", false);
                    return errorParams;
                }
            }

            if (String.IsNullOrEmpty(authInfo.resource) || String.IsNullOrEmpty(authInfo.appId))
            {
                LogHelper.Log($"{DateTime.Now} Fun[ShowContact] need params, please use Fun[SetParams].", false);
                return needParams;
            }

            //保活
            var pingSender = new Ping();
            pingSender.PingCompleted += (sender, e) => ((IDisposable)sender).Dispose();
            pingSender.SendAsync("127.0.0.1", null);

            LogHelper.Log($"{DateTime.Now} Notice: ----async end.---- ", false);
            try
            {
                string number = input[0].ToString();
                int length = int.Parse(input[1].ToString());
                string callType = input[2].ToString();
                string callState = input[3].ToString();
                DateTime? dtStart = convertToDateTime(input[4].ToString());
                DateTime? dtEnd = convertToDateTime(input[5].ToString());
                // If either time fails to parse, both become the current local time, so the call
                // is recorded as now with a duration of 0 minutes.
                DateTime timeStart = (!dtStart.HasValue || !dtEnd.HasValue) ? DateTime.Now : dtStart.Value;
                DateTime timeEnd = (!dtStart.HasValue || !dtEnd.HasValue) ? timeStart : dtEnd.Value;

                string sendNumber = number.Length > length ? number.Substring(number.Length - length) : number;

                string Now = DateTime.Now.ToUniversalTime().ToString();

                LogHelper.Log($"{DateTime.Now} Fun[StoreCallInformation] expiresOn: {expiresOn}.", false);
                LogHelper.Log($"{DateTime.Now} Fun[StoreCallInformation] now: {Now}.", false);
                if (!String.IsNullOrEmpty(expiresOn.ToString()) && (DateTime.Now.ToUniversalTime() < expiresOn))
                {
                    ;
                }
                else
                {
                    RefreshToken(authInfo.resource, authInfo.appId);
                    LogHelper.Log($"{DateTime.Now} Fun[StoreCallInformation] RefreshToken success. ", false);
                }

                ContactOperation contactOper = new ContactOperation(authInfo);
                if (contactOper != null)
                {
                    // Its true/false result is not checked; the method returns the empty success
                    // code whenever no exception escapes.
                    contactOper.StoreCallInformation(sendNumber, callType, callState, timeStart, timeEnd);
                }
                else
                {
                    LogHelper.Log($"{DateTime.Now} Out of memory: new ContactOperation failed.", false);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Log($"{DateTime.Now} Error: StoreCallInformation an exception occurs. Reason: {ex.Message}", false);
                return errorParams;
            }

            return "";
        }
    }
}
