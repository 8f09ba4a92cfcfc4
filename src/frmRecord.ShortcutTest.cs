/*
 * Shows transient status chips in the recorder window's toast panel and forwards live shortcut-key
 * state to the setup wizard's shortcut page. It also handles two server outcomes for the WebSocket
 * session: exhausted plan minutes and expired auth. Three exhaustion entry points (server close,
 * server error, receive loop) share one UI reset that clears both recording flags and shows the
 * hard-cap card. The receive-loop path disposes the session before that reset runs on the UI
 * thread. The auth-expiry path tries one JWT refresh and then always requests a reconnect.
 */
using NAudio.Lame;
using NAudio.Wave;
using System.Buffers;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using static FendaNo.clsHelper;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using Key = System.Windows.Input.Key;
using KeyboardNavigation = System.Windows.Input.KeyboardNavigation;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Timer = System.Threading.Timer;

namespace FendaNo
{
    public partial class frmRecord : Window
    {
        /// <summary>
        /// Renders a small icon + message chip in the toast panel at
        /// full opacity. Auto-clears after
        /// <paramref name="durationSeconds"/> or on X click.
        /// </summary>
        public void ShowShortcutStatusMessage(string message, int durationSeconds = 5)
        {
            // Dispatcher guard: CLR proxy may deliver this event off-thread.
            if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(new Action(() => ShowShortcutStatusMessage(message, durationSeconds))); return; }
            // Leaves quietly when the panel element is absent, before any chip is built.
            if (ToastPanel == null) return;
            // Caps the chip to the bottom options panel minus 20 px, so an ActualWidth of 300
            // gives 280. Before layout, ActualWidth is 0 and the fallback of 260 is used.
            double chipMaxWidth = BottomPanelOptions.ActualWidth > 0 ? BottomPanelOptions.ActualWidth - 20 : 260;
            // Clearing removes any earlier chip, so a new message replaces the old one instead of
            // stacking under it.
            ToastPanel.Children.Clear();

            var toastBorder = new Border
            {
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(10, 10, 10, 12),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MaxWidth = chipMaxWidth
            };

            // Three columns: icon (auto), message (star, takes the remaining width and wraps),
            // close button (auto).
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Icon
            var img = new Image
            {
                Width = 24,
                Height = 24,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Stretch = System.Windows.Media.Stretch.Uniform,
                SnapsToDevicePixels = true
            };
            // The icon is loaded from the application's embedded resources through a pack URI.
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri("pack://application:,,,/Resources/SmallMicIcon.png");
            // OnLoad reads the whole image at EndInit, so the bitmap does not keep the resource
            // stream open afterwards.
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile;
            bmp.EndInit();
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            img.Source = bmp;
            Grid.SetColumn(img, 0);

            // Message — explicit Grid.Column=1 so it never shares a cell with the icon.
            var txt = new TextBlock
            {
                Text = message,
                Foreground = Brushes.White,
                FontSize = 12,
                FontWeight = FontWeights.Regular,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = chipMaxWidth
            };
            Grid.SetColumn(txt, 1);


            // ✕ close button (FixButtonStyle + 24x24 + bold white ✕ glyph).
            var closeBtn = new Button
            {
                Content = "✕",
                Width = 24,
                Height = 24,
                Background = Brushes.Transparent,
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.Bold,
                Cursor = Cursors.Hand,
                ToolTip = "Close",
                Margin = new Thickness(0),
            };
            // FindResource throws if "FixButtonStyle" is not in the application resources, which
            // would stop the chip from showing.
            closeBtn.Style = (Style)System.Windows.Application.Current.FindResource("FixButtonStyle");
            // Manual close only removes this chip and hides the panel and separator. It does not
            // reset the panel state or re-check snapping the way the timed close does.
            closeBtn.Click += (s, e) =>
            {
                ToastPanel.Children.Remove(toastBorder);
                // The panel collapses only once no chip remains, so an earlier chip's handler
                // cannot hide a newer one.
                if (ToastPanel.Children.Count == 0)
                {
                    ToastPanel.Visibility = Visibility.Collapsed;
                    SeparatorLine.Visibility = Visibility.Collapsed;
                }
            };
            Grid.SetColumn(closeBtn, 2);

