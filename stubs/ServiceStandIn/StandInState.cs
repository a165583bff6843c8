// Part of the backend stand-in (see Program.cs): the in-memory accounts, devices, history, images
// and membership that the app API and the chat socket share.
using System.Security.Cryptography;
using ZenDesktop.Core.Characters;
using ZenDesktop.Core.Conversation;

namespace ZenDesktop.ServiceStandIn;

/// <summary>
/// A request the stand-in turns down with one of the server codes the app reads.
/// </summary>
public sealed class StandInRejection(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}

public sealed record StandInDevice(string InstanceId, string DeviceCode, string Name, string Imei, string SerialNumber);

public sealed record StandInChatItem(string Id, string UserMessage, string AssistantMessage, DateTimeOffset CreatedAt);

/// <summary>
/// ExpireType 1 is the free trial and 2 a paid or redeemed period; Status 0 means expired.
/// </summary>
public sealed record StandInBalance(
    long Id, long InstanceId, string PackageName, int ExpireType, DateTimeOffset ExpiresAt, int Status, DateTimeOffset CreatedAt);

public sealed record StandInRecharge(
    long Id, string PackageName, int RechargeType, int RechargeAmount, string RechargeAmountString,
    DateTimeOffset ExpiresAt, DateTimeOffset RechargedAt, long? OrderId);

public sealed record StandInOrder(long Id, string Token, string Imei, int Status, DateTimeOffset Deadline);

/// <summary>
/// Everything the stand-in remembers, in memory and behind one lock: one-time codes, tokens, each
/// account's devices, and per device its chat history, generated images, music position and AI
/// subscription; besides these, redemption codes and orders. The HTTP endpoints and the chat
/// socket share one instance.
/// </summary>
public sealed class StandInState
{
    public const int CodeAliveSeconds = 300;
    public const int CodeRetrySeconds = 60;
    public const int TrialDays = 7;
    public const int RedemptionDays = 30;
    public const long YearlyPackageId = 1;
    public const long YearlyGoodsId = 9001;
    public const long YearlySkuId = 90011;
    public const long YearlyPositionId = 3;
    public const int YearlyPrice = 19900;
    public const string YearlyPriceString = "199.00";

    private readonly object _gate = new();
    private readonly Dictionary<string, (string Code, DateTimeOffset IssuedAt)> _codes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _emailsByToken = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<string>> _imeisByEmail = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DeviceState> _devices = new(StringComparer.Ordinal);
    private readonly Dictionary<string, bool> _redemptionCodesUsed = new(StringComparer.Ordinal);
    private readonly Dictionary<long, StandInOrder> _orders = [];
    private long _nextId = 1000;

    /// <summary>
    /// Adds a history item dated now and returns its id.
    /// </summary>
    public string RecordChat(string imei, string userMessage, string assistantMessage)
    {
        lock (_gate)
        {
            var id = (++_nextId).ToString();
            Device(imei).History.Add(new StandInChatItem(id, userMessage, assistantMessage, DateTimeOffset.UtcNow));
            return id;
        }
    }

