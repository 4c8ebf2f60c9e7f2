using System.Security.Cryptography.X509Certificates;

namespace WelmeRel.Models;

/// <summary>
/// A certificate found on a token, with the driver, slot and token it was read from.
/// </summary>
public class TokenCertInfo
{
    public X509Certificate2 Cert { get; init; } = default!;
    public byte[] CkaId { get; init; } = Array.Empty<byte>();
    public string? Label { get; init; }

    public string LibraryPath { get; init; } = string.Empty;
    public ulong SlotId { get; init; }

    public string? TokenSerialNumber { get; init; }
    public string? TokenLabel { get; init; }
    public string? Manufacturer { get; init; }
    public string? Model { get; init; }

    /// <summary>
    /// The certificate's thumbprint, so one certificate seen through several drivers or slots
    /// gives one id.
    /// </summary>
    public string UniqueCertId => Cert.Thumbprint;
}
