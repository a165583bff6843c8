/*
 * Holds the observable state of a membership window: balance and latest yearly package, recharge
 * info, code redemption and a browser-based purchase flow. Each public entry point updates state
 * at once, raises Changed and, for the load, recharge and purchase flows, starts an unawaited
 * async core. Results come back through MarshalAsync, which applies them with the injected UI
 * dispatcher and raises Changed there. Load, recharge and purchase each own a
 * CancellationTokenSource: restarting a flow cancels the previous run, and the cores recheck their
 * token on the UI side before writing. Purchase moves Preparing → AwaitingBrowserPayment →
 * CreditingMembership → Idle, and its success, failure and error endings all call Load again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZenDesktop.Core.Localization;
using ZenDesktop.Core.Networking;

namespace ZenDesktop.Core.Membership;

/// <summary>会员附属窗口加载、领取兑换码与付款浏览器阶段的串行化状态存储。</summary>
public sealed partial class MembershipInformationStore
{
	private readonly IMembershipService _membership;
	private readonly Func<Uri, bool> _browserOpener;
	/// <summary>
	/// Falls back to invoking the action inline, so without a dispatcher every update runs on
	/// whichever thread finished the awaited call.
	/// </summary>
	private readonly Action<Action> _marshalToUi;
	private readonly MembershipPurchaseAvailability _availability;
	/// <summary>
	/// One source per flow; replaced on each restart and nulled by Cancel, so only the newest run's
	/// token is live.
	/// </summary>
	private CancellationTokenSource? _loadCts;
	private CancellationTokenSource? _rechargeCts;
	private CancellationTokenSource? _purchaseCts;
	/// <summary>
	/// Set once a checkout exists and cleared by every purchase ending and by CancelAll;
	/// ReopenPaymentPage does nothing while it is null.
	/// </summary>
	private Uri? _paymentPageUrl;

	/// <summary>
	/// Lets a caller seed the displayed state; the load and redemption flags always start false.
	/// </summary>
	public MembershipInformationStore(
		IMembershipService membership,
		Func<Uri, bool> browserOpener,
		Action<Action>? marshalToUi = null,
		MembershipPurchaseAvailability? availability = null,
		UserAiSubscriptionBalance? balance = null,
		ShopAiSubscriptionPackageConfigVo? yearlyPackage = null,
		MembershipPurchasePhase purchasePhase = MembershipPurchasePhase.Idle,
		UserAiSubscriptionRechargeInfo? rechargeInfo = null,
		bool isLoadingRechargeInfo = false,
		bool hasRechargeInfoLoadError = false)
	{
		_membership = membership;
		_browserOpener = browserOpener;
		_marshalToUi = marshalToUi ?? (action => action());
		_availability = availability ?? MembershipPurchaseAvailability.Shared;
		Balance = balance;
		YearlyPackage = yearlyPackage;
		PurchasePhase = purchasePhase;
		RechargeInfo = rechargeInfo;
		IsLoadingRechargeInfo = isLoadingRechargeInfo;
		HasRechargeInfoLoadError = hasRechargeInfoLoadError;
	}

	public UserAiSubscriptionBalance? Balance { get; private set; }
	public ShopAiSubscriptionPackageConfigVo? YearlyPackage { get; private set; }
	public bool IsLoading { get; private set; }
	public bool HasLoadError { get; private set; }
	public bool IsRedeeming { get; private set; }
	public UserAiSubscriptionRechargeInfo? RechargeInfo { get; private set; }
	public bool IsLoadingRechargeInfo { get; private set; }
	public bool HasRechargeInfoLoadError { get; private set; }
	public MembershipPurchasePhase PurchasePhase { get; private set; }
	public MembershipPurchaseNotice? PurchaseNotice { get; private set; }

	/// <summary>付款等待或入账核对期间关闭窗口会放弃正在进行的外部计费流程。</summary>
	public bool ShouldWarnBeforeClosing =>
		PurchasePhase is MembershipPurchasePhase.AwaitingBrowserPayment or MembershipPurchasePhase.CreditingMembership;

	/// <summary>
	/// Handlers are expected to re-read the properties; the event carries no data.
	/// </summary>
	public event EventHandler? Changed;

	public void Load(string deviceImei)
	{
		// Cancelling first makes an earlier load's results be dropped at its UI-side token check
		// instead of overwriting this one.
		Cancel(ref _loadCts);
		var source = new CancellationTokenSource();
		_loadCts = source;
		// Cleared so the view shows loading instead of a previous device's balance or package.
		Balance = null;
		YearlyPackage = null;
		IsLoading = true;
		HasLoadError = false;
		RaiseChanged();
		// The task is discarded; the fetch helpers turn service errors into failed results rather
		// than exceptions.
		_ = LoadCoreAsync(deviceImei, source.Token);
	}

	/// <summary>从会员等级卡用既有最新年卡包创建付款页；包和准确到期时间缺失时只显示统一错误。</summary>
	public void PurchaseAnnualMembership(string deviceImei)
	{
		// The current expiry string is captured here so MonitorMembershipCreditAsync can later
		// detect crediting as a change from this value.
		if (!CanPurchase || YearlyPackage is not { } package ||
			Balance?.ExpireTime is not { Length: > 0 } expiration)
		{
			PurchaseNotice = new MembershipPurchaseNotice(
				L10nKey.MembershipPurchaseErrorTitle,
				L10nKey.MembershipPurchaseErrorMessage);
			RaiseChanged();
			return;
		}

		// Starting a new purchase stops any earlier polling loop.
		Cancel(ref _purchaseCts);
		var source = new CancellationTokenSource();
		_purchaseCts = source;
		PurchaseNotice = null;
		PurchasePhase = MembershipPurchasePhase.Preparing;
		RaiseChanged();
		_ = PurchaseCoreAsync(deviceImei, package, expiration, source.Token);
	}

	/// <summary>浏览器被拦截或用户尚未真正开始支付时可重新打开同一支付地址。</summary>
	public void ReopenPaymentPage()
	{
		if (_paymentPageUrl is null)
			return;
		// Only a failed open is reported; the phase and stored URL are left unchanged so the user
		// can retry.
		if (!_browserOpener(_paymentPageUrl))
		{
			PurchaseNotice = new MembershipPurchaseNotice(
				L10nKey.MembershipPurchaseErrorTitle,
				L10nKey.MembershipPurchaseErrorMessage);
			RaiseChanged();
		}
	}

	public void ClearPurchaseNotice()
	{
		PurchaseNotice = null;
		RaiseChanged();
	}

	public void LoadRechargeInfo(string deviceImei)
	{
		Cancel(ref _rechargeCts);
		var source = new CancellationTokenSource();
		_rechargeCts = source;
		RechargeInfo = null;
		IsLoadingRechargeInfo = true;
		HasRechargeInfoLoadError = false;
		RaiseChanged();
		_ = LoadRechargeInfoCoreAsync(deviceImei, source.Token);
	}

	/// <summary>领取六位兑换码，并以返回的额度状态更新会员信息。</summary>
	public async Task<bool> RedeemMembershipCodeAsync(string code, string deviceImei)
	{
		// Surrounding whitespace is removed before validation, so " 123456 " is sent as "123456".
		string normalized = code.Trim();
		if (!IsValidRedemptionCode(normalized))
		{
			PurchaseNotice = new MembershipPurchaseNotice(
				L10nKey.MembershipRedeemFailedTitle,
				L10nKey.MembershipRedeemInvalidFormat);
			RaiseChanged();
			return false;
		}
		// Format is checked before the busy flags, so bad input gets a notice even during a load,
		// while a busy store silently returns false.
		if (IsRedeeming || IsLoading)
			return false;

		IsRedeeming = true;
		PurchaseNotice = null;
		RaiseChanged();
		Exception? failure = null;
		bool success = false;
		try
		{
			// This call takes no cancellation token, so CancelAll does not stop a redemption
			// already in flight.
			UserAiSubscriptionBalance? redeemedBalance = await _membership
				.RedeemAiSubscriptionMarketCodeAsync(deviceImei, normalized)
				.ConfigureAwait(false);
			await MarshalAsync(() =>
			{
				Balance = redeemedBalance;
				HasLoadError = false;
				// Recharge info is dropped because the redeemed balance makes it stale.
				RechargeInfo = null;
				if (redeemedBalance is not null)
					_availability.Record(redeemedBalance, deviceImei);
				PurchaseNotice = new MembershipPurchaseNotice(
					L10nKey.MembershipRedeemSuccessTitle,
					L10nKey.MembershipRedeemSuccessMessage);
			}).ConfigureAwait(false);
			// Reached only after the UI-side update ran; an exception from that callback is
			// treated like a service failure.
			success = true;
		}
		catch (Exception exception)
		{
			failure = exception;
		}

		// Runs on both paths so IsRedeeming is always cleared, and the failure notice is chosen
		// from the captured exception.
		await MarshalAsync(() =>
		{
			IsRedeeming = false;
			if (failure is not null)
			{
				PurchaseNotice = new MembershipPurchaseNotice(
					L10nKey.MembershipRedeemFailedTitle,
					RedemptionMessageKey(failure));
			}
		}).ConfigureAwait(false);
		return success;
	}

	/// <summary>
	/// Counts Unicode scalar values, not UTF-16 units, and each must be an ASCII digit: "123456"
	/// passes, "12345" and "12a456" fail, as do full-width digits.
	/// </summary>
	public static bool IsValidRedemptionCode(string code) =>
		code.EnumerateRunes().ToArray() is { Length: 6 } runes &&
		runes.All(rune => rune.Value is >= '0' and <= '9');

	/// <summary>
	/// Balance, packages, notices and error flags are kept; only in-flight work and the purchase
	/// phase are reset.
	/// </summary>
	public void CancelAll()
	{
		Cancel(ref _loadCts);
		Cancel(ref _rechargeCts);
		Cancel(ref _purchaseCts);
		_paymentPageUrl = null;
		PurchasePhase = MembershipPurchasePhase.Idle;
		IsLoading = false;
		IsRedeeming = false;
		IsLoadingRechargeInfo = false;
		RaiseChanged();
	}

	private async Task LoadCoreAsync(string deviceImei, CancellationToken cancellationToken)
	{
		try
		{
			// Both fetches start before either is awaited, so they run concurrently; neither
			// helper throws except on cancellation.
			Task<Result<UserAiSubscriptionBalance>> balanceTask =
				LoadBalanceAsync(deviceImei, cancellationToken);
			Task<Result<IReadOnlyList<ShopAiSubscriptionPackageConfigVo>>> packageTask =
				LoadPackagesAsync(deviceImei, cancellationToken);
			await Task.WhenAll(balanceTask, packageTask).ConfigureAwait(false);
			// If cancellation cancelled a fetch, WhenAll throws instead and the empty catch below
			// ends the run.
			if (cancellationToken.IsCancellationRequested)
				return;

			Result<UserAiSubscriptionBalance> balanceResult = await balanceTask.ConfigureAwait(false);
			Result<IReadOnlyList<ShopAiSubscriptionPackageConfigVo>> packageResult =
				await packageTask.ConfigureAwait(false);
			await MarshalAsync(() =>
			{
				// Rechecked on the UI side because Load or CancelAll may have run between the
				// fetch and this callback.
				if (cancellationToken.IsCancellationRequested)
					return;
				if (balanceResult.IsSuccess)
				{
					Balance = balanceResult.Value;
					if (balanceResult.Value is { } loadedBalance)
						_availability.Record(loadedBalance, deviceImei);
				}
				else
				{
					HasLoadError = true;
				}
				if (packageResult.IsSuccess)
				{
					YearlyPackage = ShopAiSubscriptionPackageConfigVo.LatestYearly(packageResult.Value!);
				}
				else
				{
					HasLoadError = true;
				}
				// Only a run that reaches this point clears IsLoading; a cancelled run leaves the
				// flag to the newer Load or to CancelAll.
				IsLoading = false;
			}).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
		}
	}

	private async Task PurchaseCoreAsync(
		string deviceImei,
		ShopAiSubscriptionPackageConfigVo yearlyPackage,
		string previousExpiration,
		CancellationToken cancellationToken)
	{
		MembershipCheckout? checkout = null;
		try
		{
			checkout = await _membership
				.PrepareAnnualMembershipCheckoutAsync(deviceImei, yearlyPackage, cancellationToken)
				.ConfigureAwait(false);
			// Stops before touching the UI if the purchase was cancelled while the checkout was
			// being prepared.
			cancellationToken.ThrowIfCancellationRequested();
			await MarshalAsync(() =>
			{
				// Checked again on the UI side, since CancelAll may run before this callback. The URL
				// and phase are set before opening so that ReopenPaymentPage can retry. If opening
				// fails, the throw leads to FinishWithErrorAsync, which clears both.
				cancellationToken.ThrowIfCancellationRequested();
				_paymentPageUrl = checkout.PaymentUrl;
				PurchasePhase = MembershipPurchasePhase.AwaitingBrowserPayment;
				if (!_browserOpener(checkout.PaymentUrl))
					throw new MembershipPaymentException(MembershipPaymentErrorKind.InvalidCheckoutUrl);
			}).ConfigureAwait(false);
			await MonitorPaymentAsync(
				checkout,
				deviceImei,
				previousExpiration,
				cancellationToken).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception exception)
		{
			// Any non-cancellation failure, including an exception rethrown from a UI callback or
			// an unknown status, ends the purchase and reloads.
			await FinishWithErrorAsync(exception, deviceImei).ConfigureAwait(false);
		}
	}

	private async Task MonitorPaymentAsync(
		MembershipCheckout checkout,
		string deviceImei,
		string previousExpiration,
		CancellationToken cancellationToken)
	{
		while (!cancellationToken.IsCancellationRequested)
		{
			// The delay comes before each query, so the first status check happens one second
			// after the browser opens.
			await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
			// The service result is cast to the enum; a value outside the handled cases reaches
			// default and ends the purchase as an error.
			MembershipPaymentStatus status = (MembershipPaymentStatus)await _membership
				.QueryMembershipPaymentStatusAsync(
					checkout.OrderToken,
					checkout.OrderId,
					cancellationToken)
				.ConfigureAwait(false);
			switch (status)
			{
				case MembershipPaymentStatus.Pending:
				case MembershipPaymentStatus.Processing:
					continue;
				case MembershipPaymentStatus.Failed:
				case MembershipPaymentStatus.Cancelled:
					await FinishPaymentFailureAsync(deviceImei).ConfigureAwait(false);
					return;
				case MembershipPaymentStatus.Paid:
					// Payment is confirmed, but the membership is only treated as credited once
					// the balance expiry changes.
					await MarshalAsync(() => PurchasePhase = MembershipPurchasePhase.CreditingMembership)
						.ConfigureAwait(false);
					await MonitorMembershipCreditAsync(deviceImei, previousExpiration, cancellationToken)
						.ConfigureAwait(false);
					return;
				default:
					throw new MembershipPaymentException(MembershipPaymentErrorKind.UnknownPaymentStatus);
			}
		}
	}

	private async Task MonitorMembershipCreditAsync(
		string deviceImei,
		string previousExpiration,
		CancellationToken cancellationToken)
	{
		// Fetches first, then waits five seconds between attempts; a service exception ends the
		// loop and surfaces through PurchaseCoreAsync.
		while (!cancellationToken.IsCancellationRequested)
		{
			UserAiSubscriptionBalance? currentBalance = await _membership
				.FetchUserAiSubscriptionBalanceAsync(deviceImei, cancellationToken)
				.ConfigureAwait(false);
			string? currentExpiration = currentBalance?.ExpireTime;
			// Success needs a non-empty expiry that differs from the one captured at purchase
			// start; an unchanged, null or empty expiry keeps polling.
			if (currentExpiration?.Length > 0 && currentExpiration != previousExpiration)
			{
				await MarshalAsync(() =>
				{
					Balance = currentBalance;
					RechargeInfo = null;
					// The balance is recorded in the shared availability object only when it is
					// non-null.
					if (currentBalance is not null)
						_availability.Record(currentBalance, deviceImei);
					_paymentPageUrl = null;
					PurchasePhase = MembershipPurchasePhase.Idle;
					PurchaseNotice = new MembershipPurchaseNotice(
						L10nKey.MembershipPaymentSuccessTitle,
						L10nKey.MembershipPaymentSuccessMessage);
				}).ConfigureAwait(false);
				// Reloads balance and packages after success, on the UI side like every other state
				// change. The purchase token is untouched, since this path has already returned.
				await MarshalAsync(() => Load(deviceImei)).ConfigureAwait(false);
				return;
			}

			await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
		}
	}

	private async Task LoadRechargeInfoCoreAsync(string deviceImei, CancellationToken cancellationToken)
	{
		UserAiSubscriptionRechargeInfo info;
		try
		{
			info = await _membership
				.FetchUserAiSubscriptionRechargeInfoAsync(deviceImei, cancellationToken)
				.ConfigureAwait(false);
			// A cancelled run stops here, leaving IsLoadingRechargeInfo to the newer call or to
			// CancelAll.
			if (cancellationToken.IsCancellationRequested)
				return;
			await MarshalAsync(() =>
			{
				if (cancellationToken.IsCancellationRequested)
					return;
				RechargeInfo = info;
				// When the recharge info carries a balance, it also refreshes the main balance and
				// clears the load error.
				if (info.Balance is { } loadedBalance)
				{
					Balance = loadedBalance;
					HasLoadError = false;
					_availability.Record(loadedBalance, deviceImei);
				}
			}).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			return;
		}
		catch (Exception)
		{
			// Errors from a cancelled run are ignored so they cannot flag a newer request.
			if (cancellationToken.IsCancellationRequested)
				return;
			await MarshalAsync(() => HasRechargeInfoLoadError = true).ConfigureAwait(false);
		}
		// Reached after success or a reported error; the token check keeps a stale run from
		// clearing a newer run's loading flag.
		await MarshalAsync(() =>
		{
			if (!cancellationToken.IsCancellationRequested)
				IsLoadingRechargeInfo = false;
		}).ConfigureAwait(false);
	}

	private async Task FinishPaymentFailureAsync(string deviceImei)
	{
		await MarshalAsync(() =>
		{
			_paymentPageUrl = null;
			PurchasePhase = MembershipPurchasePhase.Idle;
			PurchaseNotice = new MembershipPurchaseNotice(
				L10nKey.MembershipPaymentFailedTitle,
				L10nKey.MembershipPaymentFailedMessage);
		}).ConfigureAwait(false);
		await MarshalAsync(() => Load(deviceImei)).ConfigureAwait(false);
	}

	private async Task FinishWithErrorAsync(Exception exception, string deviceImei)
	{
		// Payment exceptions carry their own message key; any other exception gets the generic
		// purchase error.
		L10nKey messageKey = exception is MembershipPaymentException paymentException
			? paymentException.MessageKey
			: L10nKey.MembershipPurchaseErrorMessage;
		// Clears the URL and phase so ReopenPaymentPage does nothing, then reloads fresh data.
		await MarshalAsync(() =>
		{
			_paymentPageUrl = null;
			PurchasePhase = MembershipPurchasePhase.Idle;
			PurchaseNotice = new MembershipPurchaseNotice(
				L10nKey.MembershipPurchaseErrorTitle,
				messageKey);
		}).ConfigureAwait(false);
		await MarshalAsync(() => Load(deviceImei)).ConfigureAwait(false);
	}

	/// <summary>
	/// Non-API exceptions and unmatched kinds give the generic redemption error, and an expired
	/// subscription without a kind falls through to it as well.
	/// </summary>
	private static L10nKey RedemptionMessageKey(Exception exception)
	{
		if (exception is not AppApiException apiException)
			return L10nKey.MembershipRedeemGenericError;
		return apiException.Kind switch
		{
			AppApiErrorKind.ServerCode => apiException.ServerCode switch
			{
				2410 => L10nKey.MembershipRedeemInvalidCode,
				2420 => L10nKey.MembershipRedeemUsedCode,
				2437 => L10nKey.MembershipRedeemInvalidFormat,
				2439 => L10nKey.MembershipRedeemWrongType,
				2440 => L10nKey.MembershipRedeemInvalidDuration,
				_ => L10nKey.MembershipRedeemGenericError,
			},
			AppApiErrorKind.AuthenticationRequired or AppApiErrorKind.MissingToken =>
				L10nKey.AuthSessionExpired,
			AppApiErrorKind.NetworkUnavailable => L10nKey.AuthNetworkError,
			AppApiErrorKind.SubscriptionExpired when apiException.SubscriptionKind is { } kind =>
				ZenDesktop.Core.Conversation.AiSubscriptionExpiration.MessageKey(kind),
			_ => L10nKey.MembershipRedeemGenericError,
		};
	}

	/// <summary>
	/// Cancellation passes through so the caller can stop; every other failure becomes a failed
	/// result.
	/// </summary>
	private async Task<Result<UserAiSubscriptionBalance>> LoadBalanceAsync(
		string deviceImei,
		CancellationToken cancellationToken)
	{
		try
		{
			return Result<UserAiSubscriptionBalance>.Success(
				await _membership.FetchUserAiSubscriptionBalanceAsync(deviceImei, cancellationToken)
					.ConfigureAwait(false));
		}
		catch (Exception exception) when (exception is not OperationCanceledException)
		{
			return Result<UserAiSubscriptionBalance>.Failure();
		}
	}

	private async Task<Result<IReadOnlyList<ShopAiSubscriptionPackageConfigVo>>> LoadPackagesAsync(
		string deviceImei,
		CancellationToken cancellationToken)
	{
		try
		{
			return Result<IReadOnlyList<ShopAiSubscriptionPackageConfigVo>>.Success(
				await _membership.FetchShopAiSubscriptionPackageConfigsAsync(deviceImei, cancellationToken)
					.ConfigureAwait(false));
		}
		catch (Exception exception) when (exception is not OperationCanceledException)
		{
			return Result<IReadOnlyList<ShopAiSubscriptionPackageConfigVo>>.Failure();
		}
	}

	/// <summary>
	/// Lets background code await a UI-side update and see its outcome; an exception thrown by the
	/// action is raised at the await.
	/// </summary>
	private Task MarshalAsync(Action action)
	{
		// Asynchronous continuations keep the awaiting background code from resuming inline inside
		// the dispatcher callback.
		var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		_marshalToUi(() =>
		{
			try
			{
				action();
				// Changed is raised only when the action completes without throwing.
				RaiseChanged();
				completion.SetResult();
			}
			catch (Exception exception)
			{
				completion.SetException(exception);
			}
		});
		return completion.Task;
	}

	private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);

	/// <summary>
	/// Cancels, disposes and nulls the field; a token already given to a core keeps reporting
	/// cancellation.
	/// </summary>
	private static void Cancel(ref CancellationTokenSource? source)
	{
		source?.Cancel();
		source?.Dispose();
		source = null;
	}

	/// <summary>
	/// Lets a failed fetch be reported as a value, so one failure does not stop the other fetch's
	/// result from being applied.
	/// </summary>
	private readonly struct Result<T>
	{
		private Result(bool isSuccess, T? value)
		{
			IsSuccess = isSuccess;
			Value = value;
		}

		public bool IsSuccess { get; }
		public T? Value { get; }
		public static Result<T> Success(T value) => new(true, value);
		public static Result<T> Failure() => new(false, default);
	}
}
