/*
 * Pairs a command's assessed risk level with the reason behind it.
 */
namespace TerminalManager.Services.Ai;

public sealed record CommandRiskAssessment(CommandRiskLevel Level, string Reason);
