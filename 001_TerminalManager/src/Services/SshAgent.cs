using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Security;

namespace TerminalManager.Services
{
    /// <summary>
    /// A client for the OpenSSH authentication agent (<c>ssh-agent</c>), which keeps
    /// private keys loaded in memory so Terminal Manager can authenticate without ever
    /// seeing the key material itself. On Windows the agent runs as the
    /// "OpenSSH Authentication Agent" service; keys loaded with
    ///   ssh-add %USERPROFILE%\.ssh\id_ed25519
    /// become available to this client.
    ///
    /// The wire protocol is (draft-miller-ssh-agent), spoken over a Windows named pipe:
    ///   uint32  length
    ///   byte    msg type
    ///   ...     contents
    /// Only the two messages this client needs are implemented: REQUEST_IDENTITIES and
    /// SIGN_REQUEST.
    /// </summary>
    public static class SshAgentClient
    {
        /// <summary>Pipe name of the Microsoft OpenSSH agent.</summary>
        private const string PipeName = "openssh-ssh-agent";

        /// <summary>How long to wait for the agent pipe to accept a connection.</summary>
        private const int ConnectTimeoutMs = 1500;

        // Protocol message numbers.
        private const byte SSH_AGENTC_REQUEST_IDENTITIES = 11;
        private const byte SSH_AGENT_IDENTITIES_ANSWER   = 12;
        private const byte SSH_AGENTC_SIGN_REQUEST       = 13;
        private const byte SSH_AGENT_SIGN_RESPONSE       = 14;

        /// <summary>
        /// SIGN_REQUEST flag: ask for an rsa-sha2-256 signature instead of the legacy
        /// ssh-rsa (SHA-1) one. For RSA keys both signature formats come out of the
        /// same stored key, so this simply selects the format.
        /// </summary>
        public const uint SSH_AGENT_RSA_SHA2_256 = 0x02;

        /// <summary>SIGN_REQUEST flag: ask for an rsa-sha2-512 signature.</summary>
        public const uint SSH_AGENT_RSA_SHA2_512 = 0x04;

        /// <summary>True if an agent is reachable. Never throws.</summary>
        public static bool IsAvailable()
        {
            try
            {
                // The connection is opened and closed at once, so this shows only that the agent
                // was reachable at that moment.
                using var client = new NamedPipeClientStream(
                    ".", PipeName, PipeDirection.InOut);
                // A busy or absent pipe throws once the timeout expires, which the catch below
                // turns into false.
                client.Connect(ConnectTimeoutMs);
                return true;
            }
            catch
            {
                // Nothing there: service stopped, or the pipe is busy.
                return false;
            }
        }

        /// <summary>
        /// The identities loaded in the agent - empty if the agent answers with
        /// anything other than an identity list. Throws if the agent cannot be
        /// reached or sends a malformed answer.
        /// </summary>
        public static List<AgentIdentity> ListIdentities()
        {
            var answer = Transact(new[] { SSH_AGENTC_REQUEST_IDENTITIES });
            var list = new List<AgentIdentity>();

            int pos = 0;
            // Short-circuiting on an empty answer keeps the index in range; pos++ steps past the
            // type byte before the count is read. Any other message type, such as a failure reply,
            // yields an empty list rather than an exception.
            if (answer.Length == 0 || answer[pos++] != SSH_AGENT_IDENTITIES_ANSWER)
                return list;

            uint count = SshWire.ReadUInt32(answer, ref pos);
            // do not trust the count: every entry is at least 8 bytes
            // (two empty strings), so never accept more entries than the data could hold
            if (count > (answer.Length - pos) / 8)
                throw new InvalidOperationException("The SSH agent sent a malformed identity list.");
            // The count check only caps the number of entries; each ReadBytes call still checks
            // its own bounds and throws on a truncated entry.
            for (uint i = 0; i < count; i++)
            {
                byte[] blob = SshWire.ReadBytes(answer, ref pos);
                // Comments are decoded as UTF-8, so invalid bytes come out as replacement
                // characters rather than throwing.
                string comment = SshWire.ReadStringField(answer, ref pos);
                list.Add(new AgentIdentity(blob, comment));
            }
            return list;
        }

