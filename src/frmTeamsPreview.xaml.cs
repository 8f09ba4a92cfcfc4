using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using FendaNo.Helper;

namespace FendaNo
{
    /// <summary>
    /// Static UI preview for Teaming up with Colleagues. The only server access
    /// is read-only probing of the existing routes; nothing is written or saved.
    /// </summary>
    public partial class frmTeamsPreview : Window
    {
        private static frmTeamsPreview _open;

        public frmTeamsPreview()
        {
            InitializeComponent();
            // A blank default email keeps the sample address.
            if (!string.IsNullOrWhiteSpace(clsHelper.defaultUserEmail))
                _email = clsHelper.defaultUserEmail;
            // Selecting the first route puts text into the editable box, so Call works at once. It
            // also fires cboRoute_SelectionChanged, which resets the method to GET.
            cboRoute.SelectedIndex = 0;
            ApplyState();
        }

        public static void ShowPreview()
        {
            // Only one preview window is kept. A second request brings the open one to the front.
            if (_open != null) { _open.Activate(); return; }
            _open = new frmTeamsPreview();
            // `_open = null` is only ever set here, when the window closes.
            _open.Closed += (s, e) => { _open = null; };
            _open.Show();
        }

        // -------- "do we know this API?" probe (the first thing to test) ------
        // Fires the request for the chosen route and shows whatever comes back.
        // Read only.

        /// <summary>The five Teams routes. One click fires all of them.</summary>
        private static readonly string[] AllRoutes = new[]
        {
            "Subscription/SubscriptionInfo", "Referral/Invites", "Referral/Me",
            "Organization/Mine", "Organization/Invites/Mine",
        };

        private async void btnProbe_Click(object sender, RoutedEventArgs e)
        {
            string route = cboRoute.Text?.Trim() ?? "";
            if (route.Length == 0) return;
            // Anything other than the "POST" item, including no selection, is sent as GET.
            var method = (cboMethod.SelectedItem as ComboBoxItem)?.Content as string == "POST"
                ? HttpMethod.Post : HttpMethod.Get;

            btnProbe.IsEnabled = false;
            txtProbeStatus.Text = $"Calling {method.Method} {route} …";

            // POST always sends an empty JSON object as its body; GET sends none.
            var (status, body, ms, error) = await APIHelper.ProbeRawAsync(
                route, method, method == HttpMethod.Post ? "{}" : null);

            btnProbe.IsEnabled = true;
            txtProbeStatus.Text = error != null
                ? $"{method.Method} {route} → failed after {ms} ms: {error}"
                : $"{method.Method} {route} → HTTP {status} in {ms} ms";
            // The body is shown in preference to the error. Pretty returns non-JSON text
            // unchanged.
            txtProbeResult.Text = Pretty(body ?? error);
        }

        private async void btnProbeAll_Click(object sender, RoutedEventArgs e)
        {
            var sb = new StringBuilder();
            txtProbeStatus.Text = "Calling all GET routes …";
            // The routes are awaited one after another, so the total wait is the sum of the five
            // calls.
            foreach (var route in AllRoutes)
            {
                var (status, body, ms, error) =
                    await APIHelper.ProbeRawAsync(route, null, null);
                // A null status means no HTTP response came back, for example a network failure.
                sb.AppendLine($"===== GET {route} → {status?.ToString() ?? "no response"} ({ms} ms) =====");
                sb.AppendLine(Pretty(body ?? error));
                sb.AppendLine();
            }
            txtProbeResult.Text = sb.ToString();
            txtProbeStatus.Text = "Done. 404 = route not deployed on this server yet.";
        }

        private void btnCopy_Click(object sender, RoutedEventArgs e)
        {
            // Clipboard access can throw when another process holds it. The failure is swallowed
            // and the status line is left as it was.
            try { Clipboard.SetText(txtProbeResult.Text ?? ""); txtProbeStatus.Text = "Copied to clipboard."; }
            catch { /* clipboard is not essential */ }
        }