            g.Children.Add(img);
            g.Children.Add(txt);
            g.Children.Add(closeBtn);
            toastBorder.Child = g;

            if (ToastPanel == null)
            {
                ToastPanel.Children.Clear();
                ToastPanel = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(10) };
            }
            // The panel and separator are made visible after the chip is added, so the first
            // measure already includes it.
            ToastPanel.Children.Add(toastBorder);

            // Show panel — actual visibility changes only, no behavior hooks.
            SeparatorLine.Visibility = Visibility.Visible;
            ToastPanel.Visibility = Visibility.Visible;

            // Forces a layout pass so the window's new height is known before the on-screen bounds
            // check.
            this.UpdateLayout();
            EnsureWindowWithinScreen();

            // Auto-close after durationSeconds.
            Task.Delay(durationSeconds * 1000).ContinueWith(_ =>
            {
                Dispatcher.Invoke(() =>
                {
                    // The closure holds this chip only, so a timer from a replaced chip leaves the
                    // current one in place.
                    ToastPanel.Children.Remove(toastBorder);
                    if (ToastPanel.Children.Count == 0)
                    {
                        ToastPanel.Visibility = Visibility.Collapsed;
                        SeparatorLine.Visibility = Visibility.Collapsed;
                        // When the last chip goes, the bottom-panel state is reset to no panel
                        // shown.
                        IsBottomPanelVisible = false;
                        currentPanel = PanelType.None;
                        // Queued at Loaded priority so the snap-zone and screen checks run after
                        // the collapsed panel has been laid out.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            CheckAndHandleSnapZone();
                            EnsureWindowWithinScreen();
                        }), System.Windows.Threading.DispatcherPriority.Loaded);
                    }
                });
            });
        }

        /// <summary>
        /// Live shortcut test: collects the Ctrl/Shift/Alt/Win chip(s) the
        /// user is currently holding and (if any) the main-key label, and
        /// pushes them to the setup wizard while it shows the shortcut page.
        /// We do NOT consume keystrokes — this is purely a visual readout.
        /// </summary>
        public void ApplyShortcutTestChipGlow(bool ctrlDown, bool shiftDown, bool altDown, bool winDown, bool mainDown, Key mainKey)
        {
            // Queued asynchronously on the UI thread, so a caller on another thread never blocks.
            // The wizard check below reads its state at the moment the action runs.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Only acts while the setup wizard is open on page index 2. Any other page drops
                // the key state.
                if (!clsHelper.isSetupWizardOpen || clsHelper.setupWizardCurrentPageIndex != 2)
                    return;

                // Case-insensitive set: a key label that differs from a modifier name only by case
                // adds no second entry.
                var glowSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (ctrlDown) glowSet.Add("Ctrl");
                if (shiftDown) glowSet.Add("Shift");
                if (altDown) glowSet.Add("Alt");
                if (winDown) glowSet.Add("Win");
                if (mainDown)
                {
                    // Passing no modifiers yields just the main key's label. The "[None]" result
                    // and empty labels are skipped so no blank chip glows.
                    string mainLabel = clsHelper.BuildHotkeyText(System.Windows.Input.ModifierKeys.None, mainKey).Trim();
                    if (!string.IsNullOrEmpty(mainLabel) && !string.Equals(mainLabel, "[None]", StringComparison.OrdinalIgnoreCase))
                        glowSet.Add(mainLabel);
                }

                // Logged on every key event that reaches this point, including when the set is
                // empty.
                FendaNo.Helper.ExceptionLogger.Log("[GLOW-DIAG] glowing=[" + string.Join(",", glowSet) + "]", null, clsHelper.MessageDisplayLevel.Info);

                var app = Application.Current;
                if (app == null) return;
                // Looks up the first open wizard window. If none is found the call is skipped.
                var openWizard = app.Windows.OfType<frmSetupWizard>().FirstOrDefault();
                openWizard?.ApplyShortcutTestChipGlow(glowSet);
            }));
        }

        /// <summary>
        /// Resets the recorder after the server refused a clip because the
        /// plan's minutes are exhausted, then shows the hard-cap card.
        /// </summary>
        private void ResetAfterMinutesExhausted(string serverMessage, string failureLog)
        {
            try
            {
                // Both the quick and normal recording flags are cleared before the UI reset, so
                // the reset does not see a recording as still active.
                clsHelper._IsQuickRecording = false;
                _isNormalRecording = false;
                ResetUIAfterTranscription();
                // A blank message or one that starts with "{" (a raw JSON body) is replaced with
                // the built-in upgrade text. For example, "{\"error\":\"quota\"}" becomes the
                // default sentence.
                string reason = string.IsNullOrWhiteSpace(serverMessage) || serverMessage.TrimStart().StartsWith("{")
                    ? "Your free plan minutes are exhausted. Please upgrade to continue recording."
                    : serverMessage;
                FendaNo.Helper.ExceptionLogger.Log("[HARD-CAP] server refused the clip: " + reason, null, clsHelper.MessageDisplayLevel.Warning);
                // The hard-cap card is shown after the reset, so it appears over an idle recorder.
                clsHelper.ShowHardCapCard();
            }
            catch (Exception ex)
            {
                // Any exception from the reset or the card is logged under the caller's label and
                // not rethrown.
                FendaNo.Helper.ExceptionLogger.Log(failureLog, ex, clsHelper.MessageDisplayLevel.Warning);
            }
        }

        /// <summary>The server closed the socket because the plan's minutes are used up.</summary>
        private void OnServerCloseMinutesExhausted(string desc)
        {
            ResetAfterMinutesExhausted(desc, "[WS] server close exhausted UI reset failed");
        }

        /// <summary>The server reported an error because the plan's minutes are used up.</summary>
        private void OnMinutesExhausted(string errMsg)
        {
            ResetAfterMinutesExhausted(errMsg, "[WS] exhausted UI reset failed");
        }

        /// <summary>The receive loop hit the minutes cap: dispose the session, then reset the UI.</summary>
        private async Task OnReceiveLoopMinutesExhaustedAsync(Exception ex)
        {
            // The session is disposed before the UI reset, so no socket activity is left running
            // when the card appears.
            await DisposeAll(false);
            // Marshals the reset to the UI thread. A null exception gives a null message, which
            // falls back to the default reason text.
            await Dispatcher.InvokeAsync(() =>
                ResetAfterMinutesExhausted(ex?.Message, "[WS] receive loop exhausted UI reset failed"));
        }

        /// <summary>
        /// The server closed the socket with 4401 (auth expired): refresh the
        /// JWT once, then reconnect regardless of the refresh outcome.
        /// </summary>
        private async Task RefreshJwtAndReconnectAfterAuthExpiredAsync(string desc)
        {
            try
            {
                // A refresh that returns false or throws is only logged. Neither outcome stops the
                // reconnect below.
                bool refreshed = await clsHelper.RefreshJwtAtDayStartAsync("unknown");
                FendaNo.Helper.ExceptionLogger.Log("[WS-AUTH] Proactive JWT refresh on 4401 close → " + (refreshed ? "success" : "failed"), null, clsHelper.MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                FendaNo.Helper.ExceptionLogger.Log("[WS-AUTH] Refresh on 4401 close threw", ex, clsHelper.MessageDisplayLevel.Warning);
            }
            // Runs after the try/catch, so a reconnect is requested on every path.
            TriggerWebSocketReconnect("Server closed [AuthExpired]: " + desc);
        }

        /// <summary>Records how long disposing the session took in the debug store.</summary>
        private static void RecordDisposeMs(string sessionIdSnap, long disposeMs)
        {
            // Errors from the debug store are swallowed so this timing record cannot break the
            // dispose path that calls it.
            try
            {
                // Stores the dispose duration under the session id as request metadata named
                // "dispose_ms".
                FendaNo.Helper.WsDebugStore.SetRequestMeta(sessionIdSnap, new Dictionary<string, object> { { "dispose_ms", disposeMs } });
            }
            catch { }
        }
    }
}
