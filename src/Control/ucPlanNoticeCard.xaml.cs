using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Size = System.Windows.Size;
using Point = System.Windows.Point;
using Clipboard = System.Windows.Clipboard;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;

namespace FendaNo.Control
{
    /// <summary>
    /// Floating, self-managed plan notice card: its own WPF window anchored bottom-right.
    /// Kinds:
    ///   Upgrade      — free usage reminder: a usage ring, "Upgrade to ZT Pro".
    ///   Renewal      — paid, near expiry: a big days-left badge, "Your Pro Plan Is Expiring Soon".
    ///   HardCap      — free weekly quota used up: quota panel, "Go Unlimited".
    ///   SoftCap      — free weekly quota running low: usage ring, minutes left, optional stats.
    ///   ValueReceipt — words and seconds of a dictation and the typing time it replaced.
    /// Inline charcoal theme, no application resource dependencies.
    /// </summary>
    public partial class ucPlanNoticeCard : System.Windows.Controls.UserControl
    {
        public enum NoticeKind
        {
            Upgrade,      // free user quota reminder
            Renewal,      // paid user plan-expiry warning
            HardCap,      // free user — weekly quota used up
            SoftCap,      // free user — weekly quota running low
            ValueReceipt  // dictation summary: words, seconds, typing time
        }

        // Stacking: every open card lives in openCards; the next one takes the first free slot
        // above, so nothing ever stacks on top of another notice.
        private static readonly List<System.Windows.Window> openCards = new List<System.Windows.Window>();
        private static readonly object cardLock = new object();

        private Action _onCta;
        private Window _host;
        private NoticeKind _kind;

        // Ring: a 70px round badge, 8px stroke, fill sweeps clockwise from 12 o'clock.
        private const double RingSize = 70;
        private const double RingThickness = 8;

        // Layout gap between stacked cards.
        private const double CardGap = 12;

        // Transparent margin around the card that holds its drop shadow; the window is this
        // much larger than the card on every side.
        private const double ShadowPad = 18;

        // Live "is any window over this corner" behaviour.
        private const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
        private const uint EVENT_SYSTEM_MOVESIZEEND = 0x000B;
        private const uint EVENT_SYSTEM_MINIMIZESTART = 0x0016;
        private const uint EVENT_SYSTEM_MINIMIZEEND = 0x0017;

        private delegate void WinEventDelegate(IntPtr hWinEventHook, uint eventType, IntPtr hwnd,
            int idObject, int idChild, uint dwEventThread, uint dwmsEventTime);

        private static WinEventDelegate _winEventProc; // static field keeps the delegate alive
        private static IntPtr _winEventHook = IntPtr.Zero;
        private static DispatcherTimer _refreshDebounce;

        // SetWindowDisplayAffinity: hide a window from capture while we capture.
        private const uint WDA_NONE = 0x0;
        private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;
        [DllImport("user32.dll")]
        private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        // The card's rect (device-independent) at capture time — lets a re-capture line up
        // the same pixels.
        private Rect _grabRect;
        private double _grabScale;

        [DllImport("user32.dll")] private static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax,
            IntPtr hmodWinEventProc, WinEventDelegate lpfnWinEventProc, uint idProcess, uint idThread, uint dwFlags);
        [DllImport("user32.dll")] private static extern bool UnhookWinEvent(IntPtr hWinEventHook);

        private static readonly CultureInfo English = CultureInfo.GetCultureInfo("en-US");

        public ucPlanNoticeCard()
        {
            InitializeComponent();
        }

        /// <summary>Free usage notice — "Upgrade to ZT Pro" with the usage ring.</summary>
        public static void ShowUpgrade(int usagePercent, string body = null, Action onCta = null, int durationSeconds = 5)
        {
            Show(NoticeKind.Upgrade, usagePercent, 0, 0, DateTime.MinValue, body, onCta, durationSeconds);
        }

        /// <summary>Pro plan-expiry notice — "Your Pro Plan Is Expiring Soon".</summary>
        public static void ShowRenewal(DateTime expiryDate, string body = null, Action onCta = null, int durationSeconds = 5)
        {
            Show(NoticeKind.Renewal, 0, 0, 0, expiryDate, body, onCta, durationSeconds);
        }

        /// <summary>Free weekly hard-cap notice — the user has used every minute of this week's free
        /// allowance. With the default durationSeconds of 0 the card stays open until it is clicked.
        /// A hard-cap card already open is raised instead of opening a second one.</summary>
        public static void ShowHardCap(int usedMinutes, int totalMinutes, DateTime resetDate, Action onCta = null, int durationSeconds = 0)
        {
            Show(NoticeKind.HardCap, 100, usedMinutes, totalMinutes, resetDate, null, onCta, durationSeconds);
        }

