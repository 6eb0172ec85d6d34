using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Talvazo.Api.V1;

namespace SoporteTalvazo;

/// <summary>
/// The server's signed permission for the technician's console: an RSA signature, by the key whose
/// certificate the build embeds, over what this client consented to.
/// </summary>
internal static class SignedSshGrant
{
    private const string GrantKeyResource = "SoporteTalvazo.SshGrantKey";

    public static bool IsConfigured => typeof(SignedSshGrant).Assembly.GetManifestResourceInfo(GrantKeyResource) is not null;

    /// <summary>Returns the technician's public key that the grant authorizes; throws when the grant does not match.</summary>
    public static string Verify(string grant, string sessionId, string technician, string clientKeyFingerprint, DateTimeOffset expiresAt)
    {
        using var stream = typeof(SignedSshGrant).Assembly.GetManifestResourceStream(GrantKeyResource)
            ?? throw new InvalidOperationException("Este portable no tiene configurada la verificación del permiso SSH.");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        using var certificate = X509CertificateLoader.LoadCertificate(buffer.ToArray());
        using var key = certificate.GetRSAPublicKey() ?? throw new InvalidOperationException("La clave del permiso SSH no es RSA.");
        var parts = grant.Split('.');
        SshGrantPayload? payload;
        try
        {
            var signed = parts.Length == 2 ? Convert.FromBase64String(parts[0]) : [];
            if (parts.Length != 2 || !key.VerifyData(signed, Convert.FromBase64String(parts[1]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new InvalidOperationException("La firma del permiso SSH no es válida.");
            payload = JsonSerializer.Deserialize<SshGrantPayload>(signed, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        catch (Exception ex) when (ex is FormatException or JsonException) { throw new InvalidOperationException("El permiso SSH está mal formado.", ex); }
        // Each field must be what this client consented to, so a grant for another session,
        // technician, key or lifetime is refused even though the server signed it.
        if (payload is null || payload.SessionId != sessionId || payload.Technician != technician ||
            payload.ClientKeyFingerprint != clientKeyFingerprint || payload.ExpiresAt != expiresAt || payload.Account.Length == 0)
            throw new InvalidOperationException("El permiso SSH no corresponde a esta sesión.");
        return payload.Account;
    }
}
