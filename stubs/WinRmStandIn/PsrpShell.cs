// Stands in for the PowerShell plugin of a Windows WinRM service: the runspace pool opens at
// once, and each pipeline's first command runs through /bin/sh in the shell's current folder
// ("prompt" answers "PS <folder>> ", and Set-Location or cd moves the folder).
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace WinRmStandIn;

/// <summary>One PowerShell remoting shell: MS-PSRP messages in and out, fragmented on the wire.</summary>
internal sealed class PsrpShell
{
    private const uint SessionCapability = 0x00010002, RunspacePoolState = 0x00021005, CreatePipeline = 0x00021006,
        PipelineOutput = 0x00041004, PipelineState = 0x00041006;

    private readonly Guid _pool;
    private long _objectId;
    private readonly ConcurrentQueue<byte[]> _poolOut = new();
    private readonly ConcurrentDictionary<string, ConcurrentQueue<byte[]>> _pipelineOut = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, bool> _done = new(StringComparer.OrdinalIgnoreCase);
    public readonly SemaphoreSlim Changed = new(0);
    public Process? Running;

    /// <summary>Set-Location (or cd) with one path, bare or in single quotes.</summary>
    private static readonly Regex Move = new(@"^\s*(?:Set-Location|cd)(?:\s+-(?:Literal)?Path)?\s+(?:'((?:[^']|'')*)'|(\S+))\s*$", RegexOptions.IgnoreCase);

    /// <summary>The shell's current folder: where commands run and what the prompt shows.</summary>
    private string _folder = Directory.GetCurrentDirectory();

    /// <summary>Opens the pool the creation fragments describe: its capability and the Opened state are queued.</summary>
    public PsrpShell(byte[] creation)
    {
        _pool = Messages(creation).Select(m => m.Pool).FirstOrDefault();
        Queue(_poolOut, SessionCapability, null, "<Obj RefId=\"0\"><MS><Version N=\"protocolversion\">2.3</Version><Version N=\"PSVersion\">2.0</Version><Version N=\"SerializationVersion\">1.1.0.1</Version></MS></Obj>");
        Queue(_poolOut, RunspacePoolState, null, "<Obj RefId=\"0\"><MS><I32 N=\"RunspaceState\">2</I32></MS></Obj>");
        Changed.Release();
    }

    /// <summary>A pipeline's CREATE_PIPELINE fragment: its first command runs and its output and end are queued.</summary>
    public void Start(string pipelineId, byte[] fragment)
    {
        var message = Messages(fragment).FirstOrDefault(m => m.Type == CreatePipeline);
        var queue = _pipelineOut.GetOrAdd(pipelineId, _ => new ConcurrentQueue<byte[]>());
        string script = XDocument.Parse(message.Xml).Descendants().FirstOrDefault(x => (string?)x.Attribute("N") == "Cmd")?.Value ?? "";
        var pipeline = Guid.Parse(pipelineId);
        _ = Task.Run(async () =>
        {
            string output = "";
            if (script == "prompt") output = "PS " + _folder + "> ";
            else if (Move.Match(script) is { Success: true } move)
            {
                var place = Path.GetFullPath(move.Groups[1].Success ? move.Groups[1].Value.Replace("''", "'") : move.Groups[2].Value, _folder);
                if (Directory.Exists(place)) _folder = place;
                else output = $"Cannot find path '{place}' because it does not exist.\n";
            }
            else
            {
                var info = new ProcessStartInfo("/bin/sh") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = _folder };
                info.ArgumentList.Add("-c");
                info.ArgumentList.Add(script);
                using var process = Process.Start(info)!;
                Running = process;
                output = await process.StandardOutput.ReadToEndAsync() + await process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync();
                Running = null;
            }
            Queue(queue, PipelineOutput, pipeline, "<S>" + System.Security.SecurityElement.Escape(output) + "</S>");
            Queue(queue, PipelineState, pipeline, "<Obj RefId=\"0\"><MS><I32 N=\"PipelineState\">4</I32></MS></Obj>");
            _done[pipelineId] = true;
            Changed.Release();
        });
    }

    /// <summary>What is waiting on the pool (no id) or on a pipeline, and whether that pipeline has ended.</summary>
    public (byte[] Data, bool Done) Take(string? pipelineId)
    {
        var queue = pipelineId is null ? _poolOut : _pipelineOut.GetOrAdd(pipelineId, _ => new ConcurrentQueue<byte[]>());
        var data = new List<byte>();
        while (queue.TryDequeue(out var fragment)) data.AddRange(fragment);
        bool done = pipelineId != null && queue.IsEmpty && _done.TryRemove(pipelineId, out _);
        return (data.ToArray(), done);
    }

    private void Queue(ConcurrentQueue<byte[]> queue, uint type, Guid? pipeline, string xml)
    {
        byte[] body = Encoding.UTF8.GetBytes(xml);
        var message = new byte[40 + 3 + body.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(message, 1); // to the client
        BinaryPrimitives.WriteUInt32LittleEndian(message.AsSpan(4), type);
        _pool.TryWriteBytes(message.AsSpan(8));
        (pipeline ?? Guid.Empty).TryWriteBytes(message.AsSpan(24));
        new byte[] { 0xEF, 0xBB, 0xBF }.CopyTo(message, 40);
        body.CopyTo(message, 43);
        var fragment = new byte[21 + message.Length];
        BinaryPrimitives.WriteInt64BigEndian(fragment, Interlocked.Increment(ref _objectId));
        fragment[16] = 3; // start and end: one fragment
        BinaryPrimitives.WriteInt32BigEndian(fragment.AsSpan(17), message.Length);
        message.CopyTo(fragment, 21);
        queue.Enqueue(fragment);
    }

    /// <summary>The whole messages in a run of fragments (each fragment here carries a whole message or its start).</summary>
    private static IEnumerable<(uint Type, Guid Pool, string Xml)> Messages(byte[] data)
    {
        var list = new List<(uint, Guid, string)>();
        int at = 0;
        var partial = new Dictionary<long, List<byte>>();
        while (at + 21 <= data.Length)
        {
            long id = BinaryPrimitives.ReadInt64BigEndian(data.AsSpan(at));
            byte flags = data[at + 16];
            int length = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(at + 17));
            if (at + 21 + length > data.Length) break;
            if ((flags & 1) != 0) partial[id] = new List<byte>();
            partial[id].AddRange(data.AsSpan(at + 21, length).ToArray());
            at += 21 + length;
            if ((flags & 2) == 0) continue;
            var m = partial[id].ToArray();
            partial.Remove(id);
            int xmlAt = m.AsSpan(40).StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }) ? 43 : 40;
            list.Add((BinaryPrimitives.ReadUInt32LittleEndian(m.AsSpan(4)), new Guid(m.AsSpan(8, 16)), Encoding.UTF8.GetString(m, xmlAt, m.Length - xmlAt)));
        }
        return list;
    }
}
