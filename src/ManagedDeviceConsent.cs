/*
 * Signs what this client consented to with the RSA key of the first currently valid machine
 * certificate that has a private key, and returns the session id, the Unix issue time and a Base64
 * SHA-256 PKCS#1 signature.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SoporteTalvazo;

/// <summary>Approves a consent with this machine's device certificate, so no manual approval is needed.</summary>
internal static class ManagedDeviceConsent
{
    /// <summary>Throws when the machine store holds no valid certificate with an RSA private key.</summary>
    public static (string SessionId, long Issued, string Signature) Sign(string apiBaseUrl, string sessionId, string? technician, string clientKeyFingerprint, bool consentActive)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        // OpenExistingOnly makes a missing store throw instead of creating it.
        store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
        // Local time, because NotBefore and NotAfter are given in local time.
        var now = DateTime.Now;
        var certificate = store.Certificates.Cast<X509Certificate2>().FirstOrDefault(candidate => candidate.HasPrivateKey && candidate.NotBefore <= now && now < candidate.NotAfter)
            ?? throw new InvalidOperationException("No hay certificado de equipo.");
        using var key = certificate.GetRSAPrivateKey() ?? throw new InvalidOperationException("El certificado de equipo no tiene clave RSA.");
        var issued = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Six newline-separated lines: a null technician leaves an empty line and consentActive
        // becomes 1 or 0, so a verifier must rebuild exactly this text with the same issued
        // seconds.
        var payload = Encoding.UTF8.GetBytes($"{apiBaseUrl}\n{sessionId}\n{technician}\n{clientKeyFingerprint}\n{(consentActive ? 1 : 0)}\n{issued}");
        return (sessionId, issued, Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
    }
}
