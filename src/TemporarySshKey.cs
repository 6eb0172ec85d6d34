/*
 * Generates an ed25519 key pair by running ssh-keygen into either a new private temporary folder
 * or a folder the caller supplies, then reads the public key back from the .pub file. Signing also
 * runs ssh-keygen, through RunAsync, which passes optional bytes on standard input and returns
 * standard output, or throws on a non-zero exit. Dispose removes the whole folder only when this
 * instance created it, and otherwise only the two key files, so a supplied folder outlives the
 * key.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SoporteTalvazo;

/// <summary>
/// The session's ed25519 key, made by ssh-keygen without a passphrase in a private folder and
/// deleted on Dispose. It signs the consent and authenticates the reverse tunnel.
/// </summary>
internal sealed class TemporarySshKey : IDisposable
{
    private readonly string directory;
    /// <summary>
    /// True only when CreateAsync received no directory; Dispose then deletes the folder
    /// recursively instead of just the key files.
    /// </summary>
    private readonly bool ownsDirectory;

    private TemporarySshKey(string directory, bool ownsDirectory)
    {
        this.directory = directory; this.ownsDirectory = ownsDirectory;
        PrivateKeyPath = Path.Combine(directory, "id_ed25519");
    }

    public string PrivateKeyPath { get; }
    public string PublicKey { get; private set; } = "";

    public static async Task<TemporarySshKey> CreateAsync(string comment, string sshKeygen, CancellationToken cancellationToken, string? directory = null)
    {
        var key = new TemporarySshKey(directory ?? PortableComponents.CreatePrivateDirectory(Path.GetTempPath(), "TalvazoKey-"), directory is null);
        try
        {
            // A supplied folder may hold an earlier key at the same path, where ssh-keygen would
            // ask whether to overwrite; deleting it first lets the run go through unattended.
            if (directory is not null) { Directory.CreateDirectory(directory); key.DeleteKeyFiles(); }
            // The key pair is written to PrivateKeyPath and PrivateKeyPath.pub; the returned
            // output is ignored.
            await RunAsync(sshKeygen, null, cancellationToken, "-q", "-t", "ed25519", "-N", "", "-C", comment, "-f", key.PrivateKeyPath);
            // Trim drops the trailing newline, leaving "type base64 comment" on one line.
            key.PublicKey = File.ReadAllText(key.PrivateKeyPath + ".pub").Trim();
            return key;
        }
        catch { key.Dispose(); throw; }
    }

    /// <summary>Returns the armored SSHSIG signature of <paramref name="payload"/> under <paramref name="signatureNamespace"/>.</summary>
    public Task<string> SignAsync(string sshKeygen, string signatureNamespace, byte[] payload, CancellationToken cancellationToken) =>
        RunAsync(sshKeygen, payload, cancellationToken, "-Y", "sign", "-f", PrivateKeyPath, "-n", signatureNamespace);

    /// <summary>
    /// Output and error are both read before any input is written, so a child filling one pipe
    /// cannot stall while this method is still writing to its stdin. Cancellation kills the
    /// process; if it has already exited, the resulting InvalidOperationException is ignored.
    /// </summary>
    internal static async Task<string> RunAsync(string sshKeygen, byte[]? input, CancellationToken cancellationToken, params string[] arguments)
    {
        var start = new ProcessStartInfo(sshKeygen) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("No se pudo iniciar ssh-keygen");
        using (cancellationToken.Register(() => { try { process.Kill(); } catch (InvalidOperationException) { } }))
        {
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            if (input is not null) await process.StandardInput.BaseStream.WriteAsync(input, 0, input.Length, cancellationToken);
            // Closing stdin gives ssh-keygen end of input, so -Y sign stops reading the payload
            // and signs it.
            process.StandardInput.Close();
            await process.WaitForExitAsync();
            // A run killed by cancellation surfaces as OperationCanceledException instead of as an
            // exit-code failure.
            cancellationToken.ThrowIfCancellationRequested();
            // The error message carries ssh-keygen's standard error.
            if (process.ExitCode != 0) throw new InvalidOperationException("ssh-keygen falló: " + (await error).Trim());
            return await output;
        }
    }

    private void DeleteKeyFiles()
    {
        File.Delete(PrivateKeyPath); File.Delete(PrivateKeyPath + ".pub");
    }

    public void Dispose()
    {
        try
        {
            // IO and access errors are swallowed, so Dispose does not throw; whatever could not be
            // deleted stays on disk.
            if (ownsDirectory && Directory.Exists(directory)) Directory.Delete(directory, true);
            else DeleteKeyFiles();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
