using FendaNo.Helper;
using Xunit;

namespace FendaNo.Tests;

public class WsDebugStoreTests
{
    [Fact]
    public void SentFramesAreRedactedAndAudioAppendsDropped()
    {
        var id = WsDebugStore.StartSession("wss://relay.test/transcribe");
        // 400 characters, longer than the 300 that a prompt is cut to.
        var prompt = new string('p', 400);
        // The audio value is replaced by its length (4 characters of "QUJD"). The prompt is cut to
        // 300 characters plus an escaped ellipsis, and the text field is kept whole.
        WsDebugStore.RecordSend(id, $"{{\"type\":\"session.update\",\"prompt\":\"{prompt}\",\"audio\":\"QUJD\",\"text\":\"{prompt}\"}}");
        // Audio append frames are not recorded at all.
        WsDebugStore.RecordSend(id, "{\"type\":\"input_audio_buffer.append\",\"audio\":\"QUJD\"}");
        // A frame that is not JSON is typed "message" and kept as-is.
        WsDebugStore.RecordRecv(id, "not json");

        var log = WsDebugStore.GetLogs().Single(s => s.Id == id);
        var sent = log.Events.Where(e => e.Direction == "sent").ToList();
        var update = Assert.Single(sent);
        Assert.Equal("session.update", update.Type);
        Assert.Contains("[base64 audio len=4]", update.PayloadSummary);
        Assert.Contains("\"prompt\":\"" + new string('p', 300) + "\\u2026 [truncated]\"", update.PayloadSummary);
        Assert.Contains("\"text\":\"" + prompt + "\"", update.PayloadSummary);

        var recv = log.Events.Single(e => e.Direction == "recv");
        Assert.Equal("message", recv.Type);
        Assert.Equal("not json", recv.PayloadSummary);
    }

    [Fact]
    public void CloseInfersOutcomeOnlyWhenNothingElseDecidedIt()
    {
        var clean = WsDebugStore.StartSession("wss://relay.test/a");
        WsDebugStore.MarkOpen(clean);
        WsDebugStore.MarkClose(clean, 1000, null);

        var failed = WsDebugStore.StartSession("wss://relay.test/b");
        // An error recorded before a normal 1000 close keeps the session failed.
        WsDebugStore.MarkError(failed, "boom");
        WsDebugStore.MarkClose(failed, 1000, "bye");

        var logs = WsDebugStore.GetLogs();
        Assert.True(logs.Single(s => s.Id == clean).Ok);
        Assert.False(logs.Single(s => s.Id == failed).Ok);
    }

    [Fact]
    public void StopTimingsMergeIntoTheRequestMetaTheHistoryTabReads()
    {
        var id = WsDebugStore.StartSession("wss://relay.test/c", new Dictionary<string, object> { ["userId"] = 7 });
        WsDebugStore.SetRequestMeta(id, new Dictionary<string, object> { ["chat_completion_ms"] = 120L, ["recovery_ms"] = 0L });
        // Meta merges: a later key overwrites, and earlier and StartSession keys remain.
        WsDebugStore.SetRequestMeta(id, new Dictionary<string, object> { ["recovery_ms"] = 40L, ["fallback_ms"] = 900L });

        var meta = WsDebugStore.GetLogs().Single(s => s.Id == id).RequestMeta;
        Assert.Equal(7, meta["userId"]);
        Assert.Equal(120L, meta["chat_completion_ms"]);
        Assert.Equal(40L, meta["recovery_ms"]);
        Assert.Equal(900L, meta["fallback_ms"]);
    }

    [Fact]
    public void OnlyTheNewestThreeSessionsAreKeptAndAnEvictedIdIsIgnored()
    {
        var oldest = WsDebugStore.StartSession("wss://relay.test/1");
        // The store is static and keeps three sessions, so four starts evict the oldest. Tests in
        // one xUnit class run one at a time, so nothing else starts between these calls.
        var newer = Enumerable.Range(2, 3).Select(i => WsDebugStore.StartSession("wss://relay.test/" + i)).ToList();

        // Calls on an evicted id must neither throw nor bring the session back.
        WsDebugStore.MarkError(oldest, "late");
        WsDebugStore.SetRequestMeta(oldest, new Dictionary<string, object> { ["fallback_ms"] = 1L });

        var logs = WsDebugStore.GetLogs();
        Assert.Equal(newer, logs.Select(s => s.Id).ToList());
        Assert.All(logs, s => Assert.Null(s.Error));
    }
}
