// Part of the backend stand-in (see Program.cs): the HTTP app API's paths, served from StandInState.
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using ZenDesktop.Core.Authentication;
using ZenDesktop.Core.Conversation;
using ZenDesktop.Core.Music;
using ZenDesktop.Core.Networking;

namespace ZenDesktop.ServiceStandIn;

public sealed record SignInBody(string? Email, string? Code);

public sealed record RedeemBody(string? DeviceImei, string? Code);

public sealed record OrderBody(string? DeviceImei, long? GoodsId, long? SkuId, long? PositionId, string? PayMethod);

public sealed record ExchangeBody(string? UserMessage, string? AssistantMessage);

/// <summary>
/// The app API's paths (AppApiRoutes) over StandInState, each reply in the envelope the client
/// reads; the files the replies link to; and the test-only paths under /stand-in.
/// </summary>
public static class AppApiEndpoints
{
    /// <summary>
    /// The error code an expired AI subscription answers; its data is the iot notice.
    /// </summary>
    private const int SubscriptionExpiredCode = 2450;
    private const long ShopId = 1;

    private static readonly string[][] Tracks =
    [
        ["Mountain stream", "Evening rain", "Wind in bamboo"],
        ["Morning bowl", "Deep bowl", "Temple bowl"],
    ];

    private static readonly (string Category, string CategoryEnglish, string ChineseName, string EnglishName)[] Sutras =
    [
        ("般若部", "Prajna", "心经", "Heart Sutra"),
        ("般若部", "Prajna", "金刚经", "Diamond Sutra"),
        ("净土部", "Pure Land", "阿弥陀经", "Amitabha Sutra"),
        ("净土部", "Pure Land", "无量寿经", "Infinite Life Sutra"),
        ("华严部", "Avatamsaka", "普贤行愿品", "Vows of Samantabhadra"),
    ];

    /// <summary>
    /// Guidance names per meditation type: 1 Simplified Chinese, 2 English.
    /// </summary>
    private static readonly Dictionary<int, string[]> Guidances = new()
    {
        [1] = ["观呼吸", "身体扫描", "慈心观", "数息"],
        [2] = ["Watching the breath", "Body scan", "Loving kindness", "Counting breaths"],
    };

