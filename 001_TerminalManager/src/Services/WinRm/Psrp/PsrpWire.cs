using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace TerminalManager.Services.WinRm.Psrp;

/// <summary>
/// The MS-PSRP byte layout: a message (destination, type, runspace-pool id, pipeline id, then the
/// UTF-8 CLIXML with its byte-order mark) and the fragments messages travel in (object id, fragment
/// id, start/end flags and length, big-endian).
/// </summary>
public static class PsrpWire
{
    private const uint DestinationServer = 2;
    /// <summary>
    /// Destination, type, pool id and pipeline id: 4 + 4 + 16 + 16 = 40 bytes.
    /// </summary>
    private const int MessageHeader = 4 + 4 + 16 + 16;
    /// <summary>
    /// Object id, fragment id, flags and blob length: 8 + 8 + 1 + 4 = 21 bytes.
    /// </summary>
    private const int FragmentHeader = 8 + 8 + 1 + 4;
    private const byte StartFlag = 0x1, EndFlag = 0x2;
    private static readonly byte[] Bom = { 0xEF, 0xBB, 0xBF };

    /// <summary>One decoded message.</summary>
    public sealed record Incoming(PsrpMessageType Type, Guid RunspacePoolId, Guid? PipelineId, string Clixml);

    /// <summary>A message to the server.</summary>
    public static byte[] Message(PsrpMessageType type, Guid runspacePool, Guid? pipeline, string clixml)
    {
        byte[] xml = Encoding.UTF8.GetBytes(clixml);
        var message = new byte[MessageHeader + Bom.Length + xml.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(message.AsSpan(0), DestinationServer);
        BinaryPrimitives.WriteUInt32LittleEndian(message.AsSpan(4), (uint)type);
        // Written in Guid.TryWriteBytes order, which Decode reads back with new Guid(span).
        runspacePool.TryWriteBytes(message.AsSpan(8));
        (pipeline ?? Guid.Empty).TryWriteBytes(message.AsSpan(24));
        Bom.CopyTo(message, MessageHeader);
        xml.CopyTo(message, MessageHeader + Bom.Length);
        return message;
    }

    /// <summary>The fragments of one message, each at most <paramref name="maxFragment"/> bytes with its header.</summary>
    public static IEnumerable<byte[]> Fragments(long objectId, byte[] message, int maxFragment)
    {
        // At least one byte per fragment, so a cap below the header size still makes progress.
        int room = Math.Max(1, maxFragment - FragmentHeader);
        long fragmentId = 0;
        int at = 0;
        // With do/while, an empty message still yields one fragment carrying both flags.
        do
        {
            int length = Math.Min(room, message.Length - at);
            var fragment = new byte[FragmentHeader + length];
            BinaryPrimitives.WriteInt64BigEndian(fragment.AsSpan(0), objectId);
            BinaryPrimitives.WriteInt64BigEndian(fragment.AsSpan(8), fragmentId);
            // A 100-byte message with 40 bytes of room gives 40, 40 and 20. The first fragment
            // carries Start and the last carries End.
            fragment[16] = (byte)((at == 0 ? StartFlag : 0) | (at + length == message.Length ? EndFlag : 0));
            BinaryPrimitives.WriteInt32BigEndian(fragment.AsSpan(17), length);
            Array.Copy(message, at, fragment, FragmentHeader, length);
            yield return fragment;
            fragmentId++;
            at += length;
        }
        while (at < message.Length);
    }

    /// <summary>
    /// Joins the fragments of a stream back into messages. Fragments may arrive split across
    /// several feeds; a message larger than the cap, or more unfinished messages than allowed,
    /// ends the session.
    /// </summary>
    public sealed class Defragmenter(long maxMessage, int maxObjects)
    {
        private readonly List<byte> _pending = new();
        private readonly Dictionary<long, (long Next, List<byte> Data)> _objects = new();

        public IEnumerable<Incoming> Feed(byte[] data)
        {
            _pending.AddRange(data);
            var done = new List<Incoming>();
            while (_pending.Count >= FragmentHeader)
            {
                var head = _pending.GetRange(0, FragmentHeader).ToArray();
                long objectId = BinaryPrimitives.ReadInt64BigEndian(head);
                long fragmentId = BinaryPrimitives.ReadInt64BigEndian(head.AsSpan(8));
                byte flags = head[16];
                int length = BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(17));
                // Checked before waiting for the body, so a huge length fails at once instead of
                // buffering without end.
                if (length < 0 || length > maxMessage) throw Malformed();
                // An incomplete fragment stays in _pending for the next feed.
                if (_pending.Count < FragmentHeader + length) break;
                var blob = _pending.GetRange(FragmentHeader, length);
                _pending.RemoveRange(0, FragmentHeader + length);

                if ((flags & StartFlag) != 0)
                {
                    // A start resets that object's buffer, dropping any unfinished message with
                    // the same id.
                    if (fragmentId != 0) throw Malformed();
                    // A new object beyond maxObjects unfinished messages is refused.
                    if (!_objects.ContainsKey(objectId) && _objects.Count >= maxObjects) throw Malformed();
                    _objects[objectId] = (0, new List<byte>());
                }
                // Fragments of an object must come in order, with no gap or repeat.
                if (!_objects.TryGetValue(objectId, out var partial) || partial.Next != fragmentId) throw Malformed();
                partial.Data.AddRange(blob);
                if (partial.Data.Count > maxMessage) throw Malformed();
                _objects[objectId] = (fragmentId + 1, partial.Data);
                if ((flags & EndFlag) == 0) continue;
                _objects.Remove(objectId);
                done.Add(Decode(partial.Data.ToArray()));
            }
            return done;
        }

        private static Incoming Decode(byte[] message)
        {
            if (message.Length < MessageHeader) throw Malformed();
            var type = (PsrpMessageType)BinaryPrimitives.ReadUInt32LittleEndian(message.AsSpan(4));
            var pool = new Guid(message.AsSpan(8, 16));
            var pipeline = new Guid(message.AsSpan(24, 16));
            int xmlAt = MessageHeader;
            // The byte-order mark is optional on receipt.
            if (message.AsSpan(xmlAt).StartsWith(Bom)) xmlAt += Bom.Length;
            // An all-zero pipeline id means a pool-level message and becomes null.
            return new Incoming(type, pool, pipeline == Guid.Empty ? null : pipeline,
                Encoding.UTF8.GetString(message, xmlAt, message.Length - xmlAt));
        }

        private static WinRmException Malformed()
            => new(TerminalManager.Localization.LocalizationService.T("The server sent a malformed message."));
    }
}
