namespace ZenDesktop.Core.Membership;

/// <summary>
/// The order's payment state as QueryMembershipPaymentStatusAsync reports it, numbered 0 to 4 in
/// this order. Pending and Processing keep the purchase waiting.
/// </summary>
public enum MembershipPaymentStatus
{
    Pending,
    Processing,
    Paid,
    Failed,
    Cancelled,
}
