using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace FendaNo.Helper
{
    public static class InternetChecker
    {
        // Reused for the app's lifetime instead of a new HttpClient (and
        // therefore a new connection + DNS lookup) on every connectivity probe.
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        /// <summary>
        /// Returns false on cancellation, timeout or any error, so callers cannot tell "offline"
        /// from "cancelled".
        /// </summary>
        public static async Task<bool> IsInternetWorkingAsync(CancellationToken cancellationToken = default)
        {
            // 1) Check if any NIC thinks it’s connected
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                return false;

            // 2) Probe a known endpoint
            try
            {
                // A HEAD request fetches only headers, which keeps each probe small.
                using var request = new HttpRequestMessage(HttpMethod.Head, clsHelper.defaultConnectivityCheckUrl);
                using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                // Redirects are followed by default. A non-success status counts as no internet
                // even though the host was reached.
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }
    }
}