        /// <summary>
        /// Sign <paramref name="data"/> with the key whose public blob is
        /// <paramref name="keyBlob"/>. <paramref name="flags"/> are the
        /// SSH_AGENT_RSA_SHA2_* bits for RSA keys (0 otherwise).
        /// </summary>
        public static byte[] Sign(byte[] keyBlob, byte[] data, uint flags)
        {
            using var payload = new MemoryStream();
            payload.WriteByte(SSH_AGENTC_SIGN_REQUEST);
            // The order is fixed by the protocol: key blob, then data, then flags.
            SshWire.WriteBytes(payload, keyBlob);
            SshWire.WriteBytes(payload, data);
            SshWire.WriteUInt32(payload, flags);

            var answer = Transact(payload.ToArray());
            int pos = 0;
            // Any reply other than SIGN_RESPONSE throws, including an empty one.
            if (answer.Length == 0 || answer[pos++] != SSH_AGENT_SIGN_RESPONSE)
                throw new InvalidOperationException("The SSH agent refused to sign the authentication request.");
            // Only the first string of the response is returned; any bytes after it are ignored.
            return SshWire.ReadBytes(answer, ref pos);
        }

        /// <summary>Send one request, read one response.</summary>
        private static byte[] Transact(byte[] payload)
        {
            // Every request opens and disposes its own connection, so no state carries over
            // between calls.
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);
            pipe.Connect(ConnectTimeoutMs);

            var request = new byte[4 + payload.Length];
            // The length prefix counts only the payload, not its own 4 bytes; REQUEST_IDENTITIES
            // goes out as 00 00 00 01 0B, 5 bytes in all.
            SshWire.WriteUInt32BE(request, 0, (uint)payload.Length);
            Buffer.BlockCopy(payload, 0, request, 4, payload.Length);
            pipe.Write(request, 0, request.Length);
            pipe.Flush();

            // The length arrives as uint and is cast to int, so a value of 0x80000000 or more
            // becomes negative (0x80000000 gives -2147483648); the check below rejects those as
            // well as anything over 512 KiB.
            int length = (int)SshWire.ReadUInt32BE(ReadExactly(pipe, 4), 0);
            // an agent never needs a response bigger than a key; this also stops a
            // broken peer from making us allocate an arbitrary buffer
            if (length < 0 || length > 512 * 1024)
                throw new InvalidOperationException("The SSH agent returned an invalid response.");
            // A zero length returns an empty array without reading, which ListIdentities treats as
            // an empty list and Sign treats as a refusal.
            return ReadExactly(pipe, length);
        }

