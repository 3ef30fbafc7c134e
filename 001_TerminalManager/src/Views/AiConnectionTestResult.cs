using System.ClientModel;
using System.Net;
using System.Text;
using System.Text.Json;
using TerminalManager.Services.Ai;

namespace TerminalManager.Views;

/// <summary>
/// The outcome of the "Check" button of the AI key dialog: whether the provider answered the test
/// message, what it said, and on failure a plain summary with the HTTP status, the provider's error
/// type and parameter, and the technical details, all with secrets hidden.
/// </summary>
internal sealed class AiConnectionTestResult
{
    private AiConnectionTestResult(bool success, string provider, string model, string response, string summary,
        string technicalDetails, string? httpStatus, string? accountStatus, string? errorType, string? parameter)
    {
        Success = success;
        Provider = provider;
        Model = model;
        Response = response;
        Summary = summary;
        TechnicalDetails = technicalDetails;
        HttpStatus = httpStatus;
        AccountStatus = accountStatus;
        ErrorType = errorType;
        Parameter = parameter;
    }

    public bool Success { get; }
    public string Provider { get; }
    public string Model { get; }
    public string Response { get; }
    public string Summary { get; }
    public string TechnicalDetails { get; }
    public string? HttpStatus { get; }
    public string? AccountStatus { get; }
    public string? ErrorType { get; }
    public string? Parameter { get; }

    /// <summary>
    /// The response is redacted before being cut to one line of 500 characters; balanceText becomes
    /// the account status.
    /// </summary>
    public static AiConnectionTestResult Passed(string provider, string model, string response, string? balanceText) =>
        new(true, provider, model, AiTerminalAgent.OneLine(Redact(response), 500),
            "The provider answered the test message.", "", null, balanceText, null, null);

    public static AiConnectionTestResult Failed(string provider, string model, Exception exception)
    {
        // Only one level of AggregateException is unwrapped for the summary. Details still gets
        // the original exception, so the wrapper also appears there.
        var ex = exception is AggregateException { InnerException: { } inner } ? inner : exception;
        // A ClientResultException status of 0 or less counts as no status, so the summary then
        // comes from the exception type.
        int? status = ex switch
        {
            ClientResultException c when c.Status > 0 => c.Status,
            HttpRequestException { StatusCode: { } httpCode } => (int)httpCode,
            _ => null
        };
        string? errorType = null, parameter = null, code = null, providerMessage = null;
        // Only a ClientResultException carries a response body to read; every other failure leaves
        // the error fields null.
        if (ex is ClientResultException result && result.GetRawResponse()?.Content is { } content)
            ReadError(content.ToString(), ref errorType, ref parameter, ref code, ref providerMessage);
        // The specific codes must come before the >= 500 and >= 400 ranges. A status below 400, or
        // none at all, falls through to the exception-type checks.
        string summary = status switch
        {
            401 => "The provider rejected the API key.",
            402 => "The account has no credit left for this request.",
            403 => "The key is not allowed to use this model or endpoint.",
            404 => "The model or endpoint was not found. Check the model name and the Base URL.",
            408 => "The provider did not answer in time.",
            429 => "The rate limit or quota of the account was reached.",
            >= 500 => "The provider reported a server error. Try again later.",
            >= 400 => "The provider refused the request.",
            _ => ex switch
            {
                TaskCanceledException or OperationCanceledException or TimeoutException => "The provider did not answer in time.",
                _ when Chain(ex).Any(e => e is HttpRequestException or System.Net.Sockets.SocketException) =>
                    "The provider could not be reached. Check the network and the Base URL.",
                InvalidOperationException => Redact(ex.Message),
                _ => "The check failed."
            }
        };
        // The provider's own message is appended redacted and flattened to one line of at most 300
        // characters.
        if (providerMessage is not null) summary += " " + AiTerminalAgent.OneLine(Redact(providerMessage), 300);
        string? account = code is "insufficient_quota" or "billing_hard_limit_reached" or "insufficient_balance"
            ? "Quota or balance exhausted" : null;
        // For example, 429 gives "429 TooManyRequests". A code with no HttpStatusCode name, such
        // as 599, stays a bare number.
        string? httpStatus = status is { } s
            ? s + (Enum.IsDefined(typeof(HttpStatusCode), s) ? " " + (HttpStatusCode)s : "")
            : null;
        return new(false, provider, model, "", summary, Details(exception), httpStatus, account, errorType, parameter);
    }

    /// <summary>Everything the dialog shows, as text to paste into a support request.</summary>
    public string CopyText()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Provider: {Provider}");
        sb.AppendLine($"Model: {Model}");
        sb.AppendLine($"Result: {(Success ? "passed" : "failed")}");
        sb.AppendLine($"Summary: {Summary}");
        if (!string.IsNullOrWhiteSpace(HttpStatus)) sb.AppendLine($"HTTP status: {HttpStatus}");
        if (!string.IsNullOrWhiteSpace(AccountStatus)) sb.AppendLine($"Account: {AccountStatus}");
        if (!string.IsNullOrWhiteSpace(ErrorType)) sb.AppendLine($"Error type: {ErrorType}");
        if (!string.IsNullOrWhiteSpace(Parameter)) sb.AppendLine($"Parameter: {Parameter}");
        // A blank line separates the technical details from the labelled fields; TrimEnd then
        // drops the trailing newline.
        if (!string.IsNullOrWhiteSpace(TechnicalDetails)) sb.AppendLine().AppendLine(TechnicalDetails);
        return sb.ToString().TrimEnd();
    }

    // OpenAI-style error bodies: {"error":{"message","type","param","code"}}.
    private static void ReadError(string body, ref string? type, ref string? parameter, ref string? code, ref string? message)
    {
        try
        {
            // A body that is not JSON, not an object, or lacks an "error" object leaves all four
            // values null.
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty("error", out var error) || error.ValueKind != JsonValueKind.Object) return;
            type = Text(error, "type");
            parameter = Text(error, "param");
            code = Text(error, "code");
            message = Text(error, "message");
        }
        catch (JsonException) { }
    }

    /// <summary>
    /// Empty strings and non-string values, such as a numeric code, give null.
    /// </summary>
    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } s ? s : null;

    private static IEnumerable<Exception> Chain(Exception exception)
    {
        // Follows InnerException only, so the other inner exceptions of an AggregateException are
        // not visited.
        for (var ex = exception; ex != null; ex = ex.InnerException) yield return ex;
    }

    private static string Details(Exception exception)
    {
        var sb = new StringBuilder();
        // One line per exception, outermost first, each message redacted.
        for (var ex = exception; ex != null; ex = ex.InnerException)
            sb.AppendLine($"{ex.GetType().FullName}: {Redact(ex.Message)}");
        return sb.ToString().TrimEnd();
    }

    private static string Redact(string? text) => AiSecretRedactor.Redact(text).Text;
}