    public static void Map(WebApplication app, StandInState state)
    {
        app.MapPost(AppApiRoutes.SendEmailOtp, (SignInBody body) => Open(() =>
        {
            var email = EmailAddress.Normalize(body.Email ?? "");
            if (!EmailAddress.IsValid(email))
                throw new StandInRejection(2244, "Not an email address.");
            var code = state.IssueCode(email);
            // The one-time code is only written to the console, and no email goes out, whereas a
            // real sign-in service sends the code to the address.
            Console.WriteLine($"one-time code for {email}: {code}");
            return new { aliveSeconds = StandInState.CodeAliveSeconds, retrySeconds = StandInState.CodeRetrySeconds };
        }));

        app.MapPost(AppApiRoutes.EmailLogin, (SignInBody body) => Open(() =>
        {
            var (token, registered) = state.Login(EmailAddress.Normalize(body.Email ?? ""), body.Code?.Trim() ?? "");
            return new { token, register = registered };
        }));

        app.MapGet(AppApiRoutes.VirtualCharacters, (HttpContext context) => Signed(context, state, email =>
            state.Devices(email).Select(device => new
            {
                instanceId = device.InstanceId,
                deviceCode = device.DeviceCode,
                machineInstanceName = device.Name,
                imei = device.Imei,
                serialNumber = device.SerialNumber,
            })));

        app.MapGet(AppApiRoutes.ChatHistory, (HttpContext context, string? deviceImei, long before, int page, int pageSize) =>
            Signed(context, state, email =>
            {
                state.RequireOwnDevice(email, deviceImei);
                var (items, total) = state.HistoryPage(
                    deviceImei!, DateTimeOffset.FromUnixTimeMilliseconds(before), page, Math.Clamp(pageSize, 1, 200));
                return new
                {
                    history = items.Select(item => new
                    {
                        id = item.Id,
                        user_message = item.UserMessage,
                        assistant_message = item.AssistantMessage,
                        created_time = item.CreatedAt.ToUnixTimeMilliseconds(),
                    }),
                    totalCount = total,
                };
            }));

        foreach (var kind in Enum.GetValues<TaoistConversationImageKind>())
        {
            app.MapGet(kind.ApiPath(), (HttpContext context, string? deviceImei) => Signed(context, state, email =>
            {
                state.RequireOwnDevice(email, deviceImei);
                // Until the chat socket publishes one, the reply names the kind but no image.
                if (state.ImagePublishedAt(deviceImei!, kind) is not { } generated)
                    return new { userId = email, imageType = kind.RawValue() };
                return (object)new
                {
                    userId = email,
                    imageUrl = $"{Origin(context)}/files/images/{deviceImei}/{kind.RawValue()}.png",
                    generatedTime = Beijing(generated),
                    expiresInSeconds = 86400,
                    imageType = kind.RawValue(),
                    imageSize = $"{ImageSide}x{ImageSide}",
                };
            }));
        }

        app.MapPost(AppApiRoutes.SkipToNextMusic, (HttpContext context, SkipToNextMusicRequest body) => Signed(context, state, email =>
        {
            state.RequireOwnDevice(email, body.DeviceId);
            if (body.AudioQueryType < 0 || body.AudioQueryType >= Tracks.Length)
                throw new StandInRejection(2244, "No such audio type.");
            if (state.ExpiredSubscription(body.DeviceId) is { } expired)
                return SubscriptionExpired(expired);
            var tracks = Tracks[body.AudioQueryType];
            var (previous, next) = state.SkipTrack(body.DeviceId, body.AudioQueryType, tracks.Length);
            string Url(int index) => $"{Origin(context)}/files/audio/{body.AudioQueryType}_{index + 1}_{Slug(tracks[index])}.mp3";
            return new
            {
                result = true,
                previousIndex = previous < 0 ? (int?)null : previous,
                previousUrl = previous < 0 ? null : Url(previous),
                nextIndex = next,
                nextUrl = Url(next),
                usedFallback = false,
            };
        }));

        app.MapGet(AppApiRoutes.SutraRecitationAudios, (HttpContext context, int page, int pageSize) => Signed(context, state, _ =>
        {
            var size = Math.Clamp(pageSize, 1, 200);
            var audios = Sutras
                .Select((sutra, index) => new
                {
                    id = index + 1,
                    category = sutra.Category,
                    categoryEnglish = sutra.CategoryEnglish,
                    url = $"{Origin(context)}/files/audio/{index + 1:D2}_{Slug(sutra.EnglishName)}.pcm",
                    chineseName = sutra.ChineseName,
                    englishName = sutra.EnglishName,
                })
                .Skip((Math.Max(page, 1) - 1) * size)
                .Take(size);
            return new { audios, totalCount = Sutras.Length, currentPage = page, pageSize = size };
        }));

        app.MapGet(AppApiRoutes.MeditationGuidances, (HttpContext context, int meditationType, int page, int pageSize) =>
            Signed(context, state, _ =>
            {
                if (!Guidances.TryGetValue(meditationType, out var names))
                    throw new StandInRejection(2244, "No such meditation type.");
                var size = Math.Clamp(pageSize, 1, 200);
                var list = names
                    .Select((name, index) => new { id = meditationType * 100 + index + 1, core_mechanism = name, duration = 600 + index * 300 })
                    .Skip((Math.Max(page, 1) - 1) * size)
                    .Take(size);
                return new { list, totalCount = names.Length };
            }));

        app.MapGet(AppApiRoutes.SubscriptionBalance, (HttpContext context, string? deviceImei) => Signed(context, state, email =>
        {
            state.RequireOwnDevice(email, deviceImei);
            return BalanceJson(state.Balance(deviceImei!));
        }));

        app.MapGet(AppApiRoutes.SubscriptionPackages, (HttpContext context, string? deviceImei) => Signed(context, state, email =>
        {
            state.RequireOwnDevice(email, deviceImei);
            const string created = "2025-01-01 00:00:00";
            return new[]
            {
                new
                {
                    instanceId = state.Balance(deviceImei!).InstanceId,
                    shopId = ShopId,
                    packageConfig = new
                    {
                        id = StandInState.YearlyPackageId,
                        packageName = "年度会员",
                        packageNameEn = "Yearly membership",
                        enableYearly = 1,
                        status = 1,
                        createdTime = created,
                        lastUpdatedTime = created,
                    },
                    yearly = new
                    {
                        subscriptionPeriod = 2,
                        enabled = 1,
                        goodsId = StandInState.YearlyGoodsId,
                        positionId = StandInState.YearlyPositionId,
                        price = StandInState.YearlyPrice,
                        priceString = StandInState.YearlyPriceString,
                        currencyCode = "CNY",
                        currencySign = "¥",
                    },
                },
            };
        }));

        app.MapPost(AppApiRoutes.RedeemMarketCode, (HttpContext context, RedeemBody body) => Signed(context, state, email =>
        {
            state.RequireOwnDevice(email, body.DeviceImei);
            var code = body.Code?.Trim() ?? "";
            if (code.Length != 6 || !code.All(char.IsAsciiDigit))
                throw new StandInRejection(2437, "A redemption code is six digits.");
            return BalanceJson(state.Redeem(body.DeviceImei!, code));
        }));

        app.MapGet(AppApiRoutes.RechargeInfo, (HttpContext context, string? deviceImei) => Signed(context, state, email =>
        {
            state.RequireOwnDevice(email, deviceImei);
            var balance = state.Balance(deviceImei!);
            return new
            {
                instanceId = balance.InstanceId,
                shopId = ShopId,
                nextExpireTime = Beijing(balance.ExpiresAt),
                expireType = balance.ExpireType,
                status = balance.Status,
                balance = BalanceJson(balance),
                rechargeRecords = state.Recharges(deviceImei!).Select(record => new
                {
                    id = record.Id,
                    instanceId = balance.InstanceId,
                    shopId = ShopId,
                    packageName = record.PackageName,
                    expireTime = Beijing(record.ExpiresAt),
                    expireType = 2,
                    rechargeType = record.RechargeType,
                    rechargeAmount = record.RechargeAmount,
                    rechargeAmountString = record.RechargeAmountString,
                    currency = "CNY",
                    currencySign = "¥",
                    rechargeTime = Beijing(record.RechargedAt),
                    status = 1,
                    lastOrderId = record.OrderId,
                    createdTime = Beijing(record.RechargedAt),
                }),
            };
        }));

        app.MapGet(AppApiRoutes.GoodsSkus, (HttpContext context, long goodsId) => Signed(context, state, _ =>
            goodsId == StandInState.YearlyGoodsId
                ? new[] { new { id = StandInState.YearlySkuId, goodsId } }
                : []));

        app.MapPost(AppApiRoutes.Orders, (HttpContext context, OrderBody body) => Signed(context, state, email =>
        {
            state.RequireOwnDevice(email, body.DeviceImei);
            if (body.PayMethod != AppApiRoutes.CreditCardPayMethod)
                throw new StandInRejection(2244, "Only card payment is offered.");
            var order = state.CreateOrder(body.DeviceImei!, body.GoodsId, body.SkuId, body.PositionId);
            return new
            {
                orderId = order.Id.ToString(CultureInfo.InvariantCulture),
                orderToken = order.Token,
                deadlineMilliseconds = order.Deadline.ToUnixTimeMilliseconds(),
                payMethods = new[] { AppApiRoutes.CreditCardPayMethod },
                checkoutType = AppApiRoutes.UrlCheckoutType,
                checkoutUrl = $"{Origin(context)}/checkout/{order.Id}",
            };
        }));

        app.MapGet(AppApiRoutes.PaymentStatus, (HttpContext context, string? orderToken, long orderId) => Signed(context, state, email =>
        {
            var order = state.Order(orderId, orderToken ?? "");
            state.RequireOwnDevice(email, order.Imei);
            return new { status = order.Status };
        }));

        app.MapGet("/checkout/{orderId:long}", (long orderId) =>
        {
            try
            {
                var order = state.Order(orderId, null);
                var paid = order.Status == 2 ? "paid" : "not paid";
                // This page only reports whether the order is paid and never changes it, whereas a
                // real checkout takes the payment; the order becomes paid only through the paid
                // call on the test path below.
                return Results.Content(
                    $"<!doctype html><title>Checkout</title><p>Order {orderId}: yearly membership, ¥{StandInState.YearlyPriceString}, {paid}.</p>" +
                    "<p>This is the stand-in's checkout page; nothing is charged here.</p>",
                    "text/html; charset=utf-8");
            }
            catch (StandInRejection)
            {
                return Results.NotFound();
            }
        });

        app.MapGet("/files/images/{imei}/{kind}.png", (string imei, string kind) =>
            TaoistConversationImageKinds.TryParse(kind, out var parsed) && state.ImagePublishedAt(imei, parsed) is not null
                ? Results.File(Png(imei + kind), "image/png")
                : Results.NotFound());

        app.MapGet("/files/audio/{name}", (string name) => Path.GetExtension(name) switch
        {
            ".mp3" => Results.File(SilentMp3(seconds: 2), "audio/mpeg"),
            ".pcm" => Results.File(new byte[48_000], "application/octet-stream"),
            _ => Results.NotFound(),
        });

        app.MapPost("/stand-in/orders/{orderId:long}/paid", (long orderId) =>
            state.MarkPaid(orderId) ? Results.NoContent() : Results.NotFound());

        app.MapPost("/stand-in/devices/{imei}/expire", (string imei) =>
        {
            state.Expire(imei);
            return Results.NoContent();
        });

        app.MapPost("/stand-in/devices/{imei}/history", (string imei, ExchangeBody[] exchanges) =>
            Results.Json(exchanges.Select(exchange => state.RecordChat(imei, exchange.UserMessage ?? "", exchange.AssistantMessage ?? "")).ToArray()));

        app.MapPost("/stand-in/redemption-codes", () =>
        {
            var code = state.MintRedemptionCode();
            Console.WriteLine($"redemption code: {code}");
            return Results.Json(new { code });
        });
    }