        /// <summary>Picking a listed route resets the method to the first entry.</summary>
        private void cboRoute_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Text typed into the editable box has no ComboBoxItem behind it, so the chosen method
            // is kept for custom routes.
            if ((cboRoute.SelectedItem as ComboBoxItem)?.Content is string)
                cboMethod.SelectedIndex = 0;
        }

        /// <summary>
        /// Copies whatever the SERVER already returns into the preview, so the
        /// cards show the real office, role and inviter.
        /// Reads only, saves nothing.
        /// </summary>
        private async void btnFillFromApi_Click(object sender, RoutedEventArgs e)
        {
            var found = new System.Collections.Generic.List<string>();

            // Office and role, from SubscriptionInfo.
            var sub = FirstOf(Data(await APIHelper.ProbeRawAsync("Subscription/SubscriptionInfo", null, null)));
            // Later sources overwrite earlier ones. If all three routes return an office name, the
            // invite's OrganizationName wins over Mine.Name, and Mine.Name wins over
            // SubscriptionInfo.
            if (Str(sub, "OrganizationName") is string o1) { _org = o1; found.Add("OrganizationName"); }
            if (Str(sub, "OrganizationRole") is string r1) { _role = r1; found.Add("OrganizationRole"); }

            // Office, role, join date and who invited you, if the server offers them.
            var mine = Data(await APIHelper.ProbeRawAsync("Organization/Mine", null, null));
            if (Str(mine, "Name") is string o2) { _org = o2; found.Add("Mine.Name"); }
            if (Str(mine, "Role") is string r2) { _role = r2; found.Add("Mine.Role"); }
            // TryParse returns false for null or unparseable text, so the sample join date stays
            // in place.
            if (DateTime.TryParse(Str(mine, "JoinedAt"), out var j)) { _joined = j; found.Add("Mine.JoinedAt"); }
            if (Str(mine, "InvitedByName") is string i0) { _invitedBy = i0; found.Add("Mine.InvitedByName"); }

            // The invite itself: who invited you and which office.
            var invites = Data(await APIHelper.ProbeRawAsync("Organization/Invites/Mine", null, null));
            // Only an array reply counts here. A single invite object is ignored, and an empty
            // array gives null.
            var inv = (invites as JsonArray) != null ? FirstOf(invites) : null;
            if (Str(inv, "OrganizationName") is string o3) { _org = o3; found.Add("Invite.OrganizationName"); }
            if (Str(inv, "InviterName") is string i1) { _inviter = i1; found.Add("Invite.InviterName"); }
            if (DateTime.TryParse(Str(inv, "ExpiresAt"), out var exp)) { _inviteExpires = exp; found.Add("Invite.ExpiresAt"); }

            // The preview is redrawn once, after all three routes have been read.
            ApplyState();
            txtProbeStatus.Text = found.Count == 0
                ? "No Teams fields returned yet; preview still uses sample data."
                : "Filled from API: " + string.Join(", ", found);
        }

        /// <summary>The json inside a successful probe result, unwrapped from envelope["Data"] when present.</summary>
        private static JsonNode Data((int? status, string body, long ms, string error) r)
        {
            // Only HTTP 200 with a non-blank body is used. Anything else yields null, and Str then
            // returns null for every key.
            if (r.status != 200 || string.IsNullOrWhiteSpace(r.body)) return null;
            try
            {
                JsonNode root = JsonNode.Parse(r.body);
                // This tries "Data", then "data", then the whole reply. A reply without an
                // envelope is read as the data itself.
                return root is JsonObject obj ? (obj["Data"] ?? obj["data"] ?? root) : root;
            }
            catch { return null; }
        }

        /// <summary>If a route returns a list, the first item is used; otherwise the node itself.</summary>
        private static JsonNode FirstOf(JsonNode n)
        {
            // An empty array gives null.
            return n is JsonArray a ? a.FirstOrDefault() : n;
        }

