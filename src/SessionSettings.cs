using System;

namespace SoporteTalvazo;

/// <summary>What an approved session needs to start the local services and the reverse tunnel.</summary>
internal sealed class SessionSettings
{
    public string SessionId { get; set; } = "";
    public string SshUser { get; set; } = "";
    public int SshPort { get; set; }
    public int VncPort { get; set; }
    public string VpsHost { get; set; } = "";
    public DateTimeOffset ExpiresAt { get; set; }
    public string PrivateKeyPath { get; set; } = "";
    public string VncDirectory { get; set; } = "";
    public string SshdConfigPath { get; set; } = "";
}
