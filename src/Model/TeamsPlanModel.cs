using System;

namespace FendaNo.Model
{
    // ===========================================================
    //  Teams / Organisation DTOs
    // ===========================================================

    /// <summary>
    /// Organisation-related fields of the user's current plan.
    /// </summary>
    public class TeamsPlanFields
    {
        public string SubscriptionSource { get; set; }

        public string OrganizationId { get; set; }

        public string OrganizationName { get; set; }

        public string OrganizationRole { get; set; }

        public bool? PersonalSubscriptionActive { get; set; }

        public string PersonalSubscriptionSource { get; set; }

        /// <summary>
        /// True when the plan comes from an organisation or an organisation id is set.
        /// </summary>
        public bool IsTeamMember =>
            string.Equals(SubscriptionSource, "Organization", System.StringComparison.OrdinalIgnoreCase) ||
            !string.IsNullOrEmpty(OrganizationId);
    }

    /// <summary>
    /// One organisation the user belongs to.
    /// </summary>
    public class TeamsOrgInfo
    {
        public string OrganizationId { get; set; }
        public string Name { get; set; }
        public string Role { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Paid and used seat counts for the organisation.
        /// </summary>
        public int SeatsPaid { get; set; }
        public int SeatsUsed { get; set; }
        public DateTime? CurrentPeriodEnd { get; set; }
        public bool CancelAtPeriodEnd { get; set; }
        public DateTime? JoinedAt { get; set; }
        public string InvitedByName { get; set; }
    }

    /// <summary>
    /// One pending invitation to join an organisation.
    /// </summary>
    public class TeamsInvite
    {
        public string Id { get; set; }
        public string OrganizationName { get; set; }
        public string InviterName { get; set; }
        public string Email { get; set; }
        public string Role { get; set; }
        public DateTime? ExpiresAt { get; set; }
    }
}
