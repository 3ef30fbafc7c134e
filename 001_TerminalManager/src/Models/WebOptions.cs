/*
 * Holds whether certificate errors are ignored; Clone copies it.
 */
namespace TerminalManager.Models;

public class WebOptions
{
    public bool IgnoreCertErrors { get; set; }

    public WebOptions Clone() => (WebOptions)MemberwiseClone();
}
