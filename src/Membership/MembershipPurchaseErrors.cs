/*
 * Carries purchase failures as localization keys; the payment exception maps its error kind to a
 * message key, giving only the card-unavailable kind its own message.
 */
using ZenDesktop.Core.Localization;

namespace ZenDesktop.Core.Membership;

public sealed record MembershipPurchaseNotice(L10nKey TitleKey, L10nKey MessageKey);

public sealed class MembershipPaymentException : Exception
{
    /// <summary>
    /// The base exception message is the kind's name, not localized text.
    /// </summary>
    public MembershipPaymentException(MembershipPaymentErrorKind kind) : base(kind.ToString())
    {
        Kind = kind;
    }

    public MembershipPaymentErrorKind Kind { get; }

    public L10nKey MessageKey => Kind == MembershipPaymentErrorKind.CreditCardUnavailable
        ? L10nKey.MembershipCardPaymentUnavailable
        : L10nKey.MembershipPurchaseErrorMessage;
}
