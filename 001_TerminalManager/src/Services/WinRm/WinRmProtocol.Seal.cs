using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Net.Security;
using System.Text;

namespace TerminalManager.Services.WinRm;

public sealed partial class WinRmProtocol
{
  // The request body: the mirror of Unseal. The SOAP envelope is signed and sealed with the
  // NTLM session key and wrapped in the same two-part multipart/encrypted form.
  internal byte[] Seal(byte[] soap)
  {
    ArrayBufferWriter<byte> wrapped = new();
    NegotiateAuthenticationStatusCode status = _auth.Wrap(soap, wrapped, requestEncryption: true, out bool encrypted);
    if (status != NegotiateAuthenticationStatusCode.Completed || !encrypted)
      throw new WinRmException(TerminalManager.Localization.LocalizationService.T("The request could not be encrypted ({0}).", status));

    byte[] head = Encoding.ASCII.GetBytes(
      "--" + EncryptedBoundary + "\r\n" +
      "\tContent-Type: application/HTTP-SPNEGO-session-encrypted\r\n" +
      "\tOriginalContent: type=application/soap+xml;charset=UTF-8;Length=" + soap.Length + "\r\n" +
      "--" + EncryptedBoundary + "\r\n" +
      "\tContent-Type: application/octet-stream\r\n");
    byte[] tail = Encoding.ASCII.GetBytes("--" + EncryptedBoundary + "--\r\n");
    ReadOnlySpan<byte> sealedBytes = wrapped.WrittenSpan;

    byte[] body = new byte[head.Length + 4 + sealedBytes.Length + tail.Length];
    head.CopyTo(body, 0);
    BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(head.Length), NtlmSignatureLength);
    sealedBytes.CopyTo(body.AsSpan(head.Length + 4));
    tail.CopyTo(body, head.Length + 4 + sealedBytes.Length);
    return body;
  }
}
