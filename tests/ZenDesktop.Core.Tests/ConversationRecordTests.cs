/*
 * Exercises the on-disk voice and image records kept with conversation replies, and the Opus
 * decoder for streamed audio. Each record is read back through a fresh store over the same folder,
 * so the matches come from disk. Lookup finds a record by chat item id, or else by trimmed reply
 * text near the item's time, and only within one IMEI. The decoder test encodes a tone and checks
 * the size and loudness of the PCM it returns.
 */
using System.Buffers.Binary;
using Concentus;
using Concentus.Enums;
using ZenDesktop.Core.Conversation;
using ZenDesktop.Core.Meditation;

namespace ZenDesktop.Core.Tests;

public class ConversationRecordTests
{
    private static readonly DateTimeOffset Noon = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds a history item whose time is the Unix millisecond string of at; the question is
    /// always hello.
    /// </summary>
    private static ChatHistoryItem Item(string id, string reply, DateTimeOffset at) =>
        new(id, "hello", reply, at.ToUnixTimeMilliseconds().ToString(), null);

    [Fact]
    public void VoiceRecordsAreFoundByChatItemIdOrByTextNearTheItemsTime()
    {
        using var folder = new TempFolder();
        var store = new ConversationVoiceStore(folder.Path);
        var saved = store.Save(new byte[96_000], "860001", "item-1", "response-1", "First reply", Noon);
        store.Save(new byte[48_000], "860001", null, "response-2", " Second reply ", Noon.AddMinutes(1));

        Assert.Equal(TimeSpan.FromSeconds(2), saved.Duration);
        // 96,000 bytes at 48,000 bytes per second gives two seconds, and the file holds 44 bytes
        // more than the PCM passed in.
        Assert.Equal(96_044, new FileInfo(saved.FilePath).Length);

        var records = new ConversationVoiceStore(folder.Path).Records(
            [
                Item("item-1", "Changed text", Noon),
                Item("item-2", "Second reply", Noon.AddMinutes(2)),
                Item("item-3", "Second reply", Noon.AddMinutes(30)),
            ],
            "860001");

        Assert.Equal(saved, records["item-1"]);
        Assert.Equal(TimeSpan.FromSeconds(1), records["item-2"].Duration);
        // This item has the same text as the second save but lies 29 minutes from it, too far for
        // a text match, while item-2, one minute away, matches.
        Assert.False(records.ContainsKey("item-3"));
        Assert.Empty(store.Records([Item("item-1", "First reply", Noon)], "860002"));
    }

    [Fact]
    public void ImageRecordsTakeTheChatItemIdOfALaterSave()
    {
        using var folder = new TempFolder();
        var store = new ConversationImageStore(folder.Path);
        var info = new TaoistConversationImageInfo { ImageUrl = "https://images.example/a.png", ImageSize = "512x768" };
        store.Save(TaoistConversationImageKind.DailyAlmanac, info, "860001", null, "response-1", "Almanac", Noon);
        store.Save(TaoistConversationImageKind.DailyAlmanac, info, "860001", "item-9", "response-1", "Almanac", Noon);

        // Assert.Single shows that the later save with the same response id gave the record its
        // item id rather than leaving two matches.
        var record = Assert.Single(new ConversationImageStore(folder.Path).Records([Item("item-9", "Other text", Noon)], "860001")).Value;
        Assert.Equal(TaoistConversationImageKind.DailyAlmanac, record.Kind);
        Assert.Equal((512, 768), record.Info.PixelSize);
    }

    [Fact]
    public void OpusPacketsDecodeToTwentyFourKilohertzPcmPerStream()
    {
        var encoder = OpusCodecFactory.CreateEncoder(24_000, 1, OpusApplication.OPUS_APPLICATION_AUDIO);
        var decoder = new ConcentusOpusDecoder();
        var stream = Guid.NewGuid();
        var decoded = new List<byte>();
        for (var frame = 0; frame < 10; frame++)
        {
            // 20 ms of a 440 Hz tone.
            var samples = Enumerable.Range(frame * 480, 480)
                .Select(index => (short)(8000 * Math.Sin(2 * Math.PI * 440 * index / 24_000)))
                .ToArray();
            // 1275 bytes is the largest Opus packet, so any encoded frame fits.
            var packet = new byte[1275];
            var length = encoder.Encode(samples, 480, packet, packet.Length);
            decoded.AddRange(decoder.Decode(packet[..length], stream));
        }
        decoder.FinishStream(stream);

        // Each 480-sample frame decodes to 480 16-bit samples, or 960 bytes, so ten frames give
        // 9,600.
        Assert.Equal(10 * 960, decoded.Count);
        var pcm = decoded.ToArray();
        var peak = Enumerable.Range(0, pcm.Length / 2)
            .Max(index => Math.Abs((int)BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan(index * 2))));
        Assert.InRange(peak, 4000, 12000);
    }
}
