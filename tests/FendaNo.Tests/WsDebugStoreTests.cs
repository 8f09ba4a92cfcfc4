using FendaNo.Helper;
using Xunit;

namespace FendaNo.Tests;

public class WsDebugStoreTests
{
    [Fact]
    public void SentFramesAreRedactedAndAudioAppendsDropped()
    {
        var id = WsDebugStore.StartSession("wss://relay.test/transcribe");
        var prompt = new string('p', 400);
        WsDebugStore.RecordSend(id, $"{{\"type\":\"session.update\",\"prompt\":\"{prompt}\",\"audio\":\"QUJD\",\"text\":\"{prompt}\"}}");
        WsDebugStore.RecordSend(id, "{\"type\":\"input_audio_buffer.append\",\"audio\":\"QUJD\"}");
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
        WsDebugStore.MarkError(failed, "boom");
        WsDebugStore.MarkClose(failed, 1000, "bye");

        var logs = WsDebugStore.GetLogs();
        Assert.True(logs.Single(s => s.Id == clean).Ok);
        Assert.False(logs.Single(s => s.Id == failed).Ok);
    }
}
