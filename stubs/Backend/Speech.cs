// Stand-in for speech to text and prompt refinement (AudioProcess/File, AudioProcess/ChatCompletionV2)
// and for the realtime relay's /transcribe WebSocket, speaking the protocol frmRecord sends and reads
// (frmRecord.WebSocketReconnect, .WebSocketStart, .WebSocketAudio, .WebSocketReceive, .WebSocketStop).
// No speech is recognised: the transcript tells the length of the audio received, and refinement
// is built from the text and the prompt sent.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

public static class Speech
{
    public const double MinSpeechSeconds = 0.3;
    public const string ExhaustedMessage = "Free plan minutes are exhausted. Please upgrade to Pro to continue.";

    public static string Transcript(double seconds, bool translated = false) =>
        string.Format(CultureInfo.InvariantCulture, "Stand-in {0} of {1:0.0} seconds of audio.",
            translated ? "translation" : "transcript", seconds);

    /// <summary>
    /// The refined text: tidied (spaces, capital, closing stop) and led by the prompt it was made
    /// for; "Transcript Only" leaves the text as it is.
    /// </summary>
    public static string Refine(string text, string? promptTitle, string? instruction)
    {
        text = Regex.Replace(text ?? "", @"\s+", " ").Trim();
        if (text.Length == 0 || promptTitle == "Transcript Only") return text;
        text = char.ToUpperInvariant(text[0]) + text[1..];
        if (!".!?".Contains(text[^1])) text += ".";
        string label = Regex.Replace(promptTitle ?? instruction ?? "", @"\s+", " ").Trim();
        if (label.Length > 60) label = label[..60].TrimEnd() + "…";
        return label.Length == 0 ? text : label + ": " + text;
    }

    public static string Secs(double seconds) => seconds.ToString("0.000", CultureInfo.InvariantCulture) + "s";

    // ── Length of an uploaded recording: WAV by its header, MP3 by walking its frames ──

    public static double AudioSeconds(byte[] b) =>
        b.Length > 12 && Encoding.ASCII.GetString(b, 0, 4) == "RIFF" && Encoding.ASCII.GetString(b, 8, 4) == "WAVE"
            ? WavSeconds(b) : Mp3Seconds(b);

    private static double WavSeconds(byte[] b)
    {
        int byteRate = 0;
        for (int pos = 12; pos + 8 <= b.Length;)
        {
            string id = Encoding.ASCII.GetString(b, pos, 4);
            int size = BitConverter.ToInt32(b, pos + 4);
            if (id == "fmt " && pos + 20 <= b.Length) byteRate = BitConverter.ToInt32(b, pos + 16);
            // A writer that never closed the file leaves the data size unset: the rest of the file counts.
            if (id == "data") return byteRate > 0 ? (size > 0 && pos + 8 + size <= b.Length ? size : b.Length - pos - 8) / (double)byteRate : 0;
            if (size < 0) break;
            pos += 8 + size + (size & 1);
        }
        return 0;
    }

