using System.Net.ServerSentEvents;

namespace TerminalManager.Services.Ai;

/// <summary>
/// Reads a server-sent-event body one event at a time, giving each event's data lines joined by
/// newlines, and null at the end of the body.
/// </summary>
internal sealed class SseEventReader
{
    private readonly Stream _stream;
    private IAsyncEnumerator<SseItem<string>>? _events;
    private bool _sawEvent;

    public SseEventReader(Stream stream) => _stream = stream;

    /// <summary>True once the body has ended without carrying a single event.</summary>
    public bool BodyHadNoEvents { get; private set; }

    public async Task<string?> ReadEventAsync(CancellationToken ct)
    {
        _events ??= SseParser.Create(_stream).EnumerateAsync(ct).GetAsyncEnumerator(ct);
        if (await _events.MoveNextAsync().ConfigureAwait(false))
        {
            _sawEvent = true;
            return _events.Current.Data;
        }
        BodyHadNoEvents = !_sawEvent;
        return null;
    }
}
