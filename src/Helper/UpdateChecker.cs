using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;

namespace FendaNo.Helper
{
    public static class UpdateChecker
    {
        // Version file containing the installer information.
        private static string UpdateFileUrl => clsHelper.defaultUpdateFileUrl;

        // Guards against launching the installer twice; only the first caller proceeds.
        private static int _installInProgress;
        // Properties to hold update information
        public static Version LatestVersion { get; private set; }
        public static string DownloadUrl { get; private set; }
        public static string Feature { get; private set; }
        public static string Feature1 { get; private set; } // Additional feature lines
        public static string BugFix { get; private set; }
        public static string BugFix1 { get; private set; } // Additional bug fix lines
        // Server file name from the update file; used as the downloaded installer's file name.
        public static string ServerFileName { get; private set; }
        // Optional: hex SHA256 of the installer at DownloadUrl, published in the update file.
        // When set, DownloadAndInstallAsync verifies the download before launching it.
        public static string Sha256 { get; private set; }

        /// <summary>
        /// Checks HTTP server to see if a new update is available.
        /// </summary>
        public static async Task<bool> IsUpdateAvailableAsync()
        {
            try
            {
                ExceptionLogger.Log($"\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n[UPDATE-FLOW] ▶ STEP 1: CHECKING FOR UPDATES\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━", null, clsHelper.MessageDisplayLevel.Info);

                using HttpClient client = new HttpClient();
                string content = await client.GetStringAsync(UpdateFileUrl);

                ParseUpdateFile(content);

                Version currentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

                bool updateAvailable = LatestVersion > currentVersion;

                ExceptionLogger.Log($"[UPDATE-FLOW] Version check: current={currentVersion}, latest={LatestVersion}, updateAvailable={updateAvailable}", null, clsHelper.MessageDisplayLevel.Info);

                return updateAvailable;
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[UPDATE-FLOW] ❌ Update check failed (network/parse error)", ex, clsHelper.MessageDisplayLevel.Warning);
                return false;
            }
        }

        /// <summary>
        /// Parses update file content: one "Name=value" line per field; a field left empty stays
        /// empty (the value never runs on into the next line).
        /// </summary>
        private static void ParseUpdateFile(string content)
        {
            LatestVersion = ParseVersion(content);
            DownloadUrl = ParseField(content, @"URL\s*=[ \t]*(.*)");
            Feature = ParseField(content, @"Feature\s*=[ \t]*(.*)");
            // "Feature\s*=" does not match "Feature1=" because the key must be followed by
            // whitespace or '=', which keeps the two fields apart; the same holds for BugFix and
            // BugFix1. Keys are case-sensitive, and the first matching line wins.
            Feature1 = ParseField(content, @"Feature1\s*=[ \t]*(.*)");
            BugFix = ParseField(content, @"BugFix\s*=[ \t]*(.*)");
            BugFix1 = ParseField(content, @"BugFix1\s*=[ \t]*(.*)");
            ServerFileName = ParseField(content, @"ServerFileName\s*=[ \t]*(.*)");
            Sha256 = ParseField(content, @"SHA256\s*=[ \t]*(.*)");
        }

        /// <summary>
        /// Parses the version number from update file content
        /// </summary>
        private static Version ParseVersion(string content)
        {
            // A missing or malformed Version throws here, which IsUpdateAvailableAsync turns into
            // "no update". The fields parsed after it then keep their previous values.
            return new Version(ParseField(content, @"Version\s*=[ \t]*(.*)"));
        }

        /// <summary>
        /// Parses a field from update file content using a regex pattern
        /// </summary>
        private static string ParseField(string content, string pattern)
        {
            var match = Regex.Match(content, pattern);
            // '.' stops before '\n' but keeps the '\r' of a CRLF file, and Trim removes it. A
            // missing key yields an empty string.
            return match.Success ? match.Groups[1].Value.Trim() : "";
        }

