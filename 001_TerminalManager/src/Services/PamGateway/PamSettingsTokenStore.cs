namespace TerminalManager.Services.PamGateway;

/// <summary>
/// The single-slot <see cref="IPamTokenStore"/> over the local settings: the gateway token with its expiry, and the
/// device slot of one gateway.
/// </summary>
public sealed class PamSettingsTokenStore : IPamTokenStore
{
    /// <summary>
    /// Private so that all callers share the one settings-backed slot through Instance.
    /// </summary>
    private PamSettingsTokenStore()
    {
    }

    public static PamSettingsTokenStore Instance { get; } = new();

    public void Save(string token, DateTimeOffset expiresAt)
    {
        SettingsService.Update(s =>
        {
            // Overwrites any previous token; the store holds one token for all gateways.
            s.SetPamGatewayToken(token, expiresAt);
        });
    }

    /// <summary>Drops the token only when it is still the one presented — a refresh that lost the race must not
    /// take the session away from the tab that did win it.</summary>
    public void Forget(string token)
    {
        SettingsService.Update(s =>
        {
            // The compare and the clear run inside one Update call, so a token saved in between by
            // another tab is not cleared unless that Update is itself interleaved.
            if (string.Equals(s.GetPamGatewayToken(), token, StringComparison.Ordinal))
            {
                s.SetPamGatewayToken(null, null);
            }
        });
    }

    /// <summary>Stores the device slot for the gateway, valid while within expiresAt.</summary>
    public void SaveDevice(string gateway, string device, DateTimeOffset expiresAt)
    {
        SettingsService.Update(s => s.SetPamGatewayDevice(gateway, device, expiresAt));
    }

    /// <summary>
    /// The current time is passed in, so an expired slot reads as null without being removed from
    /// the settings.
    /// </summary>
    public string? Device(string gateway) =>
        SettingsService.Load().GetPamGatewayDevice(gateway, DateTimeOffset.UtcNow);

    /// <summary>Clears the device slot when it belongs to the given gateway.</summary>
    public void ForgetDevice(string gateway)
    {
        SettingsService.Update(s =>
        {
            // The gateway comparison ignores case here, while token comparison in Forget is
            // ordinal.
            if (string.Equals(s.PamGatewayDeviceGateway, gateway, StringComparison.OrdinalIgnoreCase))
            {
                s.SetPamGatewayDevice(gateway, null, null);
            }
        });
    }
}
