using System.Buffers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Braromex.Pam.Contracts;
using Braromex.Pam.Contracts.Web;
namespace TerminalManager.Services.PamGateway
{
   /// <summary>What ended a web-gateway session, and whether the gateway ended it.</summary>
   public sealed record PamWebEnd(string Reason, string Sentence, bool ByGateway = false);
}
