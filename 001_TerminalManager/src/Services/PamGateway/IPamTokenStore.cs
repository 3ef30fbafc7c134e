namespace TerminalManager.Services.PamGateway;

/// <summary>
/// Where a signed-in gateway token and a gateway's remembered device are kept between runs.
/// </summary>
public interface IPamTokenStore
{
    void Save(string token, DateTimeOffset expiresAt);

    /// <summary>Drops the token only when it is still the one kept.</summary>
    void Forget(string token);

    void SaveDevice(string gateway, string device, DateTimeOffset expiresAt);

    /// <summary>The gateway's device while it is valid, else null.</summary>
    string? Device(string gateway);

    void ForgetDevice(string gateway);
}