        /// <summary>
        /// Named pipes are blocking streams whose Read may return fewer bytes than
        /// asked for, so loop until the buffer is complete.
        /// </summary>
        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int r = stream.Read(buffer, read, count - read);
                // A return of 0 means the agent closed the pipe, so a short response ends in an
                // exception instead of a partly filled buffer.
                if (r <= 0)
                    throw new EndOfStreamException("The SSH agent closed the connection unexpectedly.");
                read += r;
            }
            return buffer;
        }

        /// <summary>One loaded key as the agent reported it.</summary>
        public sealed record AgentIdentity(byte[] KeyBlob, string Comment)
        {
            /// <summary>The key's algorithm, from the start of its public blob.</summary>
            public string KeyType => SshWire.ReadString(KeyBlob, 0, out _);
        }
    }

    /// <summary>
    /// Minimal SSH wire-format encoding for the agent protocol: uint32 big-endian
    /// values and SSH strings (uint32 length + bytes).
    /// </summary>
    internal static class SshWire
    {
        /// <summary>
        /// The first byte is the most significant: 00 00 01 00 reads as 256.
        /// </summary>
        public static uint ReadUInt32BE(byte[] buf, int offset) =>
            ((uint)buf[offset] << 24) | ((uint)buf[offset + 1] << 16) |
            ((uint)buf[offset + 2] << 8) | buf[offset + 3];

        public static void WriteUInt32BE(byte[] buf, int offset, uint value)
        {
            buf[offset] = (byte)(value >> 24);
            buf[offset + 1] = (byte)(value >> 16);
            buf[offset + 2] = (byte)(value >> 8);
            buf[offset + 3] = (byte)value;
        }

        public static uint ReadUInt32(byte[] buf, ref int pos)
        {
            // Comparing against buf.Length - 4 avoids overflow in pos + 4; for a buffer shorter
            // than 4 bytes the bound is negative, so every pos throws.
            if (pos < 0 || pos > buf.Length - 4)
                throw new InvalidOperationException("The SSH agent sent a malformed response.");
            uint v = ReadUInt32BE(buf, pos);
            pos += 4;
            return v;
        }

        /// <summary>An SSH string: uint32 length followed by that many bytes.</summary>
        public static byte[] ReadBytes(byte[] buf, ref int pos)
        {
            uint len = ReadUInt32(buf, ref pos);
            // The ReadUInt32 call has already kept pos within the buffer, so buf.Length - pos is
            // never negative, and comparing it with the uint length widens both to long without
            // overflow. With a 10-byte buffer, pos 4 and a length of 7, only 6 bytes remain, so
            // this throws.
            if (pos > buf.Length || len > buf.Length - pos)
                throw new InvalidOperationException("The SSH agent sent a malformed response.");
            var value = new byte[len];
            Buffer.BlockCopy(buf, pos, value, 0, (int)len);
            pos += (int)len;
            return value;
        }

        /// <summary>An SSH string read as UTF-8.</summary>
        public static string ReadStringField(byte[] buf, ref int pos) =>
            System.Text.Encoding.UTF8.GetString(ReadBytes(buf, ref pos));

        /// <summary>
        /// One SSH string from a fixed offset. <paramref name="next"/> is the offset
        /// just past it.
        /// </summary>
        public static string ReadString(byte[] buf, int offset, out int next)
        {
            int pos = offset;
            string value = ReadStringField(buf, ref pos);
            next = pos;
            return value;
        }

        public static void WriteUInt32(Stream s, uint value)
        {
            Span<byte> b = stackalloc byte[4];
            b[0] = (byte)(value >> 24);
            b[1] = (byte)(value >> 16);
            b[2] = (byte)(value >> 8);
            b[3] = (byte)value;
            s.Write(b);
        }

        public static void WriteBytes(Stream s, byte[] data)
        {
            WriteUInt32(s, (uint)data.Length);
            s.Write(data, 0, data.Length);
        }
    }

    /// <summary>
    /// A <see cref="IPrivateKeySource"/> that signs with the OpenSSH agent's copy of
    /// the key instead of reading a key file. Each entry of
    /// <see cref="HostKeyAlgorithms"/> carries the algorithm name and the agent's
    /// public blob, and signs through the agent pipe.
    /// </summary>
    public sealed class SshAgentKeySource : IPrivateKeySource
    {
        public SshAgentKeySource(SshAgentClient.AgentIdentity identity)
        {
            HostKeyAlgorithms = BuildAlgorithms(identity.KeyBlob);
        }

        public IReadOnlyCollection<HostAlgorithm> HostKeyAlgorithms { get; }

        /// <summary>
        /// The algorithms this key can authenticate as, most-preferred first. RSA keys
        /// are offered as rsa-sha2-512/256 (SHA-2) only, never legacy ssh-rsa. Other
        /// key types use their own type name as the single algorithm.
        /// </summary>
        private static List<HostAlgorithm> BuildAlgorithms(byte[] keyBlob)
        {
            // A blob too short for its type string throws here, so construction fails for such an
            // identity.
            string type = SshWire.ReadString(keyBlob, 0, out _);
            var list = new List<HostAlgorithm>();
            // The SHA-2 entries are added in preference order, 512 before 256. No entry uses flags
            // 0 for RSA, so an ssh-rsa (SHA-1) signature is never requested.
            if (type == "ssh-rsa")
            {
                list.Add(new AgentHostAlgorithm("rsa-sha2-512", keyBlob,
                    SshAgentClient.SSH_AGENT_RSA_SHA2_512));
                list.Add(new AgentHostAlgorithm("rsa-sha2-256", keyBlob,
                    SshAgentClient.SSH_AGENT_RSA_SHA2_256));
            }
            else
            {
                // The RSA flags have no meaning for other key types, so 0 is passed.
                list.Add(new AgentHostAlgorithm(type, keyBlob, 0));
            }
            return list;
        }
    }

    /// <summary>
    /// One host-key algorithm backed by the agent. Its data is the agent's public
    /// key blob; signing is done by the agent. Verification is not supported and
    /// always reports false.
    /// </summary>
    internal sealed class AgentHostAlgorithm : HostAlgorithm
    {
        private readonly byte[] _keyBlob;
        private readonly uint _signFlags;

        public AgentHostAlgorithm(string name, byte[] keyBlob, uint signFlags)
            : base(name)
        {
            _keyBlob = keyBlob;
            _signFlags = signFlags;
        }

        public override byte[] Data => _keyBlob;

        public override byte[] Sign(byte[] data) =>
            SshAgentClient.Sign(_keyBlob, data, _signFlags);

        public override bool VerifySignature(byte[] data, byte[] signature) => false;
    }

    /// <summary>
    /// Helpers that run SshNet commands and, when a command fails, make sure the
    /// command's internal completion task is observed so a faulted task is never
    /// left unobserved.
    /// </summary>
    internal static class SshCommandFaults
    {
        /// <summary>
        /// The command's private completion source. There is no public handle to it,
        /// so the field is looked up once by reflection. If the field is not found
        /// the cache is null and observation simply does nothing.
        /// </summary>
        private static readonly System.Reflection.FieldInfo UnreturnedTask =
            typeof(Renci.SshNet.SshCommand).GetField(
                "_tcs", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        /// <summary>
        /// Attach a continuation that observes the exception of the command's task
        /// if it faults. The continuation runs on the default scheduler.
        /// </summary>
        internal static void ObserveUnreturnedTask(Renci.SshNet.SshCommand command)
        {
            // The options leave the continuation running only when the task faults, and reading
            // t.Exception marks that exception as observed, so the runtime does not raise
            // UnobservedTaskException for it. If the field is missing or holds another type,
            // nothing is attached.
            if (UnreturnedTask?.GetValue(command) is System.Threading.Tasks.TaskCompletionSource<object> tcs)
                _ = tcs.Task.ContinueWith(
                    static t => t.Exception,
                    System.Threading.CancellationToken.None,
                    System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously
                        | System.Threading.Tasks.TaskContinuationOptions.NotOnCanceled
                        | System.Threading.Tasks.TaskContinuationOptions.NotOnRanToCompletion,
                    System.Threading.Tasks.TaskScheduler.Default);
        }

        /// <summary>
        /// Execute the command and return its result. On failure the command's task
        /// is observed and the exception is rethrown unchanged.
        /// </summary>
        internal static string ExecuteObserved(this Renci.SshNet.SshCommand command)
        {
            try
            {
                return command.Execute();
            }
            catch (System.Exception)
            {
                // The task is observed before rethrowing; the bare throw keeps the original
                // exception and its stack trace.
                ObserveUnreturnedTask(command);
                throw;
            }
        }

        /// <summary>
        /// Create and execute a command. Returns the command (caller disposes);
        /// on failure the command's task is observed, the command is disposed and
        /// the exception is rethrown.
        /// </summary>
        internal static Renci.SshNet.SshCommand RunCommandObserved(this Renci.SshNet.SshClient client, string commandText)
        {
            var command = client.CreateCommand(commandText);
            try
            {
                command.Execute();
                return command;
            }
            catch (System.Exception)
            {
                ObserveUnreturnedTask(command);
                // On failure the caller never receives the command, so it is disposed here. On
                // success ownership passes to the caller.
                command.Dispose();
                throw;
            }
        }
    }
}