    private static readonly int[] Mpeg1Kbps = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 };
    private static readonly int[] Mpeg2Kbps = { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 };
    private static readonly int[] Mpeg1Rates = { 44100, 48000, 32000 };

    private static double Mp3Seconds(byte[] b)
    {
        int i = 0;
        // An ID3v2 tag first: its size is four 7-bit bytes.
        if (b.Length > 10 && b[0] == 'I' && b[1] == 'D' && b[2] == '3')
            i = 10 + (b[6] << 21 | b[7] << 14 | b[8] << 7 | b[9]);
        double seconds = 0;
        while (i + 4 <= b.Length)
        {
            uint h = (uint)(b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3]);
            int version = (int)(h >> 19) & 3, layer = (int)(h >> 17) & 3, bitrate = (int)(h >> 12) & 15, rate = (int)(h >> 10) & 3;
            // Only Layer III frames (what LAME writes); anything else is skipped a byte at a time.
            if ((h & 0xFFE00000) != 0xFFE00000 || version == 1 || layer != 1 || bitrate == 0 || bitrate == 15 || rate == 3)
            {
                i++;
                continue;
            }
            bool mpeg1 = version == 3;
            int sampleRate = Mpeg1Rates[rate] >> (mpeg1 ? 0 : version == 2 ? 1 : 2);
            int samples = mpeg1 ? 1152 : 576;
            seconds += (double)samples / sampleRate;
            i += samples / 8 * (mpeg1 ? Mpeg1Kbps : Mpeg2Kbps)[bitrate] * 1000 / sampleRate + (int)(h >> 9 & 1);
        }
        return seconds;
    }

    // ── The realtime relay ─────────────────────────────────────────────────────────────────

    private class RelaySession
    {
        public required string Id;
        public required Account Account;
        public int SampleRate = 16000;
        public int ChunkMs;
        public long Bytes, Chunks;
        public DateTime Seen = DateTime.UtcNow;
    }

    // Sessions outlive their socket, so a reconnect with ?session_id= resumes one and a
    // deferred session.finalize can close it.
    private static readonly ConcurrentDictionary<string, RelaySession> Sessions = new();

    public static async Task Relay(HttpContext ctx, State state)
    {
        if (!ctx.WebSockets.IsWebSocketRequest)
        {
            ctx.Response.StatusCode = 400;
            return;
        }
        string token = ctx.Request.Query["access_token"].ToString();
        string auth = ctx.Request.Headers.Authorization.ToString();
        if (token.Length == 0 && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) token = auth[7..].Trim();
        string sessionId = ctx.Request.Query["session_id"].ToString();

        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        var account = state.FromJwt(token);
        // The program refreshes its token and reconnects on close code 4401.
        if (account == null)
        {
            await Close(ws, (WebSocketCloseStatus)4401, "jwt expired");
            return;
        }
        foreach (var old in Sessions.Values.Where(s => DateTime.UtcNow - s.Seen > TimeSpan.FromMinutes(10)))
            Sessions.TryRemove(old.Id, out _);

        RelaySession? session;
        if (sessionId.Length > 0)
        {
            if (!Sessions.TryGetValue(sessionId, out session) || session.Account != account)
            {
                await Send(ws, new { type = "error", error = new { code = "session_not_found", message = "session not found" } });
                await Close(ws, WebSocketCloseStatus.PolicyViolation, "session not found");
                return;
            }
        }
        else
        {
            if (State.Exhausted(account))
            {
                await Send(ws, new { type = "error", error = new { code = "free_plan_minutes_exhausted", message = ExhaustedMessage } });
                await Close(ws, WebSocketCloseStatus.PolicyViolation, "free_plan_minutes_exhausted");
                return;
            }
            session = new RelaySession { Id = "sess_" + Guid.NewGuid().ToString("N"), Account = account };
            Sessions[session.Id] = session;
            // No relay retry capabilities: the program then sends a plain session.config.
            await Send(ws, new { type = "session.created", transcription_session_id = session.Id, capabilities = Array.Empty<string>() });
        }

        while (await Receive(ws) is { } message)
        {
            session.Seen = DateTime.UtcNow;
            using var doc = JsonDocument.Parse(message);
            var root = doc.RootElement;
            switch (root.TryGetProperty("type", out var type) ? type.GetString() : null)
            {
                case "session.config":
                    if (root.TryGetProperty("sample_rate", out var rate) && rate.TryGetInt32(out int r) && r > 0) session.SampleRate = r;
                    if (root.TryGetProperty("chunk_duration_ms", out var chunk) && chunk.TryGetInt32(out int c)) session.ChunkMs = c;
                    await Send(ws, new { type = "session.ready" });
                    break;
                case "input_audio_buffer.append":
                    // 16-bit mono PCM at the configured sample rate.
                    session.Bytes += Convert.FromBase64String(root.GetProperty("audio").GetString() ?? "").Length;
                    session.Chunks++;
                    break;
                case "input_audio_buffer.commit":
                    long sent = root.TryGetProperty("chunks_sent", out var cs) && cs.TryGetInt64(out long n) ? n : -1;
                    double seconds = session.Bytes / (2.0 * session.SampleRate);
                    await Send(ws, new { type = "input_audio_buffer.committed" });
                    await Send(ws, new
                    {
                        type = "audio.stats", chunks_received = session.Chunks, chunks_sent_by_client = sent,
                        chunks_match = session.Chunks == sent, estimated_audio_duration_s = seconds,
                        total_bytes = session.Bytes, sample_rate = session.SampleRate, chunk_duration_ms = session.ChunkMs,
                    });
                    string text = seconds >= MinSpeechSeconds ? Transcript(seconds) : "";
                    if (text.Length > 0) State.Count(account, seconds, text);
                    await Send(ws, new { type = "conversation.item.input_audio_transcription.completed", transcript = text });
                    session.Bytes = session.Chunks = 0;
                    break;
                case "session.finalize":
                    Sessions.TryRemove(session.Id, out _);
                    break;
            }
        }
        if (ws.State == WebSocketState.CloseReceived)
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
    }

    private static Task Send(WebSocket ws, object message) =>
        ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>The next text message, or null once the socket closes.</summary>
    private static async Task<string?> Receive(WebSocket ws)
    {
        var buffer = new byte[16384];
        using var message = new MemoryStream();
        try
        {
            WebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) return null;
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
        }
        catch (WebSocketException)
        {
            return null;
        }
        return Encoding.UTF8.GetString(message.ToArray());
    }

    /// <summary>Sends the close frame, then gives the client two seconds to answer it.</summary>
    private static async Task Close(WebSocket ws, WebSocketCloseStatus status, string reason)
    {
        await ws.CloseOutputAsync(status, reason, CancellationToken.None);
        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try { while (ws.State == WebSocketState.CloseSent) await ws.ReceiveAsync(new byte[1024], wait.Token); }
        catch (Exception) { }
    }
}
