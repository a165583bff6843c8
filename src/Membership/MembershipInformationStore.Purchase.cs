namespace ZenDesktop.Core.Membership;

public sealed partial class MembershipInformationStore
{
	/// <summary>
	/// A purchase can begin once loading and redeeming are over and no other checkout is running.
	/// </summary>
	public bool CanPurchase => !IsLoading && !IsRedeeming && PurchasePhase == MembershipPurchasePhase.Idle;
}
