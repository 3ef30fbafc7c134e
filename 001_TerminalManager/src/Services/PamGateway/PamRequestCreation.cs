using System;
using System.Text.Json.Serialization;

namespace TerminalManager.Services.PamGateway;

/// <summary>
/// Тело POST <c>/api/v1/requests</c> — создание заявки на PAM-доступ.
/// Поля зеркалят <c>PamCreateRequestBody</c> на gateway.
/// </summary>
internal sealed record PamCreateRequestBody(
    Guid Server,
    Guid Account,
    string Reason,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? DurationMinutes,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? StartAt,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Ticket,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? Extends);

/// <summary>
/// Окно выдачи grant'а. <c>StartsAt</c> и <c>EndsAt</c> вычисляются
/// gateway'ем (на auto/manual — <c>[Now+3s; Now+duration]</c>; на scheduled —
/// <c>[Start−leadTime; End]</c>). Клиент получает их в ответе POST.
/// </summary>
public sealed record PamGrantWindow(DateTimeOffset StartsAt, DateTimeOffset EndsAt);

/// <summary>
/// Ответ POST /api/v1/requests. Используется в `pam request new` —
/// печатает <c>Number</c> и <c>id</c> для последующего Review-шага
/// и в JSON-режиме отдаёт всё тело. <c>Grant</c> — окно
/// <c>[StartsAt, EndsAt]</c>, в печать пользователю.
/// </summary>
public sealed record PamCreatedRequest(
    Guid Id,
    long Number,
    string State,
    DateTimeOffset ExpiresAt,
    int? Quorum = null,
    PamGrantWindow? Grant = null);

/// <summary>
/// Элемент массива <c>approvals[]</c> в PamRequestSnapshot.
/// </summary>
public sealed record PamReview(
    string Decision,
    DateTimeOffset At,
    string Reviewer,
    string? Comment = null,
    int? ProposedMinutes = null);
