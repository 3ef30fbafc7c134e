namespace TerminalManager.Models;

/// <summary>
/// Правило доступа: scope = "connections" или "credentials", path — группа с нормализованными
/// разделителями, "*" — всё (пустой path — общий раздел первого уровня).
/// </summary>
public class AccessPermission
{
    /// <summary>"connections" (группа подключений) или "credentials" (папка учётных записей).</summary>
    public string Scope { get; set; } = "connections";

    /// <summary>Группа/папка с нормализованными разделителями; "*" — весь scope, "" — общий раздел.</summary>
    public string Path { get; set; } = "*";
    /// <summary>
    /// HasPathPermission only applies CanEdit and CanRevealPasswords when CanView is also set on
    /// the same rule.
    /// </summary>
    public bool CanView { get; set; }
    public bool CanEdit { get; set; }
    public bool CanRevealPasswords { get; set; }
}
