using System;

namespace SoporteTalvazo;

/// <summary>The local account that consented to the console, and the technician key its grant lets in.</summary>
internal sealed class SshConsoleConsent(string user, string grantedKey)
{
    public string User { get; } = user;
    public string GrantedKey { get; } = grantedKey;

    /// <summary>
    /// The current account as sshd's AllowUsers takes it (DOMAIN\user for a domain account), or
    /// null when its name cannot stand there: AllowUsers separates its entries by white space.
    /// </summary>
    public static string? GetCurrentAccount()
    {
        var user = Environment.UserName;
        var domain = Environment.OSVersion.Platform == PlatformID.Win32NT ? Environment.UserDomainName : "";
        var account = domain.Length == 0 || string.Equals(domain, Environment.MachineName, StringComparison.OrdinalIgnoreCase) ? user : domain + "\\" + user;
        return account.Length == 0 || account.IndexOfAny([' ', '\t']) >= 0 ? null : account;
    }
}