    /// <summary>
    /// From now on the image API serves an image of this kind for the device.
    /// </summary>
    public void PublishImage(string imei, TaoistConversationImageKind kind)
    {
        lock (_gate)
            Device(imei).Images[kind] = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Null while the balance is active (or the device is unknown); once it has expired, the quota
    /// kind its expireType stands for.
    /// </summary>
    public AiSubscriptionExpirationKind? ExpiredSubscription(string imei)
    {
        lock (_gate)
        {
            if (!_devices.TryGetValue(imei, out var device) ||
                device.Balance.Status != 0 && device.Balance.ExpiresAt > DateTimeOffset.UtcNow)
                return null;
            return device.Balance.ExpireType == 1
                ? AiSubscriptionExpirationKind.FreeQuota
                : AiSubscriptionExpirationKind.RechargeQuota;
        }
    }

    /// <summary>
    /// Makes a six-digit code for the email; a request within the retry wait is refused (2241).
    /// </summary>
    public string IssueCode(string email)
    {
        lock (_gate)
        {
            if (_codes.TryGetValue(email, out var earlier) &&
                DateTimeOffset.UtcNow - earlier.IssuedAt < TimeSpan.FromSeconds(CodeRetrySeconds))
                throw new StandInRejection(2241, "Codes are requested too often.");
            var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            _codes[email] = (code, DateTimeOffset.UtcNow);
            return code;
        }
    }

    /// <summary>
    /// Takes the live code once and returns a new token; a missing or outlived code answers 2211, a
    /// different one 2212. The first login makes the account's devices.
    /// </summary>
    public (string Token, bool Registered) Login(string email, string code)
    {
        lock (_gate)
        {
            if (!_codes.TryGetValue(email, out var issued) ||
                DateTimeOffset.UtcNow - issued.IssuedAt > TimeSpan.FromSeconds(CodeAliveSeconds))
                throw new StandInRejection(2211, "The code has expired.");
            if (issued.Code != code)
                throw new StandInRejection(2212, "The code is wrong.");
            _codes.Remove(email);
            var registered = !_imeisByEmail.ContainsKey(email);
            if (registered)
            {
                var sage = PetCharacterPluginRegistry.Get(PetCharacter.EasternSage).ConversationSerialNumber;
                _imeisByEmail[email] = [NewDevice("Eastern Sage", sage), NewDevice("Music box", "ZQBOX001")];
            }

            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            _emailsByToken[token] = email;
            return (token, registered);
        }
    }

    public string? EmailForToken(string token)
    {
        lock (_gate)
            return _emailsByToken.GetValueOrDefault(token);
    }

    public IReadOnlyList<StandInDevice> Devices(string email)
    {
        lock (_gate)
            return _imeisByEmail.GetValueOrDefault(email)?.Select(imei => _devices[imei].Info).ToArray() ?? [];
    }

    /// <summary>
    /// Refuses (2244) a device that is not the account's.
    /// </summary>
    public void RequireOwnDevice(string email, string? imei)
    {
        lock (_gate)
        {
            if (imei is null || !_imeisByEmail.TryGetValue(email, out var imeis) || !imeis.Contains(imei))
                throw new StandInRejection(2244, "No such device on this account.");
        }
    }

    /// <summary>
    /// Items at or before the time, newest first, one page of them, and how many there are in all.
    /// </summary>
    public (IReadOnlyList<StandInChatItem> Items, int Total) HistoryPage(string imei, DateTimeOffset before, int page, int pageSize)
    {
        lock (_gate)
        {
            var older = Device(imei).History
                .Where(item => item.CreatedAt <= before)
                .OrderByDescending(item => item.CreatedAt)
                .ThenByDescending(item => long.Parse(item.Id))
                .ToArray();
            return (older.Skip((Math.Max(page, 1) - 1) * pageSize).Take(pageSize).ToArray(), older.Length);
        }
    }

    public DateTimeOffset? ImagePublishedAt(string imei, TaoistConversationImageKind kind)
    {
        lock (_gate)
            return Device(imei).Images.TryGetValue(kind, out var at) ? at : null;
    }

    /// <summary>
    /// Moves the device's position in a track list of the given length one step on, and returns
    /// the previous and the new index.
    /// </summary>
    public (int Previous, int Next) SkipTrack(string imei, int audioQueryType, int trackCount)
    {
        lock (_gate)
        {
            var positions = Device(imei).TrackPositions;
            var previous = positions.GetValueOrDefault(audioQueryType, -1);
            var next = (previous + 1) % trackCount;
            positions[audioQueryType] = next;
            return (previous, next);
        }
    }

    public StandInBalance Balance(string imei)
    {
        lock (_gate)
            return Device(imei).Balance;
    }

    public IReadOnlyList<StandInRecharge> Recharges(string imei)
    {
        lock (_gate)
            return Device(imei).Recharges.ToArray();
    }

    /// <summary>
    /// Ends the device's balance a minute ago (test-only).
    /// </summary>
    public void Expire(string imei)
    {
        lock (_gate)
        {
            var device = Device(imei);
            device.Balance = device.Balance with { ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1), Status = 0 };
        }
    }

    /// <summary>
    /// Adds a new unused six-digit code to the list and returns it.
    /// </summary>
    public string MintRedemptionCode()
    {
        lock (_gate)
        {
            string code;
            do code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            while (_redemptionCodesUsed.ContainsKey(code));
            _redemptionCodesUsed[code] = false;
            return code;
        }
    }

