/*
 * Switches the settings window between its pages and holds small helpers and types for that
 * window. UpdatePromptUI shows a wait overlay and yields so it can paint. It then resets each
 * sidebar button to its inactive icon and gray label and collapses every page panel. Finally it
 * shows and highlights only the page named by the key, loading that page's data where needed.
 * SaveRtSetting resets one realtime setting to its default, persists it and counts real changes in
 * a tracker struct. DragGhostAdorner paints a translucent copy of a dragged element at an offset
 * that callers move.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Util.Store;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using FendaNo.Helper;
using FendaNo.Model;
using static FendaNo.clsHelper;
using static FendaNo.frmRecord;
using Cursors = System.Windows.Input.Cursors;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using Grid = System.Windows.Controls.Grid;
using Image = System.Windows.Controls.Image;
using Keys = System.Windows.Forms.Keys;
using Label = System.Windows.Controls.Label;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using Screen = System.Windows.Forms.Screen;
using TextBox = System.Windows.Controls.TextBox;
using Timer = System.Windows.Forms.Timer;

namespace FendaNo
{
    public partial class frmSetting : Window
    {
        static readonly object _lock = new object();
        static readonly System.Windows.Media.FontFamily MonoFont = new System.Windows.Media.FontFamily("Consolas");
        static bool _checkoutAnnual = true;

        /// <summary>
        /// Applies def through set and writes it under key in the "SystemPrompt" section. Only when
        /// oldValue differs from def does it log the change and bump the tracker's count. The
        /// comparison uses object.Equals, so two nulls count as unchanged. For example, oldValue
        /// 0.7 and def 0.5 log once and raise changed from 0 to 1, while oldValue 0.5 is saved but
        /// not counted. The tracker is a struct passed by ref, so the increment reaches the
        /// caller's copy.
        /// </summary>
        void SaveRtSetting<T>(
            string name, string key,
            T oldValue, T def,
            Action<T> set,
            ref XxLogSettingAccountabilityTracker a)
        {
            set(def);
            // The default is persisted even when the old value already matched, so storage always
            // ends up holding def.
            clsHelper.SaveValue("SystemPrompt", key, def);
            if (!Equals(oldValue, def))
            {
                LogRtSetting(name, oldValue, def);
                ++a.changed;
            }
        }

        void RefreshRealtimeSettingsLog()
        {
            // The null-conditional chain yields null when there is no selector, no selection, a
            // non-ComboBoxItem selection or null content, and null never equals the title, so the
            // log view is redrawn only when that exact entry is selected.
            if ((cboLogSelector?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() == "Realtime Settings")
                ShowRealtimeSettingsLog();
        }

        /// <summary>
        /// Five lists exposed through get-only properties: the list instances cannot be replaced,
        /// but their contents can be filled and cleared freely.
        /// </summary>
        private sealed class SpeakerDeviceSnapshot
        {
            public List<MMDevice> Devices { get; } = new List<MMDevice>();
            public List<string> DeviceIds { get; } = new List<string>();
            public List<string> DeviceNames { get; } = new List<string>();
            public List<bool> DeviceIsActive { get; } = new List<bool>();
            public List<Model.ComboBoxItem> ComboItems { get; } = new List<Model.ComboBoxItem>();
        }

        /// <summary>
        /// Draws a snapshot of ghost on the adorner layer of adornedElement through a VisualBrush,
        /// at 90% opacity, unstretched and pinned to the top-left.
        /// </summary>
        public class DragGhostAdorner : Adorner
        {
            private readonly VisualBrush _visualBrush;
            private Point _offset;
            private readonly Size _size;

            public DragGhostAdorner(UIElement adornedElement, UIElement ghost) : base(adornedElement)
            {
                // The size is captured once here, so if ghost has not been laid out yet its
                // RenderSize is zero and the drawn rectangle is empty.
                _size = ghost.RenderSize;
                _visualBrush = new VisualBrush(ghost)
                {
                    Opacity = 0.9,
                    Stretch = Stretch.None,
                    AlignmentX = AlignmentX.Left,
                    AlignmentY = AlignmentY.Top
                };
                // Turning off hit testing keeps the ghost from capturing mouse input, so elements
                // beneath the cursor still receive it during the drag.
                IsHitTestVisible = false;
            }

            /// <summary>
            /// The offset is relative to the adorned element's top-left corner; invalidating forces
            /// OnRender to run again with it. For example, (30, 12) paints the ghost 30 units right
            /// and 12 down.
            /// </summary>
            public void UpdatePosition(Point offset)
            {
                _offset = offset;
                InvalidateVisual();
            }

            protected override void OnRender(DrawingContext dc)
            {
                // The pushed translation moves the rectangle to the offset, and the Pop below
                // removes it so later drawing in this context is not shifted.
                dc.PushTransform(new TranslateTransform(_offset.X, _offset.Y));
                dc.DrawRectangle(_visualBrush, null, new Rect(_size));
                dc.Pop();
            }
        }

        /// <summary>
        /// The key selects the page to show. A null or unknown key falls to the default branch,
        /// leaving every page hidden and no button highlighted. The overlay stays visible across
        /// the awaits in the OtherSettings and Subscription branches, so it covers their loading
        /// too.
        /// </summary>
        async Task UpdatePromptUI(string prompt)
        {
            try
            {
                picRefrainContainer.Visibility = System.Windows.Visibility.Visible;

                // Let the dispatcher render the wait animation before the heavy work below.
                await Dispatcher.Yield(DispatcherPriority.Render);

                SetSidebarIcon(btnCustomPrompt, "/Resources/ManagePrompt.png");
                SetSidebarIcon(btnDeveloperMode, "/Resources/Code.png");
                SetSidebarIcon(btnSpecialWords, "/Resources/Folder.png");
                SetSidebarIcon(btnAudioTranscribe, "/Resources/ChatCenteredText.png");
                SetSidebarIcon(btnHotKeys, "/Resources/Command.png");
                SetSidebarIcon(btnOtherSettings, "/Resources/Gear.png");
                SetSidebarIcon(btnSubscription, "/Resources/PlansBilling.png");
                SetSidebarIcon(btnAccountSettings, "/Resources/User.png");
                SetSidebarIcon(btnWizardSetup, "/Resources/PuzzlePiece.png");
                // Eight labels use Brushes.Gray, while the wizard label below gets a lighter
                // #999999 gray.
                txtCustomPrompt.Foreground = Brushes.Gray;
                txtDeveloperMode.Foreground = Brushes.Gray;
                txtSpecialWords.Foreground = Brushes.Gray;
                txtAudioTranscribe.Foreground = Brushes.Gray;
                txtHotKeys.Foreground = Brushes.Gray;
                txtOtherSettings.Foreground = Brushes.Gray;
                txtSubscription.Foreground = Brushes.Gray;
                txtAccountSettings.Foreground = Brushes.Gray;
                txtWizardSetup.Foreground = new SolidColorBrush(Color.FromRgb(0x99, 0x99, 0x99));

                // Every panel, including both back buttons and both subscription summaries, is
                // collapsed first, so only the one the switch reopens ends up visible.
                CustomPrompt.Visibility = System.Windows.Visibility.Collapsed;
                DeveloperMode.Visibility = System.Windows.Visibility.Collapsed;
                SpecialWordDictionary.Visibility = System.Windows.Visibility.Collapsed;
                AudioTranscribeMode.Visibility = System.Windows.Visibility.Collapsed;
                HotKetRegistration.Visibility = System.Windows.Visibility.Collapsed;
                OtherSettings.Visibility = System.Windows.Visibility.Collapsed;
                Profile.Visibility = System.Windows.Visibility.Collapsed;
                AccountSettings.Visibility = System.Windows.Visibility.Collapsed;
                UsagePage.Visibility = System.Windows.Visibility.Collapsed;
                UsageBackButton.Visibility = System.Windows.Visibility.Collapsed;
                ProUsagePage.Visibility = System.Windows.Visibility.Collapsed;
                ProUsageBackButton.Visibility = System.Windows.Visibility.Collapsed;
                WizardSetup.Visibility = System.Windows.Visibility.Collapsed;
                ProSubscriptionAccountSummary.Visibility = System.Windows.Visibility.Collapsed;
                FreeSubscriptionAccountSummary.Visibility = System.Windows.Visibility.Collapsed;

                // Null is mapped to an empty string, which matches no case.
                switch (prompt ?? "")
                {
                    // 사용계정 관리
                    case "AccountSettings":
                        AccountSettings.Visibility = System.Windows.Visibility.Visible;
                        SetSidebarIcon(btnAccountSettings, "/Resources/Prmpt_BlueUser.png");
                        txtAccountSettings.Foreground = Brushes.White;
                        break;
                    // 커스텀 프롬프트 관리
                    case "CustomPrompt":
                        CustomPrompt.Visibility = System.Windows.Visibility.Visible;
                        SetSidebarIcon(btnCustomPrompt, "/Resources/Prmpt_BlueGroup.png");
                        txtCustomPrompt.Foreground = Brushes.White;
                        break;
                    // 개발자 모드 설정
                    case "DeveloperMode":
                        DeveloperMode.Visibility = System.Windows.Visibility.Visible;
                        SetSidebarIcon(btnDeveloperMode, "/Resources/Prmpt_BlueCode.png");
                        txtDeveloperMode.Foreground = Brushes.White;
                        break;
                    case "SpecialWordDictionary":
                        SpecialWordDictionary.Visibility = System.Windows.Visibility.Visible;
                        SetSidebarIcon(btnSpecialWords, "/Resources/BlueFolder.png");
                        txtSpecialWords.Foreground = Brushes.White;
                        LoadSpecialWords();
                        break;
                    case "AudioTranscribe":
                        AudioTranscribeMode.Visibility = System.Windows.Visibility.Visible;
                        SetSidebarIcon(btnAudioTranscribe, "/Resources/Prmpt_BlueChatCenteredText.png");
                        txtAudioTranscribe.Foreground = Brushes.White;
                        break;
                    case "HotKetRegistration":
                        HotKetRegistration.Visibility = System.Windows.Visibility.Visible;
                        SetSidebarIcon(btnHotKeys, "/Resources/Prmpt_BlueCommand.png");
                        txtHotKeys.Foreground = Brushes.White;
                        break;
                    case "OtherSettings":
                        OtherSettings.Visibility = System.Windows.Visibility.Visible;
                        SetSidebarIcon(btnOtherSettings, "/Resources/Prmpt_BlueGear.png");
                        txtOtherSettings.Foreground = Brushes.White;
                        // Both loads run concurrently and are awaited together. The overlay stays
                        // until both finish, and an exception from either reaches the outer catch.
                        await Task.WhenAll(LoadSystemAudioAsync(), LoadSpeakerConfigAsync());
                        break;
                    case "Subscription":
                        // A failed plan refresh is only logged as a warning, so the page still
                        // loads account info and shows a summary.
                        try { await RefreshPlanInfoAsync(); } catch (Exception ex) { ExceptionLogger.Log("[PLAN-REFRESH] Subscription page plan check failed", ex, MessageDisplayLevel.Warning); }
                        LoadUserAccountInfo();
                        // A case-insensitive "P-" prefix selects the pro summary, e.g. "p-123"
                        // shows pro and any other value shows the free summary.
                        if (clsHelper.DefaultAnalysisCode.StartsWith("P-", StringComparison.OrdinalIgnoreCase))
                        {
                            ProSubscriptionAccountSummary.Visibility = System.Windows.Visibility.Visible;
                        }
                        else
                        {
                            FreeSubscriptionAccountSummary.Visibility = System.Windows.Visibility.Visible;

                            // Skipped when there is no Mixpanel instance. The returned task is not
                            // awaited, so showing the page does not wait for tracking.
                            frmRecord.Mixpanel?.TrackPaywallViewedAsync("settings");

                            // Resume the checkout wait banner if a checkout is still pending.
                            if (_checkoutPendingSince.HasValue &&
                                CheckoutWaitBanner.Visibility != System.Windows.Visibility.Visible)
                                ResumeCheckoutWait();
                        }
                        // The subscription highlight is applied after the summary choice, so it is
                        // set for both pro and free accounts.
                        SetSidebarIcon(btnSubscription, "/Resources/BluePlansBilling.png");
                        txtSubscription.Foreground = Brushes.White;
                        break;
                    case "WizardSetup":
                        WizardSetup.Visibility = System.Windows.Visibility.Visible;
                        SetSidebarIcon(btnWizardSetup, "/Resources/Prmpt_BluePuzzlePiece.png");
                        txtWizardSetup.Foreground = Brushes.White;
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure during the switch is both shown to the user with a display argument
                // of 5 and logged at error level.
                clsHelper.ShowMessage(ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                FendaNo.Helper.ExceptionLogger.Log("An unexpected error occurred while changing the setting page UI visibility", ex, clsHelper.MessageDisplayLevel.Error);
            }

            // Placed after the try/catch so the overlay is hidden on success and after a handled
            // exception alike.
            picRefrainContainer.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Carries the owning form and a running count of settings whose value actually changed. It
        /// is passed by ref so each SaveRtSetting call adds to the same count.
        /// </summary>
        private struct XxLogSettingAccountabilityTracker
        {
            public frmSetting owner;
            public int changed;
        }

        /// <summary>
        /// Takes an int code and pointer-sized wParam and lParam and returns a pointer-sized value,
        /// the shape of a native callback.
        /// </summary>
        private delegate nint CaptureKeyboardProc(int nCode, nint wParam, nint lParam);

        /// <summary>
        /// The three states the checkout banner can show.
        /// </summary>
        private enum CheckoutBannerState { Waiting, StillWaiting, Failed }
    }
}
