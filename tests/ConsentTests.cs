using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Talvazo.Api.V1;
using Xunit;
using static SoporteTalvazo.Tests.Harness;

namespace SoporteTalvazo.Tests;

public sealed class ConsentTests
{
    [Fact]
    public async Task RedeemOnlyCodeIsConsentedApprovedByTheTechnicianAndLeavesAPreparedSession()
    {
        var window = OpenWindow();
        try
        {
            OnUi(() => Field<System.Windows.Forms.TextBox>(window, "code").Text = "R2001");
            // Started without awaiting, so the test can act as the technician while the flow
            // waits; it is awaited only after the accept.
            var prepare = (Task<bool>)Call(window, "PrepareApiSessionAsync", CancellationToken.None);
            WaitFor(() => Status(window) == "Esperando al técnico…", "the consent waits for the technician");
            // No device certificate here: the manual fingerprint is offered, the one the stand-in computed.
            Assert.True(OnUi(() => Field<System.Windows.Forms.Button>(window, "approvalFingerprint").Visible));
            Assert.Equal(Technician("R2001").GetProperty("fingerprint").GetString(), Field<string>(window, "clientKeyFingerprint"));
            Technician("R2001", "accept");
            Assert.True(await prepare);
            Assert.Equal("Sesión aprobada · preparando servicios", Status(window));
            Assert.Equal(File.ReadAllText(Path.Combine(Stubs, "out", "technician_key.pub")).Trim(), Field<SshConsoleConsent>(window, "sshConsole").GrantedKey);
            Assert.NotNull(Field<SessionSettings>(window, "session"));
            await Call(window, "DisconnectApiSessionAsync", false);
        }
        finally { Close(window); }
    }

    [Fact]
    public void GrantIsRefusedUnlessSignedForWhatTheClientConsentedTo()
    {
        var expiry = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds());
        SshGrantPayload Consented() => new() { SessionId = "s-1", Technician = "Ana", ClientKeyFingerprint = new string('a', 64), ExpiresAt = expiry, Account = "ssh-ed25519 AAAA technician" };
        string Verify(string grant) => SignedSshGrant.Verify(grant, "s-1", "Ana", new string('a', 64), expiry);

        Assert.Equal("ssh-ed25519 AAAA technician", Verify(Sign(Consented())));
        var tampered = Sign(Consented()).Split('.');
        var other = Consented(); other.Account = "ssh-ed25519 BBBB intruder";
        // The intruder's payload is paired with the signature of the consented one, so it must
        // fail on the signature alone.
        Assert.Throws<InvalidOperationException>(() => Verify(Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(other, Web)) + "." + tampered[1]));
        // Each change alters one field that Verify compares with the consented values, and the
        // grant is then signed properly, so the refusal comes from the mismatch and not from the
        // signature.
        foreach (var change in new Action<SshGrantPayload>[] {
            grant => grant.SessionId = "s-2", grant => grant.Technician = "Luis",
            grant => grant.ClientKeyFingerprint = new string('b', 64), grant => grant.ExpiresAt = expiry.AddMinutes(1) })
        {
            var grant = Consented();
            change(grant);
            Assert.Throws<InvalidOperationException>(() => Verify(Sign(grant)));
        }
    }

    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>Signs a grant as the central server does, with the generated grant key.</summary>
    private static string Sign(SshGrantPayload payload)
    {
        // The test grant certificate from stubs/out, opened with an empty password.
        using var certificate = new X509Certificate2(Path.Combine(Stubs, "out", "grant.pfx"), "");
        using var key = certificate.GetRSAPrivateKey()!;
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, Web);
        return Convert.ToBase64String(bytes) + "." + Convert.ToBase64String(key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }
}
