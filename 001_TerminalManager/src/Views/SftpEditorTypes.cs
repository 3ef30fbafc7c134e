/*
 * Declares the data carried around an SFTP text editor: a file snapshot, a save outcome with a
 * conflict flag, exceptions for text that cannot be encoded or decoded under a named encoding, and
 * a byte counter that bounds undo memory.
 */
using System;
using TerminalManager.Localization;

namespace TerminalManager.Views;

public sealed record SftpEditorFile(byte[] Content, DateTime ModifiedUtc, long Size);

public sealed record SftpEditorSaveResult(bool Saved, bool Conflict, string? Message = null, SftpEditorFile? Updated = null);

public sealed class EditorUnencodableException : Exception
{
    public string Label { get; }
    public int Index { get; }
    public int Length { get; }
    public int CodePoint { get; }

    /// <summary>
    /// Length is the offending character's UTF-16 width, 2 for a code point above U+FFFF (a
    /// surrogate pair) and otherwise 1, so Index and Length select exactly that character.
    /// </summary>
    internal EditorUnencodableException(string text, int index, string label)
        : base(SftpTextEditorWindow.UnencodableText(text, index, label)) {
        Label = label;
        Index = index;
        CodePoint = SftpTextEditorWindow.CodePointAt(text, index);
        Length = CodePoint > 0xFFFF ? 2 : 1;
    }
}

public sealed class EditorDecodeException : Exception
{
    public string Label { get; }

    internal EditorDecodeException(string label)
        : base(LocalizationService.T("Encoding error: {0}", new object[] { SftpTextEditorWindow.EncodingDisplayName(label) })) {
        Label = label;
    }
}

public sealed class EditorUndoBudget
{
    /// <summary>
    /// 128 MiB, since 134217728 = 128 × 1024 × 1024.
    /// </summary>
    public const long DefaultLimitBytes = 134217728L;

    public EditorUndoBudget(long limitBytes = DefaultLimitBytes) {
        LimitBytes = limitBytes;
    }

    public long LimitBytes { get; }

    public long HeldBytes { get; private set; }

    public void Reset() {
        HeldBytes = 0L;
    }

    // True when the new bytes overflow the budget; the count then restarts from them.
    internal bool Admit(long bytes) {
        // With a limit of 100: held 80 plus 30 gives 110 > 100, so held becomes 30 and the call
        // returns true. An empty budget never overflows, so admitting 150 bytes from zero sets
        // held to 150 and returns false.
        if (HeldBytes > 0L && HeldBytes + bytes > LimitBytes) {
            HeldBytes = bytes;
            return true;
        }
        HeldBytes += bytes;
        return false;
    }
}