        /// <summary>
        /// Downloads the installer from the update file's URL, verifies its SHA256 when one
        /// is published, launches it and exits the app.
        /// </summary>
        public static async Task<bool> DownloadAndInstallAsync()
        {
            if (string.IsNullOrWhiteSpace(DownloadUrl))
            {
                ExceptionLogger.Log("[UPDATE-FLOW] ❌ Direct install skipped — no URL from update.txt", null, clsHelper.MessageDisplayLevel.Warning);
                return false;
            }

            // First caller wins the installer launch; later calls are ignored.
            if (Interlocked.CompareExchange(ref _installInProgress, 1, 0) != 0)
            {
                ExceptionLogger.Log("[UPDATE-FLOW] Direct install already in progress — click ignored", null, clsHelper.MessageDisplayLevel.Info);
                // Returns true because the first caller is already handling the install.
                return true;
            }

            try
            {
                string fileName = string.IsNullOrWhiteSpace(ServerFileName)
                    ? "FendaNo.msi"
                    : Path.GetFileName(ServerFileName);
                string tempFile = Path.Combine(Path.GetTempPath(), fileName);

                ExceptionLogger.Log($"\n[UPDATE-FLOW] ▶ STEP 2: DOWNLOADING UPDATE ({DownloadUrl} → {tempFile})", null, clsHelper.MessageDisplayLevel.Info);

                // Overall cap = 20 min; each network read must make progress within 60 s
                // or the transfer is treated as stalled and aborted.
                using var overall = new CancellationTokenSource(TimeSpan.FromMinutes(20));
                using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(2) })
                using (var response = await client.GetAsync(DownloadUrl, HttpCompletionOption.ResponseHeadersRead, overall.Token))
                {
                    response.EnsureSuccessStatusCode();
                    using (var source = await response.Content.ReadAsStreamAsync(overall.Token))
                    using (var target = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                    {
                        byte[] buffer = new byte[81920];
                        while (true)
                        {
                            // A fresh token per read restarts the 60 s window, so only a single
                            // read waiting that long aborts. Slow but steady transfers run until
                            // the 20 min cap.
                            using var stall = CancellationTokenSource.CreateLinkedTokenSource(overall.Token);
                            stall.CancelAfter(TimeSpan.FromSeconds(60));
                            int read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), stall.Token);
                            if (read == 0) break;
                            await target.WriteAsync(buffer.AsMemory(0, read), overall.Token);
                        }
                    }
                }

                // Optional: verify SHA256 if update.txt published one (detects a truncated
                // or tampered download before we execute it).
                if (!string.IsNullOrWhiteSpace(Sha256))
                {
                    string actual;
                    // The hash is read after the download stream is closed, and this file is
                    // closed again before the installer starts.
                    using (var fs = File.OpenRead(tempFile))
                    using (var sha = SHA256.Create()) actual = Convert.ToHexString(sha.ComputeHash(fs));
                    // ToHexString returns uppercase, and the ignore-case compare also accepts a
                    // lowercase published hash.
                    if (!string.Equals(actual, Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        ExceptionLogger.Log($"[UPDATE-FLOW] ❌ SHA256 mismatch (expected={Sha256}, actual={actual}) — installer NOT launched", null, clsHelper.MessageDisplayLevel.Warning);
                        try { File.Delete(tempFile); } catch { }
                        // The flag is cleared on every failure path so a later click can retry. On
                        // success the process exits, so it is never reset there.
                        _installInProgress = 0;
                        return false;
                    }
                }

                ExceptionLogger.Log($"\n[UPDATE-FLOW] ▶ STEP 3: LAUNCHING INSTALLER ({tempFile}) — exiting app", null, clsHelper.MessageDisplayLevel.Info);
                Process.Start(new ProcessStartInfo { FileName = tempFile, UseShellExecute = true });
                Environment.Exit(0);
                return true;
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[UPDATE-FLOW] ❌ Direct download/install failed", ex, clsHelper.MessageDisplayLevel.Warning);
                _installInProgress = 0;
                return false;
            }
        }

        /// <summary>
        /// Launches the updater executable at the given path with /checknow.
        /// </summary>
        public static bool RunAdvancedInstallerUpdater(string updaterExePath)
        {
            try
            {
                ExceptionLogger.Log("[UPDATE-FLOW] Launching Advanced Installer Updater (" + updaterExePath + ")", null, clsHelper.MessageDisplayLevel.Info);
                var psi = new ProcessStartInfo
                {
                    FileName = updaterExePath,
                    Arguments = "/checknow",
                    UseShellExecute = true
                };
                Process.Start(psi);
                return true;
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[UPDATE-FLOW] ❌ Advanced Installer Updater launch failed", ex, clsHelper.MessageDisplayLevel.Warning);
                return false;
            }
        }
    }
}
