namespace WelbeNo.Core;

// Everything found at a discovered address: its advertised RSA identity and
// what it proved about it in encrypted discovery.
public sealed record DiscoveryResult(ProbeResult Probe, RsaServerKey ServerKey);
