/*
 * Turns stored realtime speech-to-text settings into the values actually used, and works out the
 * English spelling prompt. The Normalize and Clamp helpers replace unsupported stored values with
 * a default or the nearest bound, and the Effective properties apply them. ResolveEnglish uses a
 * fixed spelling preference directly or, in auto mode, maps the cached IP country (else the device
 * region) to a spelling. EffectiveSystemPrompt starts RefreshCountryAsync without awaiting it, so
 * a newly found country only affects later calls. The refresh updates clsHelper at once, then
 * saves and raises CountryChanged on the WPF dispatcher when one exists.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FendaNo.Helper
{
    /// <summary>
    /// Realtime STT tuning.
    ///
    /// Per-user values (audio stream settings):
    /// * <see cref="ValidSampleRates"/>     = {8000, 16000, 24000, 48000}; default 24000.
    /// * Chunk duration (ms) clamped to [<see cref="MinChunkDurationMs"/>, <see cref="MaxChunkDurationMs"/>]; default 40.
    /// * <see cref="NoiseNear"/>            = "near_field", <see cref="NoiseFar"/>     = "far_field", <see cref="NoiseOff"/> = "disabled".
    ///
    /// Session prompt: one effective English-spelling prompt, resolved from the saved preference,
    /// the cached IP country or the device region.
    /// </summary>
    public static class RealtimeSttOptions
    {
        public const int DefaultSampleRate = 24000;
        public const int DefaultChunkDurationMs = 40;
        /// <summary>
        /// Lower bound for the chunk duration (ms).
        /// </summary>
        public const int MinChunkDurationMs = 10;
        /// <summary>
        /// Upper bound for the chunk duration (ms).
        /// </summary>
        public const int MaxChunkDurationMs = 3000;

        public const string NoiseNear = "near_field";
        public const string NoiseFar = "far_field";
        public const string NoiseOff = "disabled";

        public const string PromptDynamic = "dynamic";
        public const string PromptManual = "manual";

        /// <summary>
        /// "auto" resolves spelling from environment; fixed IDs skip the network lookup.
        /// Country spelling only affects English STT guidance (never translation output language).
        /// </summary>
        public const string SpellingAuto = "auto";

        /// <summary>
        /// NormalizeSampleRate accepts only these exact values, so 22050, for example, falls back
        /// to 24000.
        /// </summary>
        public static readonly int[] ValidSampleRates = { 8000, 16000, 24000, 48000 };
        /// <summary>
        /// NormalizeSpelling accepts only these IDs and compares them case-sensitively, so "en-gb"
        /// becomes auto.
        /// </summary>
        public static readonly string[] SpellingOptions = { SpellingAuto, "en-US", "en-GB", "en-CA", "en-AU" };

        /// <summary>
        /// Ordinal lookup; SpellingLabel labels any spelling not listed here, including auto, as UK
        /// English.
        /// </summary>
        private static readonly Dictionary<string, string> SpellingLabels =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["en-US"] = "US English",
                ["en-GB"] = "UK English",
                ["en-CA"] = "Canadian English",
                ["en-AU"] = "Australian English",
            };

        /// <summary>
        /// Countries mapped to a non-UK spelling; SpellingForCountry gives en-GB for null and for
        /// any code not listed.
        /// </summary>
        private static readonly Dictionary<string, string> CountrySpelling =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["US"] = "en-US",
                ["AS"] = "en-US",
                ["GU"] = "en-US",
                ["MP"] = "en-US",
                ["PR"] = "en-US",
                ["UM"] = "en-US",
                ["VI"] = "en-US",
                ["PH"] = "en-US",
                ["LR"] = "en-US",
                ["CA"] = "en-CA",
                ["AU"] = "en-AU",
            };

        public static int NormalizeSampleRate(int rate)
        {
            return Array.IndexOf(ValidSampleRates, rate) >= 0 ? rate : DefaultSampleRate;
        }

        public static int ClampChunkDurationMs(int ms)
        {
            // Clamps into 10..3000, so 5 becomes 10 and 5000 becomes 3000.
            return Math.Max(MinChunkDurationMs, Math.Min(MaxChunkDurationMs, ms));
        }

        public static string NormalizeNoiseReduction(string v)
        {
            // Exact, case-sensitive match; anything else, including null, disables noise
            // reduction.
            return v == NoiseNear || v == NoiseFar ? v : NoiseOff;
        }

        public static string NormalizePromptMode(string v)
        {
            // Only exactly "manual" selects manual mode; null or any other text means dynamic.
            return v == PromptManual ? PromptManual : PromptDynamic;
        }

        public static string NormalizeSpelling(string v)
        {
            return Array.IndexOf(SpellingOptions, v) >= 0 ? v : SpellingAuto;
        }

        public static string SpellingLabel(string spelling)
        {
            string label;
            return SpellingLabels.TryGetValue(spelling ?? "", out label) ? label : "UK English";
        }

        public static string SpellingForCountry(string country)
        {
            string spelling;
            return country != null && CountrySpelling.TryGetValue(country, out spelling) ? spelling : "en-GB";
        }

        /// <summary>
        /// Builds the English guidance sentence from the spelling label, so en-AU yields a prompt
        /// asking for Australian English spelling.
        /// </summary>
        public static string EnglishSpellingPrompt(string spelling)
        {
            string label = SpellingLabel(spelling);
            return "Transcribe speech using " + label + " spelling. Preserve the speaker's words and proper names.";
        }

        /// <summary>
        /// Each Effective property normalizes the stored value on every read, so readers only ever
        /// get allowed values.
        /// </summary>
        public static int EffectiveSampleRate { get { return NormalizeSampleRate(clsHelper.defaultRealtimeSampleRate); } }
        public static int EffectiveChunkDurationMs { get { return ClampChunkDurationMs(clsHelper.defaultRealtimeChunkDurationMs); } }
        public static string EffectiveNoiseReduction { get { return NormalizeNoiseReduction(clsHelper.defaultRealtimeNoiseReduction); } }

        /// <summary>
        /// Accepts only two ASCII letters after trimming and uppercasing, so " gb " becomes "GB"
        /// while "GBR" or "G1" give null.
        /// </summary>
        public static string NormalizeCountry(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            var code = value.Trim().ToUpperInvariant();
            if (code.Length != 2 || code[0] < 'A' || code[0] > 'Z' || code[1] < 'A' || code[1] > 'Z')
                return null;
            return code;
        }

        private static string DeviceRegion()
        {
            // Any exception from reading the current region is treated as having no region.
            try { return NormalizeCountry(System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName); }
            catch { return null; }
        }

        public sealed class EnglishResolution
        {
            public string Preference;
            public string Country;
            public string Source;
            public string Spelling;
            public string Prompt;
        }

        public static EnglishResolution ResolveEnglish()
        {
            // An unsupported stored preference resolves as auto.
            string pref = NormalizeSpelling(clsHelper.defaultRealtimeSttEnglishSpelling);
            long now = NowMs();
            string cached = NormalizeCountry(clsHelper.defaultRealtimeSttCountry);
            // The cache counts here when it holds a valid code and a positive timestamp that is
            // not in the future; unlike in RefreshCountryAsync, its age changes only the source
            // label.
            bool cacheFresh = cached != null &&
                              clsHelper.defaultRealtimeSttCountryUpdatedAt > 0 &&
                              clsHelper.defaultRealtimeSttCountryUpdatedAt <= now;
            string device = DeviceRegion();
            string country = cacheFresh ? cached : device;
            // Within six hours of the lookup the source reads as IP country, and after that as
            // Saved IP country; without a usable cache it is Device region, or Default when even
            // that is missing.
            string source = cacheFresh
                ? ((now - clsHelper.defaultRealtimeSttCountryUpdatedAt < CacheTtlMs) ? "IP country" : "Saved IP country")
                : (device != null ? "Device region" : "Default");
            // A fixed preference always wins over any country; with auto and no country at all,
            // SpellingForCountry(null) gives en-GB.
            string spelling = pref == SpellingAuto ? SpellingForCountry(country) : pref;

            return new EnglishResolution
            {
                Preference = pref,
                Country = country,
                Source = source,
                Spelling = spelling,
                Prompt = EnglishSpellingPrompt(spelling),
            };
        }

        /// <summary>
        /// The English prompt sent to STT at session start — a single effective value.
        /// </summary>
        public static string EffectiveSystemPrompt()
        {
            // Manual mode returns the stored prompt as it is, or the verbatim instruction when the
            // prompt is blank, and never consults country data.
            if (NormalizePromptMode(clsHelper.defaultRealtimeSttPromptMode) == PromptManual)
            {
                if (!string.IsNullOrWhiteSpace(clsHelper.defaultRealtimeSttSystemPrompt))
                    return clsHelper.defaultRealtimeSttSystemPrompt;
                return "Transcribe speech verbatim. Preserve exact wording. Do not summarise, rephrase, or normalise.";
            }

            // With country-based spelling turned off, dynamic mode sends the same verbatim
            // instruction as manual mode does.
            if (!clsHelper.defaultRealtimeSttCountryEnabled)
                return "Transcribe speech verbatim. Preserve exact wording. Do not summarise, rephrase, or normalise.";

            // The returned Task is not awaited: the lookup continues in the background, and the
            // line below uses whatever country is already cached.
            if (NormalizeSpelling(clsHelper.defaultRealtimeSttEnglishSpelling) == SpellingAuto)
                RefreshCountryAsync(force: false);

            return ResolveEnglish().Prompt;
        }

        /// <summary>
        /// Raised after a looked-up country has been saved, on the dispatcher thread when a WPF
        /// application is running.
        /// </summary>
        public static event Action CountryChanged;

        /// <summary>
        /// The lookup endpoint is expected to answer with JSON that holds a "country" string
        /// property.
        /// </summary>
        private const string CountryUrl = "https://api.country.is/";
        /// <summary>
        /// Six hours: 6 × 60 × 60 × 1000 = 21,600,000 ms.
        /// </summary>
        private const long CacheTtlMs = 6L * 60 * 60 * 1000;
        private const long RetryIntervalMs = 60000;
        /// <summary>
        /// Set to 1 while a lookup runs and 0 otherwise; only changed through Interlocked.
        /// </summary>
        private static int _lookupInFlight;
        private static long _lastAttemptMs;

        private static long NowMs()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Looks up the IP country and caches it. Skipped while the cache is fresh (unless forced),
        /// throttled between attempts, and only one lookup runs at a time.
        /// </summary>
        public static async Task RefreshCountryAsync(bool force = false)
        {
            long now = NowMs();
            // Here the cache counts as fresh only when its code is valid and the lookup is less
            // than six hours old.
            bool cacheFresh = NormalizeCountry(clsHelper.defaultRealtimeSttCountry) != null &&
                              (now - clsHelper.defaultRealtimeSttCountryUpdatedAt) < CacheTtlMs;
            // A forced call skips only this freshness check; the throttle and the single-lookup
            // gate below still apply.
            if (!force && cacheFresh)
                return;

            // For example, an attempt at time t blocks every later call, forced or not, until t +
            // 60 s.
            if (_lastAttemptMs != 0 && (now - Interlocked.Read(ref _lastAttemptMs)) < RetryIntervalMs)
                return;

            // Atomically claims the in-flight flag; a concurrent caller that finds it already set
            // returns immediately.
            if (Interlocked.CompareExchange(ref _lookupInFlight, 1, 0) != 0)
                return;

            // Stamped before the request is sent, so failed or timed-out lookups also start the
            // one-minute throttle.
            Interlocked.Exchange(ref _lastAttemptMs, now);
            try
            {
                using (var resp = await CountryHttp.GetAsync(CountryUrl).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode)
                        return;
                    var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    using (var doc = JsonDocument.Parse(body))
                    {
                        JsonElement el;
                        // Only a string "country" property that normalizes to two letters is
                        // accepted; anything else ends the attempt with no change.
                        string country = doc.RootElement.TryGetProperty("country", out el) &&
                                         el.ValueKind == JsonValueKind.String
                            ? NormalizeCountry(el.GetString())
                            : null;
                        if (country == null)
                            return;

                        // The in-memory values are updated right away on the background thread, so
                        // the next ResolveEnglish call sees them; saving waits for the dispatcher.
                        long updatedAt = NowMs();
                        clsHelper.defaultRealtimeSttCountry = country;
                        clsHelper.defaultRealtimeSttCountryUpdatedAt = updatedAt;
                        ExceptionLogger.Log("[STT-COUNTRY] Country resolved: " + country, null, clsHelper.MessageDisplayLevel.Info);

                        var disp = System.Windows.Application.Current?.Dispatcher;
                        // Saving and raising the event are queued with BeginInvoke on the UI
                        // thread when a WPF application exists, and otherwise run inline on this
                        // thread.
                        Action apply = delegate
                        {
                            clsHelper.SaveValue("SystemPrompt", "RealtimeSttCountry", country);
                            clsHelper.SaveValue("SystemPrompt", "RealtimeSttCountryUpdatedAt", updatedAt);
                            var ev = CountryChanged;
                            if (ev != null) ev();
                        };
                        if (disp != null)
                            disp.BeginInvoke(apply);
                        else
                            apply();
                    }
                }
            }
            catch (Exception ex)
            {
                // Timeouts, network errors and malformed JSON all end up here and are logged at
                // Info; the earlier country stays in use.
                ExceptionLogger.Log("[STT-COUNTRY] Lookup failed; keeping previous country", ex, clsHelper.MessageDisplayLevel.Info);
            }
            finally
            {
                // Releases the in-flight flag on every exit path, including the early returns
                // inside the try.
                Interlocked.Exchange(ref _lookupInFlight, 0);
            }
        }

        /// <summary>
        /// One client shared by all lookups; its 1.5 s timeout turns a slow lookup into an
        /// exception handled by the catch block.
        /// </summary>
        private static readonly System.Net.Http.HttpClient CountryHttp = new System.Net.Http.HttpClient
        {
            Timeout = TimeSpan.FromMilliseconds(1500),
        };
    }
}
