/*
 * Cleans the marks on a copied connection. The system survives only if it was set by hand and is
 * known, unknown icons and colours become null, and every unreadable or unknown-name flag is
 * reset.
 */
namespace TerminalManager.Models;

public static class CopyMarks
{
    public static void Apply(Client copy)
    {
        copy.Os = copy.OsManual ? ConnectionMarks.NormalizeOs(copy.Os) : null;
        if (copy.Os == null)
        {
            copy.OsManual = false;
        }
        copy.Icon = ConnectionMarks.NormalizeIcon(copy.Icon);
        copy.IconColor = ConnectionMarks.NormalizeColor(copy.IconColor);
        copy.IconUnreadable = false;
        copy.OsUnreadable = false;
        copy.IconColorUnreadable = false;
        copy.MarksHoldUnknownNames = false;
    }
}