    private const int ImageSide = 64;

    private static IResult Open(Func<object> answer)
    {
        try
        {
            return Results.Json(new { code = AppApiRoutes.SuccessCode, msg = "ok", data = answer() });
        }
        catch (StandInRejection rejection)
        {
            return Results.Json(new { code = rejection.Code, msg = rejection.Message, data = (object?)null });
        }
    }

    /// <summary>
    /// Answers 401 without a token the stand-in gave out; an answer that is already a result
    /// (the subscription notice) goes out as it is.
    /// </summary>
    private static IResult Signed(HttpContext context, StandInState state, Func<string, object> answer)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || state.EmailForToken(header[7..].Trim()) is not { } email)
            return Results.Unauthorized();
        object? result = null;
        var reply = Open(() => result = answer(email));
        return result as IResult ?? reply;
    }

    private static IResult SubscriptionExpired(AiSubscriptionExpirationKind kind) => Results.Json(new
    {
        code = SubscriptionExpiredCode,
        msg = "AI subscription expired.",
        data = new
        {
            type = AiSubscriptionExpiration.MessageType,
            name = AiSubscriptionExpiration.SubscriptionName,
            method = kind == AiSubscriptionExpirationKind.FreeQuota
                ? AiSubscriptionExpiration.FreeQuota
                : AiSubscriptionExpiration.RechargeQuota,
        },
    });

    private static object BalanceJson(StandInBalance balance) => new
    {
        id = balance.Id,
        instanceId = balance.InstanceId,
        shopId = ShopId,
        subscriptionPackageId = balance.ExpireType == 1 ? (long?)null : StandInState.YearlyPackageId,
        packageName = balance.PackageName,
        expireType = balance.ExpireType,
        expireTime = Beijing(balance.ExpiresAt),
        status = balance.Status,
        createdTime = Beijing(balance.CreatedAt),
    };

    /// <summary>
    /// The server's Beijing wall-clock text, as BeijingSubscriptionTime reads it.
    /// </summary>
    private static string Beijing(DateTimeOffset time) =>
        time.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    private static string Origin(HttpContext context) => $"{context.Request.Scheme}://{context.Request.Host}";

    private static string Slug(string name) => name.Replace(' ', '_');

    /// <summary>
    /// MPEG-1 layer III frames at 128 kbit/s, 44.1 kHz, mono, whose side information is all zero,
    /// which decodes as silence.
    /// </summary>
    private static byte[] SilentMp3(int seconds)
    {
        const int frameLength = 417;
        var frames = seconds * 44_100 / 1152;
        var data = new byte[frames * frameLength];
        for (var offset = 0; offset < data.Length; offset += frameLength)
            new byte[] { 0xFF, 0xFB, 0x90, 0xC4 }.CopyTo(data, offset);
        return data;
    }

    /// <summary>
    /// A small true-colour PNG, two colours in diagonal bands, both taken from a hash of the seed.
    /// </summary>
    private static byte[] Png(string seed)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
        var rows = new byte[ImageSide * (1 + ImageSide * 3)];
        for (var y = 0; y < ImageSide; y++)
        {
            var row = y * (1 + ImageSide * 3);
            for (var x = 0; x < ImageSide; x++)
            {
                var colour = (x + y) / 16 % 2 * 3;
                Array.Copy(hash, colour, rows, row + 1 + x * 3, 3);
            }
        }

        using var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, ImageSide);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), ImageSide);
        header[8] = 8;
        header[9] = 2;
        WriteChunk(png, "IHDR", header);
        using (var compressed = new MemoryStream())
        {
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
                zlib.Write(rows);
            WriteChunk(png, "IDAT", compressed.ToArray());
        }

        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void WriteChunk(Stream stream, string type, byte[] data)
    {
        var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var number = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        stream.Write(number);
        stream.Write(typed);
        var crc = 0xFFFFFFFFu;
        foreach (var value in typed)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }

        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(number, ~crc);
        stream.Write(number);
    }
}
