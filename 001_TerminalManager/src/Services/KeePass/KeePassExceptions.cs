/*
 * All KeePass read failures share one abstract base derived from InvalidOperationException, so a
 * caller can catch every one of them with a single handler.
 */
namespace TerminalManager.Services.KeePass;

internal abstract class KeePassException : System.InvalidOperationException
{
    protected KeePassException(string message) : base(message)
    {
    }
}

/// <summary>
/// Raised by the CSV readers when a quoted value is left open or the expected header columns are
/// absent.
/// </summary>
internal sealed class KeePassFormatException : KeePassException
{
    public KeePassFormatException(string message) : base(message)
    {
    }
}

internal sealed class KeePassWrongKeyException : KeePassException
{
    public KeePassWrongKeyException() : base("Wrong password or key file.")
    {
    }
}

internal sealed class KeePassUnsupportedException : KeePassException
{
    public string What { get; }

    public KeePassUnsupportedException(string what)
        : base("This database uses a cipher or key derivation FenneNex cannot read (" + what + ").")
    {
        What = what;
    }
}

internal sealed class KeePassKdfLimitsException : KeePassException
{
    public KeePassKdfLimitsException(string message) : base(message)
    {
    }
}