    /// <summary>
    /// A code not on the list answers 2410, a used one 2420; a good one adds thirty days.
    /// </summary>
    public StandInBalance Redeem(string imei, string code)
    {
        lock (_gate)
        {
            if (!_redemptionCodesUsed.TryGetValue(code, out var used))
                throw new StandInRejection(2410, "Unknown redemption code.");
            if (used)
                throw new StandInRejection(2420, "The code has been used.");
            _redemptionCodesUsed[code] = true;
            return Extend(Device(imei), until => until.AddDays(RedemptionDays), $"Redemption code {RedemptionDays} days", 2, 0, "0", null);
        }
    }

    /// <summary>
    /// Opens an unpaid order for the yearly package; any other goods, SKU or position answers 2244.
    /// </summary>
    public StandInOrder CreateOrder(string imei, long? goodsId, long? skuId, long? positionId)
    {
        lock (_gate)
        {
            if (goodsId != YearlyGoodsId || skuId != YearlySkuId || positionId != YearlyPositionId)
                throw new StandInRejection(2244, "No such goods.");
            var order = new StandInOrder(
                ++_nextId, Convert.ToHexString(RandomNumberGenerator.GetBytes(12)), imei, 0, DateTimeOffset.UtcNow.AddMinutes(30));
            _orders[order.Id] = order;
            return order;
        }
    }

    /// <summary>
    /// The order's payment status, 0 (unpaid) until a test marks it paid; an unknown order or
    /// token answers 2244.
    /// </summary>
    public StandInOrder Order(long orderId, string? orderToken)
    {
        lock (_gate)
        {
            if (!_orders.TryGetValue(orderId, out var order) || orderToken is not null && order.Token != orderToken)
                throw new StandInRejection(2244, "No such order.");
            return order;
        }
    }

    /// <summary>
    /// Marks an unpaid order paid and credits its device a year (test-only); false for an unknown
    /// order. Marking twice credits once.
    /// </summary>
    public bool MarkPaid(long orderId)
    {
        lock (_gate)
        {
            if (!_orders.TryGetValue(orderId, out var order))
                return false;
            if (order.Status == 2)
                return true;
            _orders[orderId] = order with { Status = 2 };
            Extend(Device(order.Imei), until => until.AddYears(1), "Yearly membership", 1, YearlyPrice, YearlyPriceString, orderId);
            return true;
        }
    }

    private StandInBalance Extend(
        DeviceState device, Func<DateTimeOffset, DateTimeOffset> extend, string packageName,
        int rechargeType, int amount, string amountString, long? orderId)
    {
        var now = DateTimeOffset.UtcNow;
        var from = device.Balance.Status != 0 && device.Balance.ExpiresAt > now ? device.Balance.ExpiresAt : now;
        var until = extend(from);
        device.Balance = device.Balance with { PackageName = packageName, ExpireType = 2, ExpiresAt = until, Status = 1 };
        device.Recharges.Add(new StandInRecharge(++_nextId, packageName, rechargeType, amount, amountString, until, now, orderId));
        return device.Balance;
    }

    private string NewDevice(string name, string serialNumber)
    {
        string imei;
        do imei = "86" + RandomNumberGenerator.GetInt32(0, 1_000_000_000).ToString("D9") + RandomNumberGenerator.GetInt32(0, 10_000).ToString("D4");
        while (_devices.ContainsKey(imei));
        Device(imei, name, serialNumber);
        return imei;
    }

    /// <summary>
    /// A device the socket names before any login (or that no account owns) is made on first use.
    /// </summary>
    private DeviceState Device(string imei, string name = "Unlinked device", string serialNumber = "")
    {
        if (_devices.TryGetValue(imei, out var device))
            return device;
        var instanceId = ++_nextId;
        var now = DateTimeOffset.UtcNow;
        device = new DeviceState(
            new StandInDevice(instanceId.ToString(), "DC-" + imei, name, imei, serialNumber),
            new StandInBalance(++_nextId, instanceId, "Free trial", 1, now.AddDays(TrialDays), 1, now));
        _devices[imei] = device;
        return device;
    }

    private sealed class DeviceState(StandInDevice info, StandInBalance balance)
    {
        public StandInDevice Info { get; } = info;
        public StandInBalance Balance { get; set; } = balance;
        public List<StandInChatItem> History { get; } = [];
        public Dictionary<TaoistConversationImageKind, DateTimeOffset> Images { get; } = [];
        public Dictionary<int, int> TrackPositions { get; } = [];
        public List<StandInRecharge> Recharges { get; } = [];
    }
}
