namespace TerminalManager.Services.PamGateway;

/// <summary>
/// HTTP names shared by the gateway client and whoever answers for the gateway.
/// </summary>
public static class PamGatewayHttp
{
    /// <summary>The request header that carries the signed-in token.</summary>
    public const string TokenHeader = "X-PAM-Token";
}
