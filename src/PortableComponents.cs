using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SoporteTalvazo;

/// <summary>
/// The OpenSSH and UltraVNC folders the build embeds, written to a fresh private folder for one
/// session, with the session's sshd, VNC and tunnel settings. Dispose deletes the folder.
/// </summary>
internal sealed class PortableComponents : IDisposable
{
    private const string ResourcePrefix = "SoporteTalvazo.Portable/";
    private const string PasswordAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    // d3des's fixed VNC key {23,82,107,6,35,78,88,7}, each byte's bits reversed as standard DES takes it.
    private static readonly byte[] VncKey = [0xE8, 0x4A, 0xD6, 0x60, 0xC4, 0x72, 0x1A, 0xE0];
    private static readonly bool Unix = Environment.OSVersion.Platform == PlatformID.Unix;
    private readonly string root;

    private PortableComponents(string root) => this.root = root;

    public string VncDirectory => Path.Combine(root, "UltraVNC");
    public string SessionKeyDirectory => Path.Combine(root, "SessionKey");
    public string? VncPassword { get; private set; }
    public string? SshHostPublicKey { get; private set; }

    public string OpenSsh(string file) => Path.Combine(root, "OpenSSH", file);

    /// <summary>Returns null when the build embeds no portable payload.</summary>
    public static PortableComponents? Extract(bool elevated)
    {
        var assembly = typeof(PortableComponents).Assembly;
        var names = assembly.GetManifestResourceNames().Where(static name => name.StartsWith(ResourcePrefix, StringComparison.Ordinal)).ToArray();
        if (names.Length == 0) return null;
        // An elevated start extracts outside the user's profile, where the user cannot swap files.
        var parent = Environment.GetFolderPath(elevated ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.LocalApplicationData);
        var components = new PortableComponents(CreatePrivateDirectory(Path.Combine(parent, "TalvazoSoporte"), "Portable-"));
        try
        {
            foreach (var name in names)
            {
                var path = Path.Combine(components.root, name.Substring(ResourcePrefix.Length));
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                using (var resource = assembly.GetManifestResourceStream(name)!)
                using (var file = File.Create(path)) resource.CopyTo(file);
                // Mono starts a file only when it has the execute bit.
                if (Unix && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) chmod(path, 0x1C0 /*0700*/);
            }
            return components;
        }
        catch { components.Dispose(); throw; }
    }

    internal static string CreatePrivateDirectory(string parent, string prefix)
    {
        var path = Path.Combine(parent, prefix + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        if (Unix) chmod(path, 0x1C0 /*0700*/);
        return path;
    }

    /// <summary>
    /// Makes the host key and an sshd_config that listens on 127.0.0.1:2222 only and lets in only
    /// the consented account, with the technician key its grant names.
    /// </summary>
    public async Task<string> PrepareLocalSshAsync(CancellationToken cancellationToken, SshConsoleConsent? consent)
    {
        var directory = Path.Combine(root, "sshd");
        Directory.CreateDirectory(directory);
        var hostKey = Path.Combine(directory, "ssh_host_ed25519_key");
        var authorizedKeys = Path.Combine(directory, "authorized_keys");
        var config = Path.Combine(directory, "sshd_config");
        File.Delete(hostKey); File.Delete(hostKey + ".pub");
        await TemporarySshKey.RunAsync(OpenSsh("ssh-keygen.exe"), null, cancellationToken, "-q", "-t", "ed25519", "-N", "", "-C", "talvazo-local", "-f", hostKey);
        SshHostPublicKey = File.ReadAllText(hostKey + ".pub").Trim();
        File.WriteAllText(authorizedKeys, consent is null ? "" : consent.GrantedKey + "\n");
        File.WriteAllText(config, string.Join("\n",
            "ListenAddress 127.0.0.1", "Port 2222", $"HostKey \"{hostKey}\"", $"AuthorizedKeysFile \"{authorizedKeys}\"", "PidFile none",
            "PubkeyAuthentication yes", "PasswordAuthentication no", "KbdInteractiveAuthentication no", "PermitRootLogin no",
            "AllowTcpForwarding no", "X11Forwarding no", consent is null ? "" : $"AllowUsers {consent.User}", ""));
        return config;
    }

    /// <summary>Makes the session's 8-character VNC password and the ultravnc.ini that requires it.</summary>
    public void PrepareVnc()
    {
        var random = new byte[8];
        using (var generator = RandomNumberGenerator.Create()) generator.GetBytes(random);
        // 256 is a multiple of the alphabet's 32 characters, so each character is equally likely.
        VncPassword = new string(random.Select(static value => PasswordAlphabet[value % PasswordAlphabet.Length]).ToArray());
        var encoded = EncodeVncPassword();
        try { WriteVncIni(VncDirectory, encoded); }
        finally { CryptographicOperations.ZeroMemory(encoded); }
    }

    internal static void WriteVncIni(string directory, byte[] encodedPassword) =>
        File.WriteAllText(Path.Combine(directory, "ultravnc.ini"),
            $"[ultravnc]\npasswd={Convert.ToHexString(encodedPassword)}\n[admin]\nUseRegistry=0\nSocketConnect=1\nAuthRequired=1\nLoopbackOnly=1\nAllowLoopback=1\nPortNumber=5900\nHTTPConnect=0\n");

    /// <summary>The VNC password as UltraVNC stores it: the first 8 bytes, zero-padded, DES-encrypted with the fixed VNC key.</summary>
    public byte[] EncodeVncPassword()
    {
        var plain = new byte[8];
        Encoding.ASCII.GetBytes(VncPassword ?? throw new InvalidOperationException("La contraseña VNC no está preparada."), 0, Math.Min(8, VncPassword.Length), plain, 0);
        try
        {
            using var des = DES.Create();
            des.Mode = CipherMode.ECB; des.Padding = PaddingMode.None; des.Key = VncKey;
            using var encryptor = des.CreateEncryptor();
            return encryptor.TransformFinalBlock(plain, 0, plain.Length);
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>The tunnel's ssh config: the payload's known_hosts pinned, then the payload's ssh_config.</summary>
    public string PrepareProxySshConfig()
    {
        var config = OpenSsh("tunnel_config");
        File.WriteAllText(config, $"UserKnownHostsFile \"{OpenSsh("known_hosts")}\"\nGlobalKnownHostsFile none\nUpdateHostKeys no\n" + File.ReadAllText(OpenSsh("ssh_config")));
        return config;
    }

    [DllImport("libc", SetLastError = true)] private static extern int chmod(string path, uint mode);

    public void Dispose()
    {
        try { if (Directory.Exists(root)) Directory.Delete(root, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
