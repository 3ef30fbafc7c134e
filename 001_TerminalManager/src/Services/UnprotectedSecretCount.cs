namespace TerminalManager.Services;

/// <summary>
/// How many password records here are stored without master-password protection.
/// </summary>
public static class UnprotectedSecretCount
{
    public const string Sentence =
        "{0} password in this database is stored without master-password protection."
        + "|{0} passwords in this database are stored without master-password protection.";

    public static int OfSurvey(LocalMoveReport survey)
    {
        ArgumentNullException.ThrowIfNull(survey);
        // Every category in the survey counts, including those named Foreign and Bad.
        return survey.Plain + survey.Own + survey.Foreign + survey.Bad;
    }

    public static int OfCloud(CloudSecretCells cells)
    {
        ArgumentNullException.ThrowIfNull(cells);
        // Cells that were not served are counted too.
        return cells.Cells.Count + cells.NotServed.Count;
    }

    /// <returns><c>null</c> when the count is not known — a survey that yields nothing, or a failure to look.</returns>
    public static int? Of(DatabaseService db)
    {
        ArgumentNullException.ThrowIfNull(db);
        try
        {
            // A survey that yields null means the count is not known, not zero.
            return db.IsBraromexCloud
                ? OfCloud(db.GetCloudSecretCells())
                : VaultService.SurveyOwnSecrets(db) is { } report ? OfSurvey(report) : null;
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, never its message.
            AppLog.Write("vault", "the passwords without a master password could not be counted: " + ex.GetType().Name);
            return null;
        }
    }
}
