/*
 * Recognizes a subscription quota-expiry notice from its type, name and method strings, and maps
 * the resulting kind to a localized message key.
 */
using ZenDesktop.Core.Localization;

namespace ZenDesktop.Core.Conversation
{
    public static class AiSubscriptionExpiration
    {
        public const string MessageType = "iot";
        public const string SubscriptionName = "ai_subscription";
        public const string FreeQuota = "free_quota_expired";
        public const string RechargeQuota = "recharge_quota_expired";

        public static AiSubscriptionExpirationKind? TryParse(
            string? type,
            string? name,
            string? method)
        {
            // All three inputs must match. Any other type or name, or a null method, yields null,
            // so the message is treated as unrelated.
            if (type != MessageType || name != SubscriptionName || method is null)
            {
                return null;
            }

            // Method values other than the two quota constants also yield null. For example
            // ("iot", "ai_subscription", "other") returns null.
            return method switch
            {
                FreeQuota => AiSubscriptionExpirationKind.FreeQuota,
                RechargeQuota => AiSubscriptionExpirationKind.RechargeQuota,
                _ => null
            };
        }

        public static L10nKey MessageKey(this AiSubscriptionExpirationKind kind)
        {
            // Any kind outside the two known values falls back to the generic chat connection
            // error key.
            return kind switch
            {
                AiSubscriptionExpirationKind.FreeQuota =>
                    L10nKey.MembershipFreeQuotaExpiredMessage,
                AiSubscriptionExpirationKind.RechargeQuota =>
                    L10nKey.MembershipRechargeQuotaExpiredMessage,
                _ => L10nKey.ChatConnectionError
            };
        }
    }
}
