namespace ZaltaRix.Rdp;

/// <summary>One window of a RemoteApp session.</summary>
public sealed class RenlaNiaWindow
{
    public uint Id { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int W { get; set; }
    public int H { get; set; }
    public bool Visible { get; set; }
    public string Title { get; set; } = "";
}
