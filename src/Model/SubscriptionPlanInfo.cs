/*
 * Describes a user's subscription plan, usage totals, streaks and organisation membership as read
 * from JSON. Three properties fall back to another field when their own stored value is not
 * positive: PlanMinute uses FreeSecond or MinuteFree, AudioSecondUsed uses UtilizeSecond, and
 * PlanWordTranscribeCount uses WordCount. Serialising reads the getters, so output holds the
 * fallback value, and a round trip stores that value back in the private field.
 */
using System;
using System.Text.Json.Serialization;

namespace FendaNo.Model
{
    public class SubscriptionPlanInfo
    {
        public int ID { get; set; }
        public string RefCustID { get; set; }
        public string RefSubID { get; set; }
        public string SubscriptionType { get; set; }
        public string SubscriptionPeriod { get; set; }
        public string SubscriptionRemark { get; set; }
        public DateTime SubscribeDate { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public bool IsTrialPeriod { get; set; }
        public bool IsGracePeriod { get; set; }
        [JsonConverter(typeof(NullAsZeroIntConverter))]
        public int MinuteFree { get; set; }
        public string CurrentPlanInfo { get; set; }
        public string Status { get; set; }
        [JsonConverter(typeof(NullAsZeroIntConverter))]
        public int FreeSecond { get; set; }

        [JsonConverter(typeof(NullAsZeroDoubleConverter))]
        public double UtilizeSecond { get; set; }
        [JsonConverter(typeof(NullAsZeroIntConverter))]
        public int PlanMinute {
            // For example, with _planMinute 0 and FreeSecond 90 the result is ceil(90/60.0) = 2.
            // With FreeSecond 0 or below it returns MinuteFree, and any positive stored value wins
            // over both.
            get { return 
                    _planMinute > 0 ? 
                        _planMinute : FreeSecond <= 0 ?
                            MinuteFree : (int)Math.Ceiling(FreeSecond / 60.0); 
            }
            // Setting 0 or a negative value does not give 0 back; the getter then falls back to
            // the free-time fields.
            set { _planMinute = value; }
        }
        private int _planMinute;

        [JsonConverter(typeof(NullAsZeroDoubleConverter))]
        public double AudioSecondUsed {
            // For example, a stored 0 with UtilizeSecond 42.5 reads as 42.5.
            get { return _audioSecondUsed > 0 ? _audioSecondUsed : UtilizeSecond; }
            set { _audioSecondUsed = value; }
        }
        private double _audioSecondUsed;

        [JsonConverter(typeof(NullAsZeroDoubleConverter))]
        public double DailyUtilizeSecond { get; set; }

        [JsonConverter(typeof(NullAsZeroDoubleConverter))]
        public double WeeklyUtilizeSecond { get; set; }
        [JsonConverter(typeof(NullAsZeroDoubleConverter))]
        public double MonthlyUtilizeSecond { get; set; }
        [JsonConverter(typeof(NullAsZeroIntConverter))]
        public int BalanceDays { get; set; }
        [JsonConverter(typeof(NullAsZeroIntConverter))]
        public int PlanWordTranscribeCount {
            // For example, a stored 0 with WordCount 120 reads as 120.
            get { return _planWordTranscribeCount > 0 ? _planWordTranscribeCount : WordCount; }
            set { _planWordTranscribeCount = value; }
        }

        private int _planWordTranscribeCount;

        /// <summary>
        /// Mapped explicitly to the JSON name "wordCount", while the other properties use whatever
        /// naming the serializer options apply.
        /// </summary>
        [JsonPropertyName("wordCount")]
        [JsonConverter(typeof(NullAsZeroIntConverter))]
        public int WordCount { get; set; }

        public string DailyTimeSaved { get; set; }
        public string WeeklyTimeSaved { get; set; }
        public string MonthlyTimeSaved { get; set; }
        [JsonConverter(typeof(NullAsZeroIntConverter))]
        public int CurrentStreakInDays { get; set; }
        /// <summary>
        /// The nullable dates are null when unset, while the non-nullable dates default to
        /// DateTime.MinValue.
        /// </summary>
        public DateTime? StatusDate { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime? UpdatedOn { get; set; }
        public bool? CancelAtPeriodEnd { get; set; }

        // Team plan fields
        public int? OrganizationId { get; set; }

        public string OrganizationName { get; set; }

        public string OrganizationRole { get; set; }

        public DateTime? OrganizationJoinedAt { get; set; }

        public string OrganizationInvitedByName { get; set; }

        /// <summary>
        /// Null, true and false are three separate states here, so checks must not treat null as
        /// false by accident.
        /// </summary>
        public bool? PersonalSubscriptionActive { get; set; }

        public string PersonalSubscriptionSource { get; set; }
    }
}
