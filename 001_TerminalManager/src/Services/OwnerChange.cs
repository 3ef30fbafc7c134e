namespace TerminalManager.Services
{
    /// <summary>
    /// Whether a new Owner choice differs from the current one.
    /// </summary>
    public static class OwnerChange
    {
        /// <summary>
        /// Worth acting on, plus the choice to show.  A positive id equal to
        /// the current one changes nothing, and an id of 0 or none changes
        /// nothing.  A present different positive id changes it; a negative
        /// id changes it unless there was no current person and the name
        /// stands unchanged.
        /// </summary>
        public static (bool Changed, int Chosen) Compute(int? currentId, string? currentName, int? newId, string? newName)
        {
            // A missing or non-positive current id counts as 0, meaning no current person.
            var current = currentId is > 0 ? currentId.Value : 0;
            var chosen = newId ?? 0;
            var sameName = string.Equals(newName ?? "", currentName ?? "", System.StringComparison.Ordinal);
            // Positive: changed only if it differs from current (3 against 3 is no change). Zero:
            // never a change. Negative: a change unless there was no current and the name is the
            // same.
            if (chosen > 0 ? chosen == current : chosen >= 0 || (current == 0 && sameName))
                return (false, 0);
            return (true, chosen);
        }
    }
}