        /// <summary>If a HardCap card is already open, raises it instead of opening another and returns
        /// true.</summary>
        private static bool RaiseExistingHardCap()
        {
            List<Window> snapshot;
            lock (cardLock)
                snapshot = openCards.ToList();

            foreach (var window in snapshot)
            {
                if (window.Content is ucPlanNoticeCard existing && existing._kind == NoticeKind.HardCap)
                {
                    try
                    {
                        // Toggling Topmost off and on brings the existing topmost window back to
                        // the front of the topmost band.
                        window.Topmost = false;
                        window.Topmost = true;
                    }
                    catch { }
                    FendaNo.Helper.ExceptionLogger.Log(
                        "[PLAN-CARD] hard-cap card already open — raised instead of stacking a duplicate",
                        null, clsHelper.MessageDisplayLevel.Info);
                    return true;
                }
            }
            return false;
        }

        /// <summary>Free weekly soft-cap notice — most of the week's free minutes used. Usage ring at
        /// the given percent, "N minutes left this week" headline, optional savings text and speed
        /// badge, "Go Unlimited" plus a dismiss button.</summary>
        public static void ShowSoftCap(int usagePercent, int remainingMinutes, DateTime resetDate,
                                       string savedText = null, int speedMultiplier = 0,
                                       Action onCta = null, int durationSeconds = 5)
        {
            Show(NoticeKind.SoftCap, usagePercent, remainingMinutes, 0, resetDate, null,
                 onCta, durationSeconds, savedText, speedMultiplier);
        }

        /// <summary>Dictation receipt — words spoken, seconds taken and the typing time it replaced.</summary>
        public static void ShowValueReceipt(int words, int seconds, int typingMinutes, int durationSeconds = 5)
        {
            Show(NoticeKind.ValueReceipt, 0, words, seconds, DateTime.MinValue, null, null,
                 durationSeconds, null, typingMinutes);
        }

