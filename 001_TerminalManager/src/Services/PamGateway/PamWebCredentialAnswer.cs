using System.Buffers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
namespace TerminalManager.Services.PamGateway;
/// <summary>The host's answer to a standing prompt: the value, or a refusal with its sentence; held values are
/// zeroed once taken or disposed.</summary>
public sealed class PamWebCredentialAnswer : IDisposable
{
   private byte[]? _value;

   private readonly object _gate = new();

   private PamWebCredentialAnswer(string action, string field, byte[]? value, string? sentence)
   {
      Action = action;
      Field = field;
      _value = value;
      Sentence = sentence;
   }

   internal static PamWebCredentialAnswer Secret(string action, string field, ReadOnlySpan<byte> value)
   {
      // Pinned so the GC cannot move the secret and leave unzeroed copies behind in memory.
      var held = GC.AllocateArray<byte>(value.Length, pinned: true);
      value.CopyTo(held);
      return new(action, field, held, null);
   }
   internal static PamWebCredentialAnswer Refusal(string action, string field, string sentence)
      => new(action, field, null, sentence);
   public string Action { get; }
   public string Field { get; }
   public bool Refused => Sentence != null;
   public string? Sentence { get; }
   /// <summary>The held bytes themselves, not a copy; empty once taken or disposed.</summary>
   internal byte[] HeldBuffer => _value ?? [];
   /// <summary>The text of the held value, once; a refusal or an already-taken one has none.</summary>
   public string TakeText()
   {
      lock (_gate)
      {
         // Taking a second time, or taking from a refusal, throws rather than returning an empty
         // string.
         if (_value == null) throw new InvalidOperationException("There is no credential to take.");
         try
         {
            return Encoding.UTF8.GetString(_value);
         }
         finally
         {
            // Zeroed in finally so the bytes are wiped even if decoding throws; the returned
            // string itself cannot be wiped.
            CryptographicOperations.ZeroMemory(_value);
            _value = null;
         }
      }
   }
   /// <summary>A value is zeroed; a refusal and an already-taken answer drop their reference.</summary>
   public void Dispose()
   {
      // The lock keeps Dispose from zeroing the array while TakeText is decoding it.
      lock (_gate)
      {
         if (_value != null) CryptographicOperations.ZeroMemory(_value);
         _value = null;
      }
   }
   /// <summary>Never shows the value.</summary>
   public override string ToString()
      => $"{nameof(PamWebCredentialAnswer)} {{ {nameof(Action)} = {Action}, {nameof(Field)} = {Field}{(Refused ? ", Refused" : ", Value = ***")} }}";
}
