/*
 * Holds one send and one receive key each for audio, video and a second video stream, and Dispose
 * overwrites all six arrays with zeros in place rather than replacing them.
 */
using System.Security.Cryptography;

namespace WelbeNo.Core;

public sealed record AppleMediaKeys(
    byte[] AudioSend,
    byte[] AudioReceive,
    byte[] VideoSend,
    byte[] VideoReceive,
    byte[] Video2Send,
    byte[] Video2Receive) : IDisposable
{
    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(AudioSend);
        CryptographicOperations.ZeroMemory(AudioReceive);
        CryptographicOperations.ZeroMemory(VideoSend);
        CryptographicOperations.ZeroMemory(VideoReceive);
        CryptographicOperations.ZeroMemory(Video2Send);
        CryptographicOperations.ZeroMemory(Video2Receive);
    }
}
