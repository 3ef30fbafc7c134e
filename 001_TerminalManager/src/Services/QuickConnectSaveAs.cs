using TerminalManager.Models;

namespace TerminalManager.Services;

/// <summary>
/// Quick connect's "Save as": whether a tab offers it, and the draft client the
/// save-connection window is prefilled with.
/// </summary>
public static class QuickConnectSaveAs
{
	/// <summary>
	/// Whether <paramref name="tabClientId"/>'s tab is one the operator can save as:
	/// a session-only entry (negative id) that is among the quick-connect ids.
	/// </summary>
	public static bool Offers(int tabClientId, IReadOnlySet<int> quickConnectIds) =>
		tabClientId < 0 && quickConnectIds.Contains(tabClientId);

	/// <summary>
	/// The draft client: same host and port, sftp saved as ssh, no identity, no folder.
	/// The typed username and password win over the session's.
	/// </summary>
	public static Client Draft(Client session, string typedUsername, string typedPassword)
	{
		// The trimmed host doubles as the default name.
		var host = (session.Host ?? "").Trim();
		// Sftp is saved as ssh, and an empty type defaults to ssh.
		var type = string.Equals(session.Type, "sftp", StringComparison.OrdinalIgnoreCase)
			? "ssh" : session.Type;
		return new()
		{
			Id = 0, Uid = "", Name = host,
			Type = string.IsNullOrWhiteSpace(type) ? "ssh" : type,
			Host = host, Port = session.Port,
			Username = string.IsNullOrWhiteSpace(typedUsername)
				? session.Username ?? "" : typedUsername.Trim(),
			Password = string.IsNullOrEmpty(typedPassword) ? session.Password : typedPassword,
			Group = null,
		};
	}
}
