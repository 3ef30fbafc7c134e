using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.Tests.Sessions;

public class RoutePinTests
{
    // The first connect pins the route; a later connect is compared with the pin, as the main
    // window's routing check does before a saved password goes anywhere.
    [Fact]
    public void PinnedRouteNamesWhatChangedSinceAndOnlyThat()
    {
        var c = new Client { Uid = "route-" + Guid.NewGuid().ToString("N"), Type = "ssh", Host = "Srv.Example", Port = 22, CredentialId = 4 };
        string key = ConnectionRoutingPins.PinKey(c);
        Assert.Null(ConnectionRoutingPins.Get(key));
        ConnectionRoutingPins.Pin(key, ConnectionRoutingPins.Of(c));
        // The store is the file a profile switch carries along with the host keys.
        Assert.Contains("connection_routing_pins.json", ProfileFiles.LegacyEntries);
        Assert.True(File.Exists(ProfilePaths.In("connection_routing_pins.json")));

        c.Host = " srv.example ";
        Assert.Equal(RoutingChangeKind.None, ConnectionRoutingPins.Compare(ConnectionRoutingPins.Get(key)!, ConnectionRoutingPins.Of(c)));
        c.Host = "other.example";
        c.CredentialId = 5;
        c.SshJumpHostId = 9;
        Assert.Equal(RoutingChangeKind.Address | RoutingChangeKind.Credential | RoutingChangeKind.JumpHost,
            ConnectionRoutingPins.Compare(ConnectionRoutingPins.Get(key)!, ConnectionRoutingPins.Of(c)));
    }

    // A pin written before the security rules were numbered knows no RDP level: it is read in its
    // own vocabulary (no change) and asks to be adopted; a current pin sees the level change.
    [Fact]
    public void OlderPinIsComparedInItsOwnVocabulary()
    {
        var c = new Client { Uid = "rdp-" + Guid.NewGuid().ToString("N"), Type = "rdp", Host = "desk", Port = 3389 };
        var older = new ConnectionRouting { Host = "desk", Port = 3389, Type = "rdp", Security = "" };
        Assert.True(ConnectionRoutingPins.NeedsAdoption(older));
        Assert.Equal(RoutingChangeKind.None, ConnectionRoutingPins.Compare(older, ConnectionRoutingPins.Of(c)));

        var current = ConnectionRoutingPins.Of(c);
        c.Rdp.AuthLevel = 0;
        Assert.False(ConnectionRoutingPins.NeedsAdoption(current));
        Assert.Equal(RoutingChangeKind.Security, ConnectionRoutingPins.Compare(current, ConnectionRoutingPins.Of(c)));
    }
}
