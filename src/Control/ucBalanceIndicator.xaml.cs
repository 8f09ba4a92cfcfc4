using System;
using System.Windows;
using System.Windows.Controls;

namespace FendaNo.Control;

/// <summary>
/// Small balance indicator. It is given already-computed values and simply
/// renders them; it does not keep time or animate.
/// </summary>
public partial class ucBalanceIndicator : UserControl
{
    private static readonly System.Windows.Media.Brush NeutralBrush =
        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
    private static readonly System.Windows.Media.Brush AttentionBrush = new System.Windows.Media.SolidColorBrush(
        System.Windows.Media.Color.FromRgb(0xF5, 0xA6, 0x23));

    public enum BalanceState
    {
        Unknown,
        Hidden,
        Neutral,
        Attention,
        Empty
    }

    public ucBalanceIndicator()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Decides the indicator state from already-computed values. Pure function so
    /// it can be unit-tested without a UI host.
    ///
    /// usedSeconds / totalMinutes: the caller's balance.
    /// planKnown: false when the plan has not been loaded yet — yields Unknown.
    /// </summary>
    public static BalanceState Evaluate(double usedSeconds, double totalMinutes, bool planKnown)
    {
        // A zero or negative allowance returns here, so the division below never divides by zero.
        if (!planKnown || totalMinutes <= 0)
            return BalanceState.Unknown;

        // Used share of the allowance in percent: 2700 s used of 60 min is 2700 / 3600 * 100 = 75,
        // which yields Neutral.
        double usedPercent = usedSeconds / (totalMinutes * 60d) * 100d;
        // Checked before the percent bands, so any use at or over the allowance yields Empty
        // rather than Attention.
        if (usedSeconds >= totalMinutes * 60d)
            return BalanceState.Empty;
        if (usedPercent < 60d)
            return BalanceState.Hidden;
        if (usedPercent < 80d)
            return BalanceState.Neutral;
        return BalanceState.Attention;
    }

    public void Apply(BalanceState state, int minutesLeft)
    {
        if (state == BalanceState.Unknown || state == BalanceState.Hidden)
        {
            // Unknown and Hidden leave the texts as they were and only collapse the control.
            Visibility = Visibility.Collapsed;
            return;
        }

        if (state == BalanceState.Empty)
        {
            txtPrimary.Text = "No time left";
            txtPrimary.Foreground = NeutralBrush;
            txtSecondary.Text = "this week";
        }
        else
        {
            // Clamped at zero so a negative count never shows as a negative number of minutes.
            txtPrimary.Text = $"{Math.Max(0, minutesLeft)} min";
            txtPrimary.Foreground = state == BalanceState.Attention ? AttentionBrush : NeutralBrush;
            txtSecondary.Text = "left this week";
        }

        // Reached for every shown state, so a control collapsed earlier appears again.
        Visibility = Visibility.Visible;
    }
}
