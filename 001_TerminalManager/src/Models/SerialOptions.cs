/*
 * Holds serial framing and flow-control settings; the defaults are 8 data bits, no parity and one
 * stop bit.
 */
namespace TerminalManager.Models;

public class SerialOptions
{
    public string Parity { get; set; } = "none";
    public int DataBits { get; set; } = 8;
    public string StopBits { get; set; } = "one";
    public string FlowControl { get; set; } = "none";

    public SerialOptions Clone() => (SerialOptions)MemberwiseClone();
}
