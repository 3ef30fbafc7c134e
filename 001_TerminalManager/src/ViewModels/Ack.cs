namespace TerminalManager.ViewModels
{
    /// <summary>An acknowledged move: which kind of row it is about ("cred" for a credential,
    /// anything else for a connection).</summary>
    public struct Ack
    {
        public string entity;
    }
}
