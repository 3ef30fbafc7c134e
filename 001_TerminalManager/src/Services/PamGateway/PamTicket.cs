using System.Text;
using System.Text.Json.Serialization;

namespace TerminalManager.Services.PamGateway;

/// <summary>
/// PAM-протокол + расширения (additive).
/// Продукт отдаёт JSON в формате PamJson (camelCase). Расширения — новые необязательные поля
/// в конце списка параметров, базовые поля неизменны.
/// </summary>
public sealed record PamTicket(
    string Ticket,
    DateTimeOffset ExpiresAt,
    string SshHost,
    int SshPort,
    string SshUser,
    string HostKeyFingerprint,
    string? Files = null,
    bool? Terminal = null,
    string? Notice = null,
    // --- PAM-расширение 1.1 (аддитивно) ---
    string? RdpHost = null,
    int? RdpPort = null,
    string? RdpUser = null,
    string? GatewayRdpCertFingerprint = null,
    // --- PAM-расширение 1.1.2 (аддитивно) ---
    string? Clipboard = null,
    IReadOnlyList<string>? Devices = null,
    // --- PAM-расширение 1.1.3 (аддитивно) ---
    PamTicketApp? App = null
)
{
    // Сам тикет в ToString/лог не попадает.
    private bool PrintMembers(StringBuilder builder)
    {
        // Overrides the record's generated member list so ToString never includes the pass secret.
        // Returning true tells the record to close the braces after these members. Notice is not
        // printed here. Every new field must be appended by hand or it stays out of the text form.
        builder.Append("Ticket = ***, ExpiresAt = ").Append(ExpiresAt)
            .Append(", App = ").Append(App)
            .Append(", SshHost = ").Append(SshHost)
            .Append(", SshPort = ").Append(SshPort)
            .Append(", SshUser = ").Append(SshUser)
            .Append(", HostKeyFingerprint = ").Append(HostKeyFingerprint)
            .Append(", Files = ").Append(Files)
            .Append(", Terminal = ").Append(Terminal)
            .Append(", RdpHost = ").Append(RdpHost)
            .Append(", RdpPort = ").Append(RdpPort)
            .Append(", RdpUser = ").Append(RdpUser)
            .Append(", GatewayRdpCertFingerprint = ").Append(GatewayRdpCertFingerprint)
            .Append(", Clipboard = ").Append(Clipboard)
            .Append(", Devices = ").Append(Devices == null ? "null" : string.Join(",", Devices));
        // Devices is joined so its items show. Appending the list directly would print only the
        // collection type name. An empty list prints as nothing, and a missing one prints as
        // "null".
        return true;
    }
}

/// <summary>
/// Описание приложения для режима app (PAM-расширение 1.1.3).
/// App=null ⇒ рабочий стол (режим десктоп) без изменений.
/// </summary>
/// <param name="Name">Логическое имя приложения (из каталога PAM), для заголовка/лога.</param>
/// <param name="Kind">«auto» | «file» | «exe».</param>
/// <param name="Mode">«file» (запуск файла/ассоциация) | «exe» (прямой процесс); null у «auto».</param>
public sealed record PamTicketApp(string? Name = null, string? Kind = null, string? Mode = null);

/// <summary>
/// PAM-расширение db (аддитивно): разовый пропуск к ресурсу-БД.
/// ssh/rdp/app-тикеты этим форму не меняют.
/// </summary>
public sealed record PamDbPass(
    Guid Id,
    string Ticket,
    DateTimeOffset ExpiresAt,
    DateTimeOffset ValidUntil,
    string Kind,
    string DbHost,
    int DbPort,
    string DbUser,
    string Database,
    string GatewayCertSpkiSha256,
    string TdsEncryption,
    string? Notice,
    int MaxConnections
)
{
    // Сам тикет в ToString/лог не попадает.
    private bool PrintMembers(StringBuilder builder)
    {
        // Same rule as PamTicket: the ticket is masked and every other member is listed by hand.
        // Notice is left out here too. A field added to the record appears in ToString only once
        // it is added to this chain.
        builder.Append("Id = ").Append(Id)
            .Append(", Ticket = ***, ExpiresAt = ").Append(ExpiresAt)
            .Append(", ValidUntil = ").Append(ValidUntil)
            .Append(", Kind = ").Append(Kind)
            .Append(", DbHost = ").Append(DbHost)
            .Append(", DbPort = ").Append(DbPort)
            .Append(", DbUser = ").Append(DbUser)
            .Append(", Database = ").Append(Database)
            .Append(", GatewayCertSpkiSha256 = ").Append(GatewayCertSpkiSha256)
            .Append(", TdsEncryption = ").Append(TdsEncryption)
            .Append(", MaxConnections = ").Append(MaxConnections);
        return true;
    }
}

/// <summary>
/// Both fields have defaults so a notice can be built without arguments. Either field may be null
/// after reading the end message, so callers must check before use.
/// </summary>
public sealed record PamTicketEnd(
    // Продукт шлёт для end null-поля — ДОЛЖНЫ быть nullable-десериализуемы.
    string? State = null,
    string? Reason = null
);
