/*
 * Immutable record grouping the first server message's type and body length, rectangle details and
 * initial pixel bytes.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Channels;

namespace WelbeNo.Core;

/// <summary>
/// Record equality compares InitialPixels by array reference, so equal pixel contents in different
/// arrays are unequal.
/// </summary>
public sealed record FramebufferStartResult(
    byte FirstServerMessageType,
    int FirstRecordBodyLength,
    ushort RectangleCount,
    int FirstRectangleEncoding,
    ushort FirstRectangleWidth,
    ushort FirstRectangleHeight,
    byte[] InitialPixels);