        static void Show(NoticeKind kind, int usagePercent, int usedMinutes, int totalMinutes,
                         DateTime dateValue, string body, Action onCta, int durationSeconds,
                         string savedText = null, int speedMultiplier = 0)
        {
            var app = System.Windows.Application.Current;
            // Returns silently when the application is gone or shutting down, since no dispatcher
            // is left to host a window.
            if (app == null || app.Dispatcher == null || app.Dispatcher.HasShutdownStarted)
                return;

            // Everything that touches WPF runs on the UI thread, so any thread may call the Show
            // methods.
            app.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // Only one hard-cap card at a time: raise the open one instead.
                    if (kind == NoticeKind.HardCap && RaiseExistingHardCap())
                        return;

                    // Without a caller action, the CTA tracks the click and opens checkout for
                    // this kind.
                    var card = new ucPlanNoticeCard { _kind = kind, _onCta = onCta ?? (() => DefaultCta(kind)) };
                    card.Apply(kind, usagePercent, usedMinutes, totalMinutes, dateValue, body, savedText, speedMultiplier);
                    // An infinite measure yields the card's natural size, including the outer
                    // margin that holds the shadow, and the window then sizes to the same content.
                    card.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    Size desired = card.DesiredSize;

                    // Place in the first free slot above any notice already open, so
                    // overlapping notices tile instead of stacking on top of one another.
                    Point slot = NextSlot(desired, out double placeScale);
                    // Snaps the slot to whole device pixels so the captured backdrop lines up with
                    // the window. At scale 1.5, an X of 100.5 DIP becomes 150.75 px, rounds to 151
                    // px and goes back as about 100.667 DIP.
                    slot = new Point(Math.Round(slot.X * placeScale) / placeScale,
                                     Math.Round(slot.Y * placeScale) / placeScale);
                    double left = slot.X;
                    double top = slot.Y;

                    // The window carries a ShadowPad margin on every side, so the visible panel is
                    // the measured size minus 2 × ShadowPad. The panel's top-left sits ShadowPad
                    // inside the window's top-left. Only that panel rect is captured and blurred.
                    card._grabRect = new Rect(
                        left + ShadowPad, top + ShadowPad,
                        desired.Width - ShadowPad * 2, desired.Height - ShadowPad * 2);
                    card._grabScale = placeScale;
                    card.SetBackdrop(CaptureGlassBackdrop(card._grabRect.X, card._grabRect.Y,
                                                          card._grabRect.Width, card._grabRect.Height, placeScale));

                    var window = new Window
                    {
                        WindowStyle = WindowStyle.None,
                        AllowsTransparency = true,
                        Background = System.Windows.Media.Brushes.Transparent,
                        ShowInTaskbar = false,
                        ShowActivated = false,
                        Topmost = true,
                        Content = card,
                        SizeToContent = SizeToContent.WidthAndHeight,
                    };
                    card._host = window;

                    window.Left = left;
                    window.Top = top;
                    // Closed unregisters this window from openCards; the last one to
                    // close also releases the shared, machine-wide window-event hook.
                    window.Closed += (s, e2) =>
                    {
                        int remaining;
                        // Remove and count happen under the lock so two closes cannot both miss
                        // the zero case.
                        lock (cardLock) { openCards.Remove(window); remaining = openCards.Count; }
                        if (remaining == 0) ReleaseBackdropWatch();
                        RestoreOverlayTopmost();
                    };
                    // Registered before Show so a card opened right after is aware of it. Its
                    // height only counts in NextSlot once layout gives it an ActualHeight.
                    lock (cardLock) { openCards.Add(window); }
                    window.Show();
                    EnsureBackdropWatch(); // re-snap live while a window crosses this corner

                    string dateISO = dateValue == DateTime.MinValue ? "-" : dateValue.ToString("yyyy-MM-dd");
                    FendaNo.Helper.ExceptionLogger.Log(
                        $"[PLAN-CARD] shown kind={kind} percent={usagePercent} used={usedMinutes}/{totalMinutes}min date={dateISO} stack={openCards.Count}",
                        null, clsHelper.MessageDisplayLevel.Info);

                    // Funnel: cap-notice paywall impressions.
                    if (kind == NoticeKind.HardCap || kind == NoticeKind.SoftCap)
                        frmRecord.Mixpanel?.TrackPaywallViewedAsync(
                            kind == NoticeKind.HardCap ? "hard_cap" : "soft_cap");

                    // A duration of 0 keeps the card open until clicked.
                    if (durationSeconds > 0)
                        card.AutoClose(durationSeconds);
                }
                catch (Exception ex)
                {
                    FendaNo.Helper.ExceptionLogger.Log("[PLAN-CARD] show failed", ex, clsHelper.MessageDisplayLevel.Warning);
                }
            }));
        }

        /// <summary>Fills the shape for the kind, with the inline copy/settings when supplied.</summary>
        private void Apply(NoticeKind kind, int usagePercent, int usedMinutes, int totalMinutes,
                           DateTime dateValue, string body, string savedText = null, int speedMultiplier = 0)
        {
            if (kind == NoticeKind.ValueReceipt)
            {
                // ValueReceipt reuses Show's generic parameters: words arrive in usedMinutes,
                // seconds in totalMinutes and the typing minutes in speedMultiplier.
                int words = usedMinutes;
                int seconds = totalMinutes;
                int typingMinutes = speedMultiplier;

                grdUsageRing.Visibility = Visibility.Collapsed;
                brdDaysBadge.Visibility = Visibility.Collapsed;
                brdReceiptIcon.Visibility = Visibility.Visible;
                btnClose.Visibility = Visibility.Visible;
                grdCta.Visibility = Visibility.Collapsed;
                grdBody.Margin = new Thickness(0);

                txtTitle.Text = $"{words} words in {seconds} seconds.";
                // Zero and negative typing minutes also fall into the singular "about a minute"
                // wording.
                txtBody.Text = typingMinutes <= 1
                    ? "About a minute of typing."
                    : "About " + NumberInWords(typingMinutes) + " minutes of typing.";
            }
            else if (kind == NoticeKind.HardCap)
            {
                int total = totalMinutes;
                int used = usedMinutes;
                // Exhausted means there is no allowance and nothing used, which gets its own
                // wording. When the total is missing but minutes were used, total becomes the used
                // count, so the bar shows full. For example, used 30 with total 0 displays "30 /
                // 30 min".
                bool exhausted = total <= 0 && used <= 0;
                if (total <= 0)
                    total = Math.Max(exhausted ? 0 : 1, used);
                // Used is clamped to 0..total so the text and bar never show more than the cap or
                // a negative count.
                int usedDisplay = Math.Min(Math.Max(0, used), total);

                grdUsageRing.Visibility = Visibility.Collapsed;
                brdDaysBadge.Visibility = Visibility.Collapsed;
                brdQuota.Visibility = Visibility.Visible;
                btnClose.Visibility = Visibility.Visible;
                btnSecondary.Visibility = Visibility.Visible;
                colSecondary.Width = new GridLength(1, GridUnitType.Star);

                // The two star columns split 100 units between fill and rest. 45 of 60 gives pct
                // 75, a 75* fill beside a 25* remainder.
                double pct = total > 0 ? Math.Min(100, usedDisplay * 100.0 / total) : 100;
                colQuotaFill.Width = new GridLength(pct, GridUnitType.Star);
                colQuotaRest.Width = new GridLength(100 - pct, GridUnitType.Star);
                txtQuotaCount.Text = $"{usedDisplay} / {total} min";
                txtQuotaRemaining.Text = $"{Math.Max(0, total - usedDisplay)} min";
                txtQuotaReset.Text = dateValue == DateTime.MinValue
                    ? "Resets weekly"
                    : "Resets " + dateValue.ToString("ddd d MMM", English);

                txtTitle.Text = exhausted
                    ? "Your free minutes are exhausted."
                    : $"You've used your {total} minutes.";

                // Clears any earlier Runs before either plain Text or new Runs are set, so the two
                // never mix.
                txtBody.Inlines.Clear();
                if (exhausted)
                {
                    txtBody.Text = body ?? "You currently have no free minutes available on your plan. Upgrade to keep dictating right now.";
                }
                else if (dateValue == DateTime.MinValue)
                {
                    txtBody.Text = body ?? "Your quota resets at the start of your next week. Upgrade to keep going right now.";
                }
                else
                {
                    // The accent uses the named resource when it resolves from this control.
                    // Otherwise it falls back to the ring's blue.
                    var accent = TryFindResource("GoogleGradientBrush") as Brush
                        ?? new SolidColorBrush(Color.FromRgb(0x5E, 0xA8, 0xFF));
                    txtBody.Inlines.Add(new Run("Your quota resets "));
                    txtBody.Inlines.Add(new Run(dateValue.ToString("dddd d MMMM", English)) { Foreground = accent });
                    txtBody.Inlines.Add(new Run(". Upgrade to keep going right now."));
                }

                txtCta.Text = "Go Unlimited";
            }
            else if (kind == NoticeKind.SoftCap)
            {
                int softPercent = Math.Max(0, Math.Min(100, usagePercent));
                int softMinutes = Math.Max(0, usedMinutes);

                grdUsageRing.Visibility = Visibility.Visible;   // the card's one usage display
                brdDaysBadge.Visibility = Visibility.Collapsed;
                btnClose.Visibility = Visibility.Visible;
                btnSecondary.Visibility = Visibility.Visible;
                colSecondary.Width = new GridLength(1, GridUnitType.Star);
                txtSecondary.Text = "Dismiss";

                txtUsagePercent.Text = $"{softPercent}%";
                pthUsageArc.Data = BuildArc(softPercent);

                // Copy: real minutes, not a naked percentage.
                txtTitle.Text = $"{softMinutes} {(softMinutes == 1 ? "minute" : "minutes")} left this week";
                txtBody.Inlines.Clear();
                if (dateValue == DateTime.MinValue)
                {
                    txtBody.Text = body ?? "Upgrade For Unlimited Dictation.";
                }
                else
                {
                    var accent = TryFindResource("GoogleGradientBrush") as Brush
                        ?? new SolidColorBrush(Color.FromRgb(0x5E, 0xA8, 0xFF));
                    txtBody.Inlines.Add(new Run("Resets "));
                    txtBody.Inlines.Add(new Run(dateValue.ToString("dddd", English)) { Foreground = accent });
                    txtBody.Inlines.Add(new Run(". Upgrade For Unlimited Dictation."));
                }

                bool hasSaved = !string.IsNullOrWhiteSpace(savedText);
                bool hasSpeed = speedMultiplier > 0;
                grdStats.Visibility = (hasSaved || hasSpeed) ? Visibility.Visible : Visibility.Collapsed;
                txtSavedValue.Text = hasSaved ? savedText : "";
                txtSavedValue.Visibility = hasSaved ? Visibility.Visible : Visibility.Collapsed;
                txtSavedLabel.Visibility = hasSaved ? Visibility.Visible : Visibility.Collapsed;
                brdSpeedBadge.Visibility = hasSpeed ? Visibility.Visible : Visibility.Collapsed;
                txtSpeedBadge.Text = hasSpeed ? $"{speedMultiplier}× Faster" : "";

                txtCta.Text = "Go Unlimited";
            }
            else if (kind == NoticeKind.Upgrade)
            {
                int percent = Math.Max(0, Math.Min(100, usagePercent));
                grdUsageRing.Visibility = Visibility.Visible;
                brdDaysBadge.Visibility = Visibility.Collapsed;

                txtUsagePercent.Text = $"{percent}%";
                pthUsageArc.Data = BuildArc(percent);

                txtTitle.Text = "Upgrade to ZT Pro";
                txtBody.Text = body ?? "Please upgrade to continue using TelnoRo without any interruption.";
                txtCta.Text = "Upgrade Now";
            }
            else
            {
                // Both sides are calendar dates, so the difference is already whole days and
                // Ceiling leaves it unchanged. A past expiry shows 0.
                int days = Math.Max(0, (int)Math.Ceiling((dateValue.Date - DateTime.Now.Date).TotalDays));
                grdUsageRing.Visibility = Visibility.Collapsed;
                brdDaysBadge.Visibility = Visibility.Visible;

                // Expiry is counted in whole calendar days.
                txtDaysCount.Text = days.ToString();
                txtDaysLabel.Text = days == 1 ? "Day Left" : "Days Left";

                txtTitle.Text = "Your Pro Plan Is Expiring Soon";
                txtBody.Text = body ?? $"Your Pro plan will expire on {dateValue:MMM d, yyyy}. Renew now to keep uninterrupted access to Pro features.";
                txtCta.Text = "Renew Pro";
            }
        }

        /// <summary>English word for counts below 100 ("two", "seventeen", "forty-two");
        /// digits for anything outside that range.</summary>
        private static string NumberInWords(int n)
        {
            string[] units = { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine",
                               "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen" };
            string[] tens = { "", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety" };
            // Negative numbers and numbers over 99 fall back to digits in en-US format.
            if (n < 0 || n > 99) return n.ToString(English);
            if (n < 20) return units[n];
            // For 42 this gives tens[4] + "-" + units[2], "forty-two". Exact tens such as 40 drop
            // the hyphen.
            return n % 10 == 0 ? tens[n / 10] : tens[n / 10] + "-" + units[n % 10];
        }

        /// <summary>An arc of <paramref name="fillPercent"/> percent running clockwise from the
        /// top of a ring at (39,39) with radius 31 (the centreline of the 8px-stroked track).</summary>
        private static Geometry BuildArc(double fillPercent)
        {
            const double R = 31, CX = 39, CY = 39;
            // The sweep is clamped to 0.5..99.9 percent. At 0 or 100 the arc's start and end
            // points coincide and ArcSegment draws nothing, so the ring could never look empty or
            // show a full circle.
            double clamped = Math.Max(0.5, Math.Min(99.9, fillPercent));
            double sweep = clamped / 100.0 * 360.0;
            // Angles are measured from 3 o'clock, so subtracting 90° starts the sweep at 12
            // o'clock. At 25%, sweep is 90°, rad is 0 and the end point is (70,39).
            double rad = (sweep - 90) * Math.PI / 180.0;

            var figure = new PathFigure { StartPoint = new Point(CX, CY - R), IsClosed = false, IsFilled = false };
            figure.Segments.Add(new ArcSegment(
                new Point(CX + R * Math.Cos(rad), CY + R * Math.Sin(rad)),
                new Size(R, R), 0, sweep > 180, SweepDirection.Clockwise, true));
            var geo = new PathGeometry();
            geo.Figures.Add(figure);
            geo.Freeze();
            return geo;
        }

        /// <summary>
        /// Position for this card on the monitor under the cursor: bottom-right of the working
        /// area, moved up to the lowest gap clear of every card already open (plus the stack gap) so
        /// notices tile instead of hiding behind each other, but never above the working area.
        /// <paramref name="scale"/> receives that monitor's DPI scale.
        /// </summary>
        private static Point NextSlot(Size desired, out double scale)
        {
            System.Drawing.Point cursor = System.Windows.Forms.Control.MousePosition;
            scale = ScreenDpiHelper.GetScaleFactor(ScreenDpiHelper.MonitorFromPoint(new ScreenDpiHelper.POINT(cursor.X, cursor.Y), ScreenDpiHelper.MONITOR_DEFAULTTONEAREST));
            System.Drawing.Rectangle work = System.Windows.Forms.Screen.FromPoint(cursor).WorkingArea;
            double right = work.Right / scale;
            double bottom = work.Bottom / scale;
            double workTop = work.Top / scale;

            // Starting at the bottom, the card moves up above any open card whose visible panel
            // (plus CardGap) it would overlap, until it sits in a free slot. Windows not yet laid
            // out (ActualHeight 0) are skipped.
            double top = bottom - desired.Height + ShadowPad - CardGap;
            lock (cardLock)
            {
                bool moved = true;
                while (moved)
                {
                    moved = false;
                    foreach (var w in openCards)
                    {
                        if (w.ActualHeight <= 0) continue;
                        double wTop = w.Top + ShadowPad;
                        double wBottom = w.Top + w.ActualHeight - ShadowPad;
                        if (top + desired.Height - ShadowPad + CardGap > wTop && top + ShadowPad < wBottom + CardGap)
                        {
                            top = wTop - CardGap - desired.Height + ShadowPad;
                            moved = true;
                        }
                    }
                }
            }
            // The window's transparent shadow margin may run past the working area, but the panel
            // itself ends CardGap inside the right edge. With a right edge of 1920 and a desired
            // width of 396, left is 1530 and the panel spans 1548..1908.
            double left = right - desired.Width + ShadowPad - CardGap;
            // Clamped to the top of the working area, so with enough open cards new ones overlap
            // at the top instead of going off-screen.
            top = Math.Max(workTop, top);
            return new Point(left, top);
        }

        /// <summary>Starts the live window-event hook the first time a card shows: any
        /// foreground / move / minimize change anywhere re-snaps every open card.</summary>
        private static void EnsureBackdropWatch()
        {
            // Only one hook is shared by all cards. Later cards reuse it, and the last card to
            // close removes it.
            if (_winEventHook != IntPtr.Zero) return;
            _winEventProc = OnWinEvent;
            // The hook covers the whole event range from FOREGROUND through MINIMIZEEND for every
            // process and thread, so OnWinEvent filters down to the four events it wants. Flags of
            // 0 make it an out-of-context hook, whose callback runs on this thread's message loop.
            // It must therefore be installed from the dispatcher thread.
            _winEventHook = SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_MINIMIZEEND,
                                            IntPtr.Zero, _winEventProc, 0, 0, 0);
        }

        private static void ReleaseBackdropWatch()
        {
            _refreshDebounce?.Stop();
            if (_winEventHook == IntPtr.Zero) return;
            UnhookWinEvent(_winEventHook);
            _winEventHook = IntPtr.Zero;
            _winEventProc = null;
        }

        private static void OnWinEvent(IntPtr hook, uint eventType, IntPtr hwnd, int idObject, int idChild, uint thread, uint time)
        {
            // Object id 0 is the window itself. Events for child objects such as carets or
            // scrollbars are ignored.
            if (idObject != 0) return;
            if (eventType != EVENT_SYSTEM_FOREGROUND
                && eventType != EVENT_SYSTEM_MOVESIZEEND
                && eventType != EVENT_SYSTEM_MINIMIZESTART
                && eventType != EVENT_SYSTEM_MINIMIZEEND)
                return;

            // Ignore our own cards, otherwise every show re-triggers a re-snap (feedback loop).
            lock (cardLock)
            {
                foreach (var w in openCards)
                    if (new WindowInteropHelper(w).Handle == hwnd)
                        return;
            }

            // A drag fires many events — coalesce the burst into one re-capture.
            if (_refreshDebounce == null)
            {
                _refreshDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
                _refreshDebounce.Tick += (s, e) => { _refreshDebounce.Stop(); _ = RefreshBackdropsAsync(); };
            }
            // Restarting on every event means the refresh runs only once events stop arriving for
            // 200 ms.
            _refreshDebounce.Stop();
            _refreshDebounce.Start();
        }

        /// <summary>
        /// Re-snaps every open card to the live screen. The cards are excluded from capture via
        /// SetWindowDisplayAffinity (WDA_EXCLUDEFROMCAPTURE) for the grab and restored in a
        /// <c>finally</c>, so an exception can never leave a card hidden from screen capture.
        /// </summary>
        private static async Task RefreshBackdropsAsync()
        {
            List<Window> cards;
            lock (cardLock) { cards = openCards.ToList(); }
            if (cards.Count == 0) return;

            var handles = new List<IntPtr>();
            foreach (var w in cards)
            {
                var h = new WindowInteropHelper(w).Handle;
                if (h != IntPtr.Zero) handles.Add(h);
            }
            try
            {
                // Excluding the cards from capture lets the grab see the desktop behind them
                // rather than the cards' own frosted pixels.
                foreach (var h in handles) SetWindowDisplayAffinity(h, WDA_EXCLUDEFROMCAPTURE);
                // Without this pause the capture can still contain the cards' last frame.
                await Task.Delay(20); // let the compositor drop the card frames
                foreach (var w in cards)
                {
                    // Cards with no recorded rect are skipped. Each card re-captures its own
                    // original rect and scale, so the refreshed backdrop covers the same pixels.
                    if (w.Content is ucPlanNoticeCard card && card._grabRect.Width > 0)
                        card.SetBackdrop(CaptureGlassBackdrop(card._grabRect.X, card._grabRect.Y,
                                                              card._grabRect.Width, card._grabRect.Height, card._grabScale));
                }
                FendaNo.Helper.ExceptionLogger.Log(
                    $"[PLAN-CARD] backdrop re-taken for {cards.Count} card(s)", null, clsHelper.MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                FendaNo.Helper.ExceptionLogger.Log("[PLAN-CARD] backdrop refresh failed", ex, clsHelper.MessageDisplayLevel.Warning);
            }
            finally
            {
                // ALWAYS restore — a card left excluded from capture looks like the app vanished.
                foreach (var h in handles)
                {
                    try { SetWindowDisplayAffinity(h, WDA_NONE); } catch { }
                }
            }
        }

        /// <summary>
        /// A heavily-blurred COPY of the desktop behind a card's panel area — the "frosted
        /// glass" look, since WPF can't otherwise blur a desktop that lives outside the window.
        /// Captures 36px beyond the panel on every side and crops that pad back off after the
        /// blur, so the panel edge blends in.
        /// </summary>
        private static ImageSource CaptureGlassBackdrop(double leftDip, double topDip,
                                                        double widthDip, double heightDip, double scale)
        {
            try
            {
                // A pad of 72 device pixels, 36 per side, is wider than the blur radius of 24.
                // Cropping it off after the blur removes the darkened, faded edge the blur leaves
                // at the bitmap border.
                int pad = 72;
                int cw = (int)Math.Round(widthDip * scale) + pad;
                int ch = (int)Math.Round(heightDip * scale) + pad;
                // An empty or negative panel size returns null, and SetBackdrop then uses the
                // solid fallback colour.
                if (cw <= pad || ch <= pad) return null;

                BitmapSource raw;
                using (var bmp = new System.Drawing.Bitmap(cw, ch, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                {
                    using (var g = System.Drawing.Graphics.FromImage(bmp))
                        g.CopyFromScreen((int)Math.Round(leftDip * scale) - pad / 2, (int)Math.Round(topDip * scale) - pad / 2, 0, 0,
                                         new System.Drawing.Size(cw, ch), System.Drawing.CopyPixelOperation.SourceCopy);
                    // GetHbitmap creates a GDI object that the bitmap's Dispose does not free. It
                    // must be deleted after the BitmapSource copy is made, or each capture leaks a
                    // handle.
                    IntPtr hBmp = bmp.GetHbitmap();
                    try
                    {
                        raw = Imaging.CreateBitmapSourceFromHBitmap(hBmp, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    }
                    finally { DeleteObject(hBmp); }
                }

                var blurVisual = new DrawingVisual();
                using (var dc = blurVisual.RenderOpen())
                    dc.DrawImage(raw, new Rect(0, 0, cw, ch));
                blurVisual.Effect = new BlurEffect { Radius = 24, KernelType = KernelType.Gaussian, RenderingBias = RenderingBias.Performance };

                // At 96 DPI one DIP equals one pixel, so the render target matches the captured
                // pixel size exactly.
                var target = new RenderTargetBitmap(cw, ch, 96, 96, PixelFormats.Pbgra32);
                target.Render(blurVisual);
                // Keeps only the panel area, dropping the 36px pad on each side.
                var cropped = new CroppedBitmap(target, new Int32Rect(pad/2, pad/2, cw - pad, ch - pad));
                // Frozen so the image can be shared and used by the brush without being tied to
                // this thread's changes.
                cropped.Freeze();
                return cropped;
            }
            catch (Exception ex)
            {
                FendaNo.Helper.ExceptionLogger.Log("[PLAN-CARD] glass capture failed — falling back to opaque", ex, clsHelper.MessageDisplayLevel.Warning);
                return null;
            }
        }

        /// <summary>Frosted-glass panel: the blurred desktop as the bottom layer, a charcoal tint
        /// on top whose strength follows the backdrop's brightness so the text stays legible.
        /// Without a backdrop the panel falls back to a solid dark blue.</summary>
        private void SetBackdrop(ImageSource backdrop)
        {
            brdBackdrop.Background = backdrop != null
                ? (Brush)new ImageBrush(backdrop) { Stretch = Stretch.Fill }
                : new SolidColorBrush(Color.FromRgb(0x0D, 0x17, 0x26));

            // The solid fallback keeps the XAML default tint. Only a captured backdrop changes it.
            if (backdrop == null) return;

            double luma = MeanLuminance(backdrop);
            double k = Math.Max(0, Math.Min(1, (luma - 0.15) / 0.55));
            // The tint strength k rises linearly from 0 at luminance 0.15 to 1 at 0.70 and is
            // clamped outside that range, so brighter desktops get a more opaque tint. At luma
            // 0.15 the tint is alpha 140 with RGB 43,41,51. At luma 0.70 it is alpha 179 with RGB
            // 26,43,54. At luma 0.425, k is 0.5 and alpha lands near 160.
            byte a = (byte)Math.Round(140 + (179 - 140) * k);   // 55%-70%
            byte r = (byte)Math.Round(43 + (26 - 43) * k);
            byte g = (byte)Math.Round(41 + (43 - 41) * k);
            byte b = (byte)Math.Round(51 + (54 - 51) * k);
            brdTint.Background = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            FendaNo.Helper.ExceptionLogger.Log(
                $"[PLAN-CARD] backdrop luma={luma:F2} tint=#{a:X2}{r:X2}{g:X2}{b:X2}",
                null, clsHelper.MessageDisplayLevel.Info);
        }

        /// <summary>Mean luminance of the backdrop, 0..1 — sampled by rendering it into a 1×1
        /// target and reading the pixel back. Falls back to 0.15 if the read fails.</summary>
        private static double MeanLuminance(ImageSource backdrop)
        {
            try
            {
                var probe = new DrawingVisual();
                using (var dc = probe.RenderOpen())
                    dc.DrawImage(backdrop, new Rect(0, 0, 1, 1));
                var target = new RenderTargetBitmap(1, 1, 96, 96, PixelFormats.Pbgra32);
                target.Render(probe);
                byte[] px = new byte[4]; // BGRA
                target.CopyPixels(px, 4, 0);
                // The Pbgra32 bytes come out as B, G, R, A. The weights 0.299, 0.587 and 0.114
                // give perceived brightness, and dividing by 255 maps it to 0..1.
                return (0.299 * px[2] + 0.587 * px[1] + 0.114 * px[0]) / 255.0;
            }
            catch { return 0.15; }
        }

        /// <summary>Runs whenever a card closes — puts the main recording window back on top.</summary>
        private static void RestoreOverlayTopmost()
        {
            // A setup wizard is a foreground window — the main form stays below it.
            if (clsHelper.isSetupWizardOpen) return;

            // Input priority lets the card's close finish before the main window is raised again.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
                {
                    var main = System.Windows.Application.Current.Windows.OfType<frmRecord>().FirstOrDefault();
                    if (main == null) return;
                    main.Topmost = true;
                    main.Show();
                }));
        }

        /// <summary>Default CTA when no onCta is wired: track the click and open the Pro
        /// checkout, attributed to the card kind.</summary>
        private static void DefaultCta(NoticeKind kind)
        {
            // The attribution labels map the kind. Upgrade and any other kind fall back to "free"
            // and "plan_card_upgrade".
            string cta = kind == NoticeKind.SoftCap ? "free_soft_cap"
                       : kind == NoticeKind.HardCap ? "free_hard_cap"
                       : kind == NoticeKind.Renewal ? "pro_renewal" : "free";
            string screen = kind == NoticeKind.SoftCap ? "plan_card_soft_cap"
                          : kind == NoticeKind.HardCap ? "plan_card_hard_cap"
                          : kind == NoticeKind.Renewal ? "plan_card_renewal" : "plan_card_upgrade";
            frmRecord.Mixpanel?.TrackUpgradeClickedAsync(cta);
            clsHelper.StartProCheckoutAsync(true, screen);
        }

        private void btnCta_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The card closes even when the action throws. The failure is logged rather than
            // propagated into the click handler.
            try { _onCta?.Invoke(); }
            catch (Exception ex) { FendaNo.Helper.ExceptionLogger.Log("[PLAN-CARD] CTA failed", ex, clsHelper.MessageDisplayLevel.Warning); }
            finally { try { _host?.Close(); } catch { } }
        }

        private void btnClose_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            FendaNo.Helper.ExceptionLogger.Log($"[PLAN-CARD] dismissed kind={_kind}", null, clsHelper.MessageDisplayLevel.Info);
            try { _host?.Close(); } catch { }
        }

        /// <summary>Closes the card after the given time, but not while the mouse is over it.</summary>
        private void AutoClose(int durationSeconds)
        {
            var window = _host;
            System.Threading.Tasks.Task.Run(async () =>
            {
                // The duration is converted to milliseconds as an int, so very large values
                // overflow.
                await System.Threading.Tasks.Task.Delay(durationSeconds * 1000);
                while (true)
                {
                    bool hovered = false;
                    // IsMouseOver belongs to the UI thread, so it is read through the dispatcher.
                    // An exception here is treated as the window being gone.
                    try { window.Dispatcher.Invoke(() => hovered = IsMouseOver); }
                    catch { return; } // window already closed — nothing to do
                    if (!hovered) break;
                    // While hovered, the card is re-checked every 400 ms and closes soon after the
                    // mouse leaves.
                    await System.Threading.Tasks.Task.Delay(400);
                }
                try { window.Dispatcher.Invoke(window.Close); } catch { }
            });
        }
    }
}