        /// <summary>Reads a string off a json object case-insensitively; null when absent or blank.</summary>
        private static string Str(JsonNode n, string key)
        {
            var o = n as JsonObject;
            if (o == null) return null;
            foreach (var kv in o)
                if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
                    return kv.Value?.ToString() is string s && !string.IsNullOrWhiteSpace(s) ? s : null;
            return null;
        }

        internal static string Pretty(string raw)
        {
            // When both body and error are null, this shows "(empty body)".
            if (string.IsNullOrWhiteSpace(raw)) return "(empty body)";
            try
            {
                return JsonNode.Parse(raw)?.ToJsonString(new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                }) ?? raw;
            }
            catch { return raw; }
        }

        private void cboState_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The XAML sets SelectedIndex="0", so this handler can fire inside InitializeComponent
            // before later named elements exist. The constructor calls ApplyState itself once
            // loading is done.
            if (IsLoaded) ApplyState();
        }

        // ---------------------------------------------------- the sample data
        // NOTHING here is persisted. The preview is a picture of what the final
        // build shows, so a customer who opens it sees only these example values.

        // Sample values. No private data.
        private string _org = "Acme Inc.";
        private string _inviter = "Sara Khan";
        private string _email = "tom@acme.example";
        private string _role = "Member";
        private string _invitedBy = "Sara Khan";
        private DateTime _inviteExpires = DateTime.Today.AddDays(7);
        private DateTime _joined = DateTime.Today;

        /// <summary>
        /// Switches the whole preview between the "invited" and the joined states,
        /// updating every surface that changes.
        /// </summary>
        private void ApplyState()
        {
            // A missing selection (-1) is treated as state 0, "Invited". The indexes follow the
            // cboState items: 0 Invited, 1 Paid by the org, 2 to 4 paid plus own Pro on PC, Google
            // Play or Apple, and 5 Owner.
            int state = Math.Max(0, cboState.SelectedIndex);
            bool managed = state >= 1;                 // "Paid by Acme Inc."
            // The Owner state always shows "Owner" and ignores any role read from the server.
            string displayRole = state == 5 ? "Owner" : _role;
            // The avatar letter is the first character of the office name, upper-cased: "acme"
            // gives "A". An empty name gives "T".
            string initial = _org.Length > 0 ? _org.Substring(0, 1).ToUpperInvariant() : "T";

            // .1 Invitation email
            cardInvite.Visibility = managed ? Visibility.Collapsed : Visibility.Visible;
            txtInviteTitle.Text = _org + " invited you to their team";
            txtInviteBody.Text = _inviter + " invited " + _email + " to ZT Teams. Join and " + _org +
                                 " pays for your ZT Pro on this PC, your phone and the web. " +
                                 "The invite expires on " + _inviteExpires.ToString("d MMMM") + ".";

            // .2/.3 notification content (the toast and the tray banner share it)
            txtToastTitle.Text = _org + " invited you to their team.";
            txtToastBody.Text = _inviter + " invited " + _email + ". Join and " + _org + " pays for your ZT Pro.";
            txtTrayInitial.Text = initial;
            txtTrayTitle.Text = _org + " invited you to their team";
            txtTrayBody.Text = "Join and " + _org + " pays for your ZT Pro. No weekly limit.";

            // The notification surfaces only mean something before you join.
            pnlSurfaces.Visibility = managed ? Visibility.Collapsed : Visibility.Visible;

            // .4/.5 menu blocks and plan box
            cardManaged.Visibility = managed ? Visibility.Visible : Visibility.Collapsed;
            txtManagedTitle.Text = "You're on ZT Pro, managed by " + _org + ".";
            txtManagedBody.Text = "No weekly limit on this PC, your phone or the web. " + _org + " pays for your seat.";

            // The personal-subscription card appears only for states 2 to 4.
            cardPersonal.Visibility = state >= 2 && state <= 4 ? Visibility.Visible : Visibility.Collapsed;
            if (state == 2)
            {
                txtPersonalBody.Text = "You still pay for ZT Pro yourself. Your team seat covers you, so you can " +
                                       "stop it at your next renewal. Keep it if you'd like Pro after you leave " + _org + ".";
                btnPersonalAction.Content = "Cancel my Pro at renewal";
                // This is set to Visible again because state 4 collapses the button and it would
                // otherwise stay hidden.
                btnPersonalAction.Visibility = Visibility.Visible;
            }
            if (state == 3)
            {
                txtPersonalBody.Text = "You still pay for ZT Pro through Google Play. Your team seat covers you; " +
                                       "cancel it from your Google Play subscriptions if you no longer need it.";
                btnPersonalAction.Content = "Open Google Play subscriptions";
                btnPersonalAction.Visibility = Visibility.Visible;
            }
            if (state == 4)
            {
                txtPersonalBody.Text = "You still pay for ZT Pro through Apple. Only you can cancel it: " +
                                       "on your iPhone open Settings › your name › Subscriptions. We can't cancel or refund Apple subscriptions.";
                btnPersonalAction.Visibility = Visibility.Collapsed;
            }

            badgeManaged.Visibility = managed ? Visibility.Visible : Visibility.Collapsed;
            txtManagedBadge.Text = "Managed by " + _org;
            // Every state from 1 up counts as managed, Owner included, so the price line and
            // upsell buttons are hidden there too.
            txtPlanLine.Text = managed ? "Paid by " + _org + " • No weekly limit" : "$15/month • Renews on 22 July, 2026";
            btnUpsellAnnual.Visibility = managed ? Visibility.Collapsed : Visibility.Visible;
            btnUpsellManage.Visibility = managed ? Visibility.Collapsed : Visibility.Visible;

            // .8 You're on ZT Pro via Teams
            pnlYourTeam.Visibility = managed ? Visibility.Visible : Visibility.Collapsed;
            txtTeamOrg.Text = _org;
            txtTeamRole.Text = displayRole;
            txtTeamJoined.Text = _joined.ToString("d MMMM yyyy");
            // An owner has no inviter, so a dash is shown.
            txtTeamInvitedBy.Text = state == 5 ? "—" : _invitedBy;
            txtTeamPrivacy.Text = _org + "'s admins see your name, email, role and join date. Never your transcripts, notes, prompts or dictionary words.";
            btnLeaveTeam.Visibility = state == 5 ? Visibility.Collapsed : Visibility.Visible;

            // .6 The join step
            txtJoinInitial.Text = initial;
            txtJoinTitle.Text = "Join " + _org + "?";
            txtJoinSub.Text = _inviter + " invited " + _email + " to ZT Teams.";
            txtJoinCheck1.Text = "✔  ZT Pro starts right away on this PC, your phone and the web";
            txtJoinCheck2.Text = "✔  " + FirstWord(_org) + " pays. You'll never be asked to.";
            txtJoinCanSeeTitle.Text = "What " + FirstWord(_org) + "'s admins can see";
            btnJoinConfirm.Content = "Join " + _org;
        }

        /// <summary>
        /// Only the text before the first space is used: "Acme Inc." gives "Acme". A null name
        /// gives an empty string.
        /// </summary>
        private static string FirstWord(string s) => (s ?? "").Split(' ').FirstOrDefault() ?? s;

        private void btnViewInvite_Click(object sender, RoutedEventArgs e)
        {
            overlayJoin.Visibility = Visibility.Visible;
        }

        private void btnJoinClose_Click(object sender, RoutedEventArgs e)
        {
            overlayJoin.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The confirm button on the preview does NOT join a real team. It only
        /// shows the joined state, which is all this preview is for.
        /// </summary>
        private void btnJoinConfirm_Click(object sender, RoutedEventArgs e)
        {
            overlayJoin.Visibility = Visibility.Collapsed;
            // Changing the index raises cboState_SelectionChanged, which redraws every surface in
            // the paid state.
            cboState.SelectedIndex = 1;   // "Paid by Acme Inc." - simulated only, nothing saved
        }

        private void btnPreviewOnly_Click(object sender, RoutedEventArgs e)
        {
            txtProbeStatus.Text = "Preview only: this button is not wired to an API yet.";
        }
    }
}
