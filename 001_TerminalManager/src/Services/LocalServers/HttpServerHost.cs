using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TerminalManager.Services.LocalServers;

/// <summary>
/// Shares the folder read-only over HTTP/1.1: GET and HEAD of files, and an HTML listing of
/// folders. One connection answers one request.
/// </summary>
public sealed class HttpServerHost(LocalServerOptions options, RootJail jail, Action<LocalServerEvent> onEvent)
    : TcpServerHost(options, LocalServerKind.Http, onEvent)
{
    /// <summary>
    /// One idle timer covers the whole request and response and is never reset.
    /// </summary>
    protected override async Task ServeAsync(TcpClient client)
    {
        string peer = Peer(client);
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(Stopping);
        idle.CancelAfter(LocalServerDefaults.IdleTimeout);
        var stream = client.GetStream();
        var head = new StringBuilder();
        // Reading one byte at a time consumes nothing past the blank line. Each byte is taken as a
        // single char, so non-ASCII targets arrive percent-encoded.
        var buffer = new byte[1];
        // The request head, up to its blank line (at most 16 KiB).
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            // A head past 16384 chars, or a closed connection, ends the connection without a
            // reply.
            if (head.Length > 16384 || await stream.ReadAsync(buffer, idle.Token).ConfigureAwait(false) == 0) return;
            head.Append((char)buffer[0]);
        }
        // For example, "GET /a%20b/ HTTP/1.1" splits into method, target and version. Fewer than
        // three parts gets a 400.
        var requestLine = head.ToString().Split("\r\n")[0].Split(' ');
        if (requestLine.Length < 3)
        {
            await ReplyAsync(stream, 400, "Bad Request", "text/plain", Encoding.ASCII.GetBytes("Bad request\n"), true, idle.Token).ConfigureAwait(false);
            return;
        }
        string method = requestLine[0];
        bool headOnly = method == "HEAD";
        if (method != "GET" && !headOnly)
        {
            await ReplyAsync(stream, 405, "Method Not Allowed", "text/plain", Encoding.ASCII.GetBytes("Only GET and HEAD\n"), headOnly, idle.Token).ConfigureAwait(false);
            return;
        }
        // The query is dropped, and the target is unescaped before the jail resolves it, so an
        // escaped ".." is checked as "..".
        string target = Uri.UnescapeDataString(requestLine[1].Split('?')[0]);
        string full;
        try { full = jail.Resolve(target); }
        catch (UnauthorizedAccessException)
        {
            Raise(LocalServerEventCode.Denied, peer, target);
            await ReplyAsync(stream, 403, "Forbidden", "text/plain", Encoding.ASCII.GetBytes("Forbidden\n"), headOnly, idle.Token).ConfigureAwait(false);
            return;
        }

        if (Directory.Exists(full))
        {
            // A folder without a trailing slash is redirected so relative links in the listing
            // resolve inside it. "/my docs" becomes "/my docs/" with the space escaped as %20.
            if (!target.EndsWith('/'))
            {
                await ReplyAsync(stream, 301, "Moved Permanently", "text/plain", Array.Empty<byte>(), true, idle.Token,
                    "Location: " + Uri.EscapeDataString(target).Replace("%2F", "/", StringComparison.Ordinal) + "/\r\n").ConfigureAwait(false);
                return;
            }
            var page = Listing(target, full);
            Raise(LocalServerEventCode.Listed, peer, target);
            await ReplyAsync(stream, 200, "OK", "text/html; charset=utf-8", page, headOnly, idle.Token).ConfigureAwait(false);
            return;
        }
        // Upload part files answer 404 and are also left out of listings, so they never appear as
        // files.
        if (!File.Exists(full) || UploadPart.IsPart(Path.GetFileName(full)))
        {
            Raise(LocalServerEventCode.NotFound, peer, target);
            await ReplyAsync(stream, 404, "Not Found", "text/plain", Encoding.ASCII.GetBytes("Not found\n"), headOnly, idle.Token).ConfigureAwait(false);
            return;
        }
        // FileShare.Read lets other readers open the file while it is served, but not writers.
        await using var file = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true);
        var header = $"HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nContent-Length: {file.Length}\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(header), idle.Token).ConfigureAwait(false);
        if (!headOnly) await file.CopyToAsync(stream, idle.Token).ConfigureAwait(false);
        // A HEAD request is logged as 0 bytes read.
        Raise(LocalServerEventCode.Read, peer, target, headOnly ? 0 : file.Length);
    }

    /// <summary>
    /// Folders sort before files, then entries sort by name ignoring case. Link targets are
    /// percent-escaped and shown text is HTML-encoded.
    /// </summary>
    private static byte[] Listing(string target, string full)
    {
        var html = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>")
            .Append(WebUtility.HtmlEncode(target)).Append("</title></head><body><h1>").Append(WebUtility.HtmlEncode(target)).Append("</h1><ul>");
        if (target != "/") html.Append("<li><a href=\"../\">../</a></li>");
        var entries = new DirectoryInfo(full).EnumerateFileSystemInfos()
            .Where(e => !UploadPart.IsPart(e.Name))
            .OrderBy(e => e is FileInfo).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            string name = entry.Name + (entry is DirectoryInfo ? "/" : "");
            html.Append("<li><a href=\"").Append(Uri.EscapeDataString(entry.Name)).Append(entry is DirectoryInfo ? "/" : "")
                .Append("\">").Append(WebUtility.HtmlEncode(name)).Append("</a>")
                .Append(entry is FileInfo f ? $" ({f.Length} bytes)" : "").Append("</li>");
        }
        return Encoding.UTF8.GetBytes(html.Append("</ul></body></html>").ToString());
    }

    private static async Task ReplyAsync(Stream stream, int code, string reason, string type, byte[] body, bool headOnly,
        CancellationToken ct, string extraHeaders = "")
    {
        // Every reply says Connection: close, since each connection answers one request.
        var header = $"HTTP/1.1 {code} {reason}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\n{extraHeaders}Connection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(header), ct).ConfigureAwait(false);
        if (!headOnly) await stream.WriteAsync(body, ct).ConfigureAwait(false);
    }
}
