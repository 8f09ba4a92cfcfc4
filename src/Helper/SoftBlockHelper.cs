using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FendaNo.Helper
{
    /// <summary>
    /// Sends the details of one finished prompt-card dictation to analytics as a single event.
    /// Only names, counts and timings go out: the dictated text is reduced to its length.
    /// </summary>
    public static class SoftBlockHelper
    {
        public static Task FireMetaAsync(string stage, string cardLabel, Dictionary<string, object?> meta,
            string text, long elapsedMs, MixpanelService mixpanel, CancellationToken cancellationToken)
        {
            // Without an analytics client, or once cancelled, nothing is sent.
            if (mixpanel == null || cancellationToken.IsCancellationRequested)
                return Task.CompletedTask;

            var props = new Dictionary<string, object>
            {
                { "stage", stage ?? "" },
                { "card", cardLabel ?? "" },
                { "text_length", text?.Length ?? 0 },
                { "elapsed_ms", elapsedMs }
            };
            if (meta != null)
                foreach (var item in meta)
                    props[item.Key] = item.Value ?? "";
            return mixpanel.TrackEventAsync("dictation_meta", props);
        }
    }
}
