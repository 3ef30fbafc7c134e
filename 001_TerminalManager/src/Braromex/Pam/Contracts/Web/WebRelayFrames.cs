/*
 * Converts relay frames to and from length-prefixed UTF-8 JSON and enforces the same field rules
 * in both directions. Encode and EncodeBody run Check, write the JSON into a fixed-size buffer
 * through FixedWriter, and copy out an exact-size result; WriteAsync sends that result and then
 * zeroes it. ReadAsync reads a 4-byte big-endian length and the body, then DecodeInPlace checks
 * the UTF-8, scans the structure, parses, and matches the type and direction before a per-type
 * reader and Check run. Decoded bodies are always zeroed after use. Encode scratch is zeroed only
 * for frames matched by HoldsSecret, and the BodyReleased and ScratchReleased hooks receive each
 * zeroed buffer.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Braromex.Pam.Contracts.Web;

// Двоичный протокол между сервером и прокси-реле: JSON UTF-8 с 4-байтовым префиксом длины.
// Разбор целиком перепроверяет каждый кадр.
public static class WebRelayFrames
{
    /// <summary>
    /// Limits apply to the body only, not to the 4-byte prefix, and MaxFrame picks one by sender: 4
    /// KiB for frames sent by the relay, 64 KiB for frames sent by the gateway.
    /// </summary>
    public const int MaxRelayFrame = 4 * 1024;         // реле → сервер
    public const int MaxGatewayFrame = 64 * 1024;      // сервер → реле
    /// <summary>
    /// CheckStructure counts open containers: the root object is depth 1 and the hints object or
    /// args array is depth 2, so any third level of nesting is refused with "depth".
    /// </summary>
    public const int MaxDepth = 2;
    /// <summary>
    /// Key requires exactly 32 decoded bytes, which is 44 Base64 characters ending in one '=' (44 /
    /// 4 * 3 - 1 = 32).
    /// </summary>
    public const int KeyLength = 32;                   // и sessionKey, и proxySecret
    public const int MaxTicket = 512;
    public const int MaxClientVersion = 64;
    public const int MaxUrl = 2048;
    public const int MaxSentence = 1024;
    public const int MaxCode = 64;
    public const int MaxNoticeKey = 128;
    public const int MaxNoticeArgs = 8;
    public const int MaxNoticeArg = 256;
    public const int MaxCaDer = 20 * 1024;
    /// <summary>
    /// 604800 seconds is seven days; Check allows idleS from 0 up to this value.
    /// </summary>
    public const int MaxIdleS = 604800;
    public const int MaxUsername = 256;
    /// <summary>
    /// The limit counts decoded bytes of a secret value, not Base64 characters.
    /// </summary>
    public const int MaxPassword = 1024;

    public static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(15);
    /// <summary>
    /// The silence limit equals three ping intervals (3 × 15 s = 45 s).
    /// </summary>
    public static readonly TimeSpan SilenceLimit = TimeSpan.FromSeconds(45);

    // Замкнутые списки допустимых значений.
    public static readonly IReadOnlyList<string> CredentialActions = ["reveal", "copy"];
    /// <summary>
    /// IsCredentialRequest drops reveal/username, which leaves three valid pairs: reveal/password,
    /// copy/username and copy/password.
    /// </summary>
    public static readonly IReadOnlyList<string> CredentialFields = ["username", "password"];

    /// <summary>
    /// Contains compares ordinally, so case matters: "pt-br" passes and "pt-BR" is refused.
    /// </summary>
    public static readonly IReadOnlyList<string> Languages =
        ["en", "ru", "uk", "ka", "de", "es", "pt", "pt-br"];
    /// <summary>
    /// Only EndFrame reasons are checked against this list; RefusedFrame codes only need to pass
    /// IsWord.
    /// </summary>
    public static readonly IReadOnlyList<string> EndReasons =
        [
            "closed",
            "idle",
            "max_length",
            "access_revoked",
            "terminated",
            "expired",
            "gateway_stopping",
            "recording_failed",
            "web_protocol_error",
            "web_proxy_auth_failed",
            "web_source_changed",
            "web_client_lost",
            "gateway_restarted",
        ];
    /// <summary>
    /// Both hint lists are checked by Check on the hints of an opened frame, in both encode and
    /// decode.
    /// </summary>
    public static readonly IReadOnlyList<string> FileHints = ["none", "up", "down", "both"];
    public static readonly IReadOnlyList<string> ClipboardHints = ["none", "in", "out", "both"];

    // Имена типов кадров в порядке WebRelayFrameType.
    private static readonly string[] Types =
        ["open", "opened", "refused", "attach", "ok", "ping", "pong", "notice", "end", "close", "credential", "secret"];

    /// <summary>
    /// Relaxed escaping writes non-ASCII text and HTML-sensitive characters as they are, while
    /// quotes, backslashes and control characters are still escaped; with validation on, a
    /// structural writing error throws InvalidOperationException.
    /// </summary>
    private static readonly JsonWriterOptions WriterOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        SkipValidation = false,
    };

    // Вызывается с буфером тела принятого кадра после его стирания.
    internal static readonly AsyncLocal<Action<byte[]>> BodyReleased = new();
    // Вызывается с рабочим буфером кадра с секретами после его стирания.
    [ThreadStatic]
    internal static Action<byte[]> ScratchReleased;

    /// <summary>
    /// A null or unlisted action or field fails the Contains test, so the result is false.
    /// </summary>
    public static bool IsCredentialRequest(string? action, string? field) =>
        Contains(CredentialActions, action) && Contains(CredentialFields, field) &&
        !(action == "reveal" && field == "username");

    /// <summary>
    /// Ping and pong may travel either way. Open, attach, close and credential come only from the
    /// relay. Every other type, including any enum value outside the list, counts as sent by the
    /// gateway.
    /// </summary>
    public static bool IsSentBy(WebRelayFrameType type, WebRelaySender sender) => type switch
    {
        WebRelayFrameType.Ping or WebRelayFrameType.Pong => true,
        WebRelayFrameType.Open or WebRelayFrameType.Attach or
        WebRelayFrameType.Close or WebRelayFrameType.Credential => sender == WebRelaySender.Relay,
        _ => sender == WebRelaySender.Gateway,
    };

    public static int MaxFrame(WebRelaySender sender) =>
        sender == WebRelaySender.Relay ? MaxRelayFrame : MaxGatewayFrame;

    public static byte[] Encode(WebRelayFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // The sender is derived from the type. Ping and pong match Relay first, so they are
        // encoded under the 4 KiB relay limit.
        var sender = IsSentBy(frame.Type, WebRelaySender.Relay) ? WebRelaySender.Relay : WebRelaySender.Gateway;
        return Render(frame, MaxFrame(sender), lengthPrefix: true);
    }

    // Тело кадра без 4-байтового префикса длины.
    public static byte[] EncodeBody(WebRelayFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // No sender is derived here, so every body gets the 64 KiB gateway limit whatever its
        // type.
        return Render(frame, MaxGatewayFrame, lengthPrefix: false);
    }

    /// <summary>
    /// These frames carry a ticket, keys or a secret value. Their scratch and output arrays are
    /// pinned so that the GC cannot move them and leave unzeroed copies behind.
    /// </summary>
    private static bool HoldsSecret(WebRelayFrame frame) =>
        frame is OpenFrame or OpenedFrame or AttachFrame or SecretFrame;

    private static byte[] Render(WebRelayFrame frame, int max, bool lengthPrefix)
    {
        // Runs the same rules as decoding, so a frame the reader would refuse is refused with
        // "field" before any bytes are written.
        Check(frame);
        var zeroed = HoldsSecret(frame);
        var start = lengthPrefix ? 4 : 0;
        // The buffer holds room for the prefix plus max body bytes. A rented array may be larger,
        // but FixedWriter stops at start + max, so the limit still holds.
        var raw = zeroed ? GC.AllocateArray<byte>(start + max, pinned: true) : ArrayPool<byte>.Shared.Rent(start + max);
        try
        {
            var writer = new FixedWriter(raw, start, start + max);
            // The Utf8JsonWriter inside WriteBody hands its bytes to FixedWriter when it is
            // disposed at the end of that method, so Written is read only after WriteBody returns.
            WriteBody(frame, writer);
            var count = writer.Written;
            if (lengthPrefix)
                BinaryPrimitives.WriteUInt32BigEndian(raw, (uint)count);
            // The result is an exact-size copy of prefix and body; for secret-bearing frames it is
            // pinned as well.
            var wire = zeroed ? GC.AllocateArray<byte>(start + count, pinned: true) : new byte[start + count];
            raw.AsSpan(0, start + count).CopyTo(wire);
            return wire;
        }
        finally
        {
            // A secret scratch buffer is zeroed in full before the hook sees it; other scratch
            // buffers go back to the shared pool.
            if (zeroed)
            {
                CryptographicOperations.ZeroMemory(raw);
                ScratchReleased?.Invoke(raw);
            }
            else ArrayPool<byte>.Shared.Return(raw);
        }
    }

    private static void WriteBody(WebRelayFrame frame, IBufferWriter<byte> buffer)
    {
        using var json = new Utf8JsonWriter(buffer, WriterOptions);
        json.WriteStartObject();
        // The type name is looked up by the enum's integer value, so the Types array must stay in
        // WebRelayFrameType order.
        json.WriteString("t", Types[(int)frame.Type]);
        switch (frame)
        {
            case OpenFrame f:
                json.WriteString("ticket", f.Ticket);
                json.WriteString("clientVersion", f.ClientVersion);
                json.WriteString("uiLanguage", f.UiLanguage);
                break;
            case OpenedFrame f:
                // The "D" format gives 36 lowercase hyphenated characters, the only form Id
                // accepts on decode.
                json.WriteString("sessionId", f.SessionId.ToString("D"));
                json.WriteBase64String("sessionKey", f.SessionKey);
                json.WriteBase64String("proxySecret", f.ProxySecret);
                json.WriteBase64String("caDer", f.CaDer);
                json.WriteString("caSpkiSha256", f.CaSpkiSha256);
                json.WriteString("username", f.Username);
                json.WriteString("startUrl", f.StartUrl);
                // The notice key is always written, as null when absent, because ReadOpened
                // refuses a frame without the key.
                if (f.Notice is null) json.WriteNull("notice"); else json.WriteString("notice", f.Notice);
                json.WriteStartObject("hints");
                json.WriteString("files", f.Hints.Files);
                json.WriteString("clipboard", f.Hints.Clipboard);
                json.WriteEndObject();
                json.WriteNumber("idleS", f.IdleS);
                // Times go out as Unix milliseconds. maxEnd is written as an explicit null when
                // absent, because OptTime refuses a missing key.
                if (f.MaxEnd is DateTimeOffset maxEnd) json.WriteNumber("maxEnd", maxEnd.ToUnixTimeMilliseconds());
                else json.WriteNull("maxEnd");
                json.WriteNumber("serverTime", f.ServerTime.ToUnixTimeMilliseconds());
                break;
            case RefusedFrame f:
                json.WriteString("code", f.Code);
                json.WriteString("sentence", f.Sentence);
                break;
            case AttachFrame f:
                json.WriteString("sessionId", f.SessionId.ToString("D"));
                json.WriteBase64String("sessionKey", f.SessionKey);
                break;
            case NoticeFrame f:
                json.WriteString("key", f.Key);
                json.WriteStartArray("args");
                foreach (var arg in f.Args) json.WriteStringValue(arg);
                json.WriteEndArray();
                break;
            case EndFrame f:
                json.WriteString("reason", f.Reason);
                json.WriteString("sentence", f.Sentence);
                break;
            case CredentialFrame f:
                json.WriteString("action", f.Action);
                json.WriteString("field", f.Field);
                break;
            case SecretFrame f:
                json.WriteString("action", f.Action);
                json.WriteString("field", f.Field);
                // An empty value is written as "", which ReadSecret accepts because its minimum
                // length is 0.
                json.WriteBase64String("value", f.Value);
                break;
        }
        json.WriteEndObject();
    }

    // Тело копируется в напрямую выделенный буфер, который стирается нулями после разбора.
    public static WebRelayFrame Decode(ReadOnlySpan<byte> body, WebRelaySender sender)
    {
        // This length check matches the one ReadAsync makes, so both entry points refuse the same
        // sizes before any copying.
        if (body.Length == 0 || body.Length > MaxFrame(sender)) throw Refuse("length");
        // JsonDocument.Parse over ReadOnlyMemory reads these bytes without copying them, so the
        // pinned copy is the only place the frame text lives while it is parsed. The returned
        // frame holds newly allocated strings and arrays, so zeroing the copy afterwards does not
        // affect it.
        var raw = GC.AllocateArray<byte>(body.Length, pinned: true);
        try
        {
            body.CopyTo(raw);
            return DecodeInPlace(raw, sender);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
            BodyReleased.Value?.Invoke(raw);
        }
    }

    private static WebRelayFrame DecodeInPlace(ReadOnlyMemory<byte> memory, WebRelaySender sender)
    {
        var body = memory.Span;
        // The check is repeated here because ReadAsync calls this method directly with a pooled
        // buffer.
        if (body.Length == 0 || body.Length > MaxFrame(sender)) throw Refuse("length");
        // Только корректный UTF-8 и без BOM.
        if (!IsValidUtf8(body) || (body.Length >= 3 && body[0] == 0xEF && body[1] == 0xBB && body[2] == 0xBF)) throw Refuse("utf8");
        // The streaming scan runs before JsonDocument so that duplicate keys are refused;
        // TryGetProperty would otherwise quietly pick one of them.
        CheckStructure(body);
        try
        {
            // A limit of 3 is looser than CheckStructure's, so it refuses nothing that already
            // passed the scan.
            using var document = JsonDocument.Parse(memory, new JsonDocumentOptions
            {
                MaxDepth = 3,
                CommentHandling = JsonCommentHandling.Disallow,
                AllowTrailingCommas = false,
            });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("t", out var t) ||
                t.ValueKind != JsonValueKind.String)
                throw Refuse("type");
            // Array.IndexOf matches strings ordinally, so "Ping" or an unknown name gives -1 and
            // is refused with "type".
            var index = Array.IndexOf(Types, t.GetString());
            if (index < 0) throw Refuse("type");
            var type = (WebRelayFrameType)index;
            // sender is the side that sent the bytes being decoded; for example, an "opened" frame
            // read from the relay is refused with "direction".
            if (!IsSentBy(type, sender)) throw Refuse("direction");

            // Each arm rejects keys outside its own list through Only, while Str and the other
            // readers refuse missing or wrongly typed fields. Close is the only type left for the
            // default arm.
            WebRelayFrame frame = type switch
            {
                WebRelayFrameType.Open => ReadOpen(root),
                WebRelayFrameType.Opened => ReadOpened(root),
                WebRelayFrameType.Refused => new RefusedFrame(Str(Only(root, "code", "sentence"), "code"), Str(root, "sentence")),
                WebRelayFrameType.Attach => ReadAttach(root),
                WebRelayFrameType.Notice => ReadNotice(root),
                WebRelayFrameType.End => new EndFrame(Str(Only(root, "reason", "sentence"), "reason"), Str(root, "sentence")),
                WebRelayFrameType.Ok => Empty(root, new OkFrame()),
                WebRelayFrameType.Ping => Empty(root, new PingFrame()),
                WebRelayFrameType.Pong => Empty(root, new PongFrame()),
                WebRelayFrameType.Credential => new CredentialFrame(Str(Only(root, "action", "field"), "action"), Str(root, "field")),
                WebRelayFrameType.Secret => ReadSecret(root),
                _ => Empty(root, new CloseFrame()),
            };
            // The decoded values must pass the same rules as encoding. If they fail, the frame is
            // disposed before the exception propagates.
            try { Check(frame); }
            catch { frame.Dispose(); throw; }
            return frame;
        }
        catch (JsonException) { throw Refuse("json"); }
        catch (InvalidOperationException) { throw Refuse("json"); }
        catch (FormatException) { throw Refuse("field"); }
        catch (ArgumentException) { throw Refuse("field"); }
    }

    /// <summary>
    /// Returns null only when the stream ends cleanly before any header byte. A partial header
    /// throws EndOfStreamException, and so does a short body, through ReadExactlyAsync.
    /// </summary>
    public static async ValueTask<WebRelayFrame?> ReadAsync(Stream stream, WebRelaySender sender, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var head = new byte[4];
        var got = 0;
        while (got < 4)
        {
            var read = await stream.ReadAsync(head.AsMemory(got), ct).ConfigureAwait(false);
            if (read == 0)
            {
                if (got == 0) return null;
                throw new EndOfStreamException();
            }
            got += read;
        }
        var length = BinaryPrimitives.ReadUInt32BigEndian(head);
        // The length is compared as uint before any cast to int. Example: header FF FF FF FF gives
        // 4294967295, which is refused with "length", so it never becomes a negative int.
        if (length == 0 || length > (uint)MaxFrame(sender)) throw Refuse("length");
        // The rented array can be longer than length; only the first length bytes are used and
        // zeroed.
        var body = ArrayPool<byte>.Shared.Rent((int)length);
        try
        {
            await stream.ReadExactlyAsync(body.AsMemory(0, (int)length), ct).ConfigureAwait(false);
            return DecodeInPlace(body.AsMemory(0, (int)length), sender);
        }
        finally
        {
            // Zeroing also runs on parse failure or cancellation, and the hook sees the array
            // before it goes back to the pool.
            CryptographicOperations.ZeroMemory(body.AsSpan(0, (int)length));
            BodyReleased.Value?.Invoke(body);
            ArrayPool<byte>.Shared.Return(body);
        }
    }

    public static async ValueTask WriteAsync(Stream stream, WebRelayFrame frame, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // Encode adds the prefix and checks the frame, and the wire array is zeroed after the
        // write even if writing or flushing throws.
        var wire = Encode(frame);
        try
        {
            await stream.WriteAsync(wire, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
        }
        finally { CryptographicOperations.ZeroMemory(wire); }
    }

    private static OpenFrame ReadOpen(JsonElement root)
    {
        // Only the set of keys is checked here; Check later tests the ticket, version and language
        // values.
        Only(root, "ticket", "clientVersion", "uiLanguage");
        return new OpenFrame(Str(root, "ticket"), Str(root, "clientVersion"), Str(root, "uiLanguage"));
    }

    private static AttachFrame ReadAttach(JsonElement root)
    {
        Only(root, "sessionId", "sessionKey");
        // Id and Key both refuse with "field" or "base64", so an attach frame with a bad session
        // id or a key of the wrong size never gets built.
        return new AttachFrame(Id(root, "sessionId"), Key(root, "sessionKey"));
    }

    private static NoticeFrame ReadNotice(JsonElement root)
    {
        Only(root, "key", "args");
        var args = new List<string>();
        foreach (var a in Need(root, "args", JsonValueKind.Array).EnumerateArray())
        {
            // The cap is tested before each add, so a ninth argument is refused even while the
            // elements are still being read.
            if (args.Count == MaxNoticeArgs) throw Refuse("field");
            if (a.ValueKind != JsonValueKind.String) throw Refuse("field");
            args.Add(a.GetString()!);
        }
        return new NoticeFrame(Str(root, "key"), args);
    }

    private static SecretFrame ReadSecret(JsonElement root)
    {
        Only(root, "action", "field", "value");
        var action = Str(root, "action");
        var field = Str(root, "field");
        // The value may be empty (min 0) and is decoded into a pinned array; Check validates the
        // action and field pair afterwards.
        return new SecretFrame(action, field, Base64(root, "value", min: 0, max: MaxPassword, pinned: true));
    }

    private static OpenedFrame ReadOpened(JsonElement root)
    {
        Only(root, "sessionId", "sessionKey", "proxySecret", "caDer", "caSpkiSha256", "username", "startUrl",
            "notice", "hints", "idleS", "maxEnd", "serverTime");
        // The notice key must be present, holding either a string or null, which matches how
        // WriteBody always writes it.
        if (!root.TryGetProperty("notice", out var notice) ||
            notice.ValueKind is not (JsonValueKind.String or JsonValueKind.Null)) throw Refuse("field");
        var hints = Need(root, "hints", JsonValueKind.Object);
        Only(hints, "files", "clipboard");
        // If proxySecret fails to decode, the already decoded sessionKey is zeroed first, so
        // neither key outlives a failed read.
        var sessionKey = Key(root, "sessionKey");
        byte[] proxySecret;
        try { proxySecret = Key(root, "proxySecret"); }
        catch { CryptographicOperations.ZeroMemory(sessionKey); throw; }
        try
        {
        // Any remaining field read can still throw. The catch below zeroes both keys, because no
        // frame exists yet to own them.
        return new OpenedFrame(
            Id(root, "sessionId"),
            sessionKey,
            proxySecret,
            Base64(root, "caDer", min: 1, max: MaxCaDer, pinned: false),
            Str(root, "caSpkiSha256"),
            Str(root, "username"),
            Str(root, "startUrl"),
            notice.ValueKind == JsonValueKind.Null ? null : notice.GetString(),
            new WebRelayHints(Str(hints, "files"), Str(hints, "clipboard")),
            Int(root, "idleS"),
            OptTime(root, "maxEnd"),
            Time(root, "serverTime"));
        }
        // Кадр не построен — ключи стираются здесь же.
        catch
        {
            CryptographicOperations.ZeroMemory(sessionKey);
            CryptographicOperations.ZeroMemory(proxySecret);
            throw;
        }
    }

    /// <summary>
    /// Ok, ping, pong and close frames may carry only "t"; any other key is refused with
    /// "unknown_field".
    /// </summary>
    private static WebRelayFrame Empty(JsonElement root, WebRelayFrame frame)
    {
        Only(root);
        return frame;
    }

    // ── Пограничная валидация ────────────────

    private static void Check(WebRelayFrame frame)
    {
        // Encoding and decoding share these rules. Ok, ping, pong and close have no fields, so no
        // case matches them.
        switch (frame)
        {
            case OpenFrame f:
                Rule(IsTicket(f.Ticket) && IsVersion(f.ClientVersion) && Contains(Languages, f.UiLanguage));
                break;
            case OpenedFrame f:
                // The username may be empty but at most 256 characters long, while a notice, when
                // present, must be a non-empty sentence. Times decoded through
                // FromUnixTimeMilliseconds always have a zero offset, so the offset test affects
                // only frames built for encoding.
                Rule(f.SessionId != Guid.Empty && f.SessionKey is { Length: KeyLength } &&
                    f.ProxySecret is { Length: KeyLength } && f.CaDer is { Length: > 0 and <= MaxCaDer } &&
                    IsLowerHex64(f.CaSpkiSha256) &&
                    f.Username is { Length: <= MaxUsername } && IsClean(f.Username) &&
                    IsHttpUrl(f.StartUrl, MaxUrl) && f.Hints is not null &&
                    Contains(FileHints, f.Hints.Files) && Contains(ClipboardHints, f.Hints.Clipboard) &&
                    f.IdleS is >= 0 and <= MaxIdleS &&
                    (f.MaxEnd is not { } maxEnd || maxEnd.ToUnixTimeMilliseconds() >= 0 && maxEnd.Offset == TimeSpan.Zero) &&
                    f.ServerTime.ToUnixTimeMilliseconds() >= 0 && f.ServerTime.Offset == TimeSpan.Zero &&
                    (f.Notice is null || IsSentence(f.Notice)));
                break;
            case CredentialFrame f:
                Rule(IsCredentialRequest(f.Action, f.Field));
                break;
            case SecretFrame f:
                Rule(IsCredentialRequest(f.Action, f.Field) && f.Value is { Length: <= MaxPassword });
                break;
            // Refusal codes are free-form lowercase words up to 64 characters, unlike end reasons,
            // which come from a fixed list.
            case RefusedFrame f: Rule(IsWord(f.Code, MaxCode) && IsSentence(f.Sentence)); break;
            case AttachFrame f: Rule(f.SessionId != Guid.Empty && f.SessionKey is { Length: KeyLength }); break;
            case NoticeFrame f:
                // A null Args list fails this Rule and throws before the loop below could touch
                // it.
                Rule(IsWord(f.Key, MaxNoticeKey) && f.Args is { Count: <= MaxNoticeArgs });
                foreach (var a in f.Args)
                    Rule(a is { Length: <= MaxNoticeArg } && IsClean(a));
                break;
            case EndFrame f: Rule(Contains(EndReasons, f.Reason) && IsSentence(f.Sentence)); break;
        }
    }

    private static void Rule(bool ok) { if (!ok) throw Refuse("field"); }

    // Потоковый скан до разбора: корень — объект, глубина не больше MaxDepth, без дублей ключей.
    private static void CheckStructure(ReadOnlySpan<byte> body)
    {
        // The reader's own depth of 64 is only an outer bound; the real limit of MaxDepth is
        // enforced by the stack below.
        var reader = new Utf8JsonReader(body, new JsonReaderOptions
        {
            CommentHandling = JsonCommentHandling.Disallow,
            AllowTrailingCommas = false,
            MaxDepth = 64,
        });
        // The stack holds one entry per open container: a key set for an object and null for an
        // array. Property names appear only inside objects, so stack[^1] is non-null when a name
        // is read.
        var stack = new List<HashSet<string>?>();
        try
        {
            // A body whose first token is not '{', such as "[]" or "1", is refused with "json".
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
                throw Refuse("json");
            do
            {
                switch (reader.TokenType)
                {
                    case JsonTokenType.StartObject:
                    case JsonTokenType.StartArray:
                        // Example: {"t":"opened","hints":{}} reaches depth 2 and passes, while
                        // {"a":{"b":{}}} opens a third container and is refused with "depth".
                        if (stack.Count + 1 > MaxDepth) throw Refuse("depth");
                        stack.Add(reader.TokenType == JsonTokenType.StartObject
                            ? new HashSet<string>(StringComparer.Ordinal)
                            : null);
                        break;
                    case JsonTokenType.EndObject:
                    case JsonTokenType.EndArray:
                        stack.RemoveAt(stack.Count - 1);
                        break;
                    case JsonTokenType.PropertyName:
                        if (!stack[^1]!.Add(reader.GetString()!)) throw Refuse("duplicate");
                        break;
                }
            } while (reader.Read());
        }
        catch (JsonException) { throw Refuse("json"); }
        catch (InvalidOperationException) { throw Refuse("json"); }
    }

    private static JsonElement Only(JsonElement obj, params string[] keys)
    {
        // "t" is always allowed. Listed keys are permitted but not required, and presence is
        // enforced separately by Need.
        foreach (var p in obj.EnumerateObject())
            if (p.Name != "t" && Array.IndexOf(keys, p.Name) < 0) throw Refuse("unknown_field");
        return obj;
    }

    private static JsonElement Need(JsonElement obj, string key, JsonValueKind kind)
    {
        if (!obj.TryGetProperty(key, out var v) || v.ValueKind != kind) throw Refuse("field");
        return v;
    }

    private static string Str(JsonElement obj, string key) => Need(obj, key, JsonValueKind.String).GetString()!;

    private static int Int(JsonElement obj, string key)
    {
        // TryGetInt32 fails for fractions and for values outside the int range, and the frame is
        // then refused with "field".
        if (!Need(obj, key, JsonValueKind.Number).TryGetInt32(out var n)) throw Refuse("field");
        return n;
    }

    /// <summary>
    /// The upper bound keeps FromUnixTimeMilliseconds from throwing on out-of-range input.
    /// </summary>
    private static readonly long MaxUnixMs = DateTimeOffset.MaxValue.ToUnixTimeMilliseconds();

    private static DateTimeOffset Time(JsonElement obj, string key)
    {
        if (!Need(obj, key, JsonValueKind.Number).TryGetInt64(out var unix) ||
            unix is < 0 || unix > MaxUnixMs) throw Refuse("field");
        return DateTimeOffset.FromUnixTimeMilliseconds(unix);
    }

    private static DateTimeOffset? OptTime(JsonElement obj, string key) =>
        obj.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Null ? null : Time(obj, key);

    private static Guid Id(JsonElement obj, string key)
    {
        var v = Str(obj, key);
        // Comparing the parsed value with its own "D" output refuses uppercase hex, braces and
        // other accepted spellings, and the empty Guid is refused as well.
        if (!Guid.TryParseExact(v, "D", out var id) || id.ToString("D") != v || id == Guid.Empty) throw Refuse("field");
        return id;
    }

    /// <summary>
    /// A key is exactly 32 bytes, decoded into a pinned array.
    /// </summary>
    private static byte[] Key(JsonElement obj, string key) => Base64(obj, key, KeyLength, KeyLength, pinned: true);

    // Строгий Base64: только алфавит, длина кратна 4, каноничная форма (проверка обратным кодированием).
    private static byte[] Base64(JsonElement obj, string key, int min, int max, bool pinned)
    {
        var value = Str(obj, key);
        // An empty string is allowed only when min is 0, which is the secret value case.
        if (value.Length == 0)
        {
            if (min != 0) throw Refuse("base64");
            return GC.AllocateArray<byte>(0, pinned);
        }
        // The character cap is ceil(max / 3) * 4. Example: MaxCaDer 20480 gives (20482 / 3) * 4 =
        // 27308, so oversize input is refused before decoding.
        if (value.Length % 4 != 0 || value.Length > (max + 2) / 3 * 4) throw Refuse("base64");
        // '=' passes the alphabet test anywhere in the string; a misplaced pad is caught by the
        // decode or round-trip check below.
        if (!value.All(c => c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '+' or '/' or '='))
            throw Refuse("base64");
        var padded = value.EndsWith("==", StringComparison.Ordinal) ? 2 : value.EndsWith('=') ? 1 : 0;
        // The decoded size is predicted from the padding. Example: a 4-character string with no
        // '=' gives 3 bytes, with one '=' gives 2 and with two gives 1.
        var length = value.Length / 4 * 3 - padded;
        if (length < min || length > max) throw Refuse("base64");
        var raw = pinned ? GC.AllocateArray<byte>(length, pinned: true) : new byte[length];
        // Requiring the written count to match and the re-encoding to equal the input refuses any
        // string that decodes but is not in canonical form. The partly filled array is zeroed
        // before the refusal.
        if (!Convert.TryFromBase64String(value, raw, out var written) || written != length ||
            Convert.ToBase64String(raw) != value)
        {
            CryptographicOperations.ZeroMemory(raw);
            throw Refuse("base64");
        }
        return raw;
    }

    private static bool IsValidUtf8(ReadOnlySpan<byte> s) => System.Text.Unicode.Utf8.IsValid(s);

    private static bool Contains(IReadOnlyList<string> list, string? s)
    {
        // Comparison is ordinal, and a null string never equals a listed item, so it gives false.
        foreach (var item in list) if (string.Equals(item, s, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Tickets are 1 to 512 characters, drawn from letters, digits and the symbols - . _ ~ + / =
    /// only.
    /// </summary>
    private static bool IsTicket(string? s) =>
        s is { Length: > 0 and <= MaxTicket } && s.All(c =>
            c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') ||
            c is '-' or '.' or '_' or '~' or '+' or '/' or '=');

    private static bool IsVersion(string? s) =>
        s is { Length: > 0 and <= MaxClientVersion } && s.All(c =>
            c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '.' or '_' or '-' or '+');

    /// <summary>
    /// Only lowercase letters are allowed, so "Bad" fails while "bad_code-1" passes.
    /// </summary>
    private static bool IsWord(string? s, int max) =>
        s is { Length: > 0 } && s.Length <= max && s.All(c =>
            c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '.' or '_' or '-');

    private static bool IsLowerHex64(string? s) =>
        s is { Length: 64 } && s.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    private static bool IsHttpUrl(string? s, int max) =>
        s is not null && s.Length <= max &&
        (s.StartsWith("https://", StringComparison.Ordinal) || s.StartsWith("http://", StringComparison.Ordinal)) &&
        s.All(c => c > ' ' && c < 127);

    private static bool IsSentence(string? s) =>
        s is { Length: > 0 and <= MaxSentence } && IsClean(s);

    private static bool IsClean(string s)
    {
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            // 'and' binds tighter than 'or', so this refuses C0 controls below 0x20 (tab
            // included), DEL and the C1 range 0x7F to 0x9F.
            if (c is < ' ' or >= (char)127 and <= (char)159) return false;
            if (char.IsHighSurrogate(c))
            {
                // A high surrogate must be followed by a low surrogate and the pair is skipped
                // together; a lone low surrogate is refused by the next branch.
                if (i + 1 >= s.Length || !char.IsLowSurrogate(s[i + 1])) return false;
                i++;
            }
            else if (char.IsLowSurrogate(c)) return false;
        }
        return true;
    }

    // Запись в буфер фиксированного размера, без перевыделений.
    private sealed class FixedWriter : IBufferWriter<byte>
    {
        /// <summary>
        /// Bytes are written into the range from _start to _end of _buffer, and _at is the next
        /// free position in that range.
        /// </summary>
        private readonly byte[] _buffer;
        private readonly int _start;
        private readonly int _end;
        private int _at;

        public FixedWriter(byte[] buffer, int start, int end)
        {
            _buffer = buffer;
            _start = start;
            _end = end;
            _at = start;
        }

        public int Written => _at - _start;
        public void Advance(int count)
        {
            // Advancing past the end is refused with "length" instead of growing the buffer, and
            // this is what enforces the frame size limit.
            if (count < 0 || count > _end - _at) throw Refuse("length");
            _at += count;
        }
        public Memory<byte> GetMemory(int sizeHint = 0)
        {
            // A full buffer is refused even when sizeHint is 0. A request whose hint is larger
            // than the remaining room is also refused with "length", even if fewer bytes would
            // actually be written.
            if (_at == _end || sizeHint > _end - _at) throw Refuse("length");
            return _buffer.AsMemory(_at, _end - _at);
        }
        public Span<byte> GetSpan(int sizeHint = 0) => GetMemory(sizeHint).Span;
    }

    /// <summary>
    /// Each refusal carries a short reason string, such as "length", "json" or "field", naming the
    /// check that failed.
    /// </summary>
    private static WebRelayFrameException Refuse(string reason) => new(reason);
}
