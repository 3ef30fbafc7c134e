using System.Text.Json;
using System.Text.Json.Serialization;
using Anthropic;
using Google.GenAI;
using Microsoft.Extensions.AI;
using OpenAI;
using OpenAI.Chat;

namespace TerminalManager.Services.Ai
{
    /// <summary>
    /// Context about the target host and connection handed to the AI agent.
    /// </summary>
    public sealed record AgentContext(
        string Host,
        int Port,
        string Username,
        string ConnectionName,
        string Notes,
        string Tags,
        string UiLanguage,
        // The target terminal is a PowerShell shell.
        bool PowerShell = false);

}
