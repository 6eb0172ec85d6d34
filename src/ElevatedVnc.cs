using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SoporteTalvazo;

/// <summary>
/// UltraVNC run by an elevated helper: this same program started again with the runas verb, which
/// takes the session's password over a named pipe and stops its UltraVNC when the pipe closes.
/// </summary>
internal sealed class ElevatedVnc : IDisposable
{
    internal const string HelperArgument = "--elevated-vnc";
    private static readonly string HelperProgram = typeof(ElevatedVnc).Assembly.Location;
    private readonly Process helper;
    private readonly NamedPipeServerStream pipe;

    private ElevatedVnc(Process helper, NamedPipeServerStream pipe)
    {
        this.helper = helper; this.pipe = pipe;
    }

    public static bool Available => File.Exists(HelperProgram);

    public bool Running => pipe.IsConnected && !helper.HasExited;

    /// <summary>Starts the helper, which asks the user for administrator rights, and waits for it to connect.</summary>
    public static async Task<ElevatedVnc> RequestAsync(string vncDirectory, CancellationToken cancellationToken)
    {
        var name = "TalvazoVnc-" + Guid.NewGuid().ToString("N");
        var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        Process? helper = null;
        try
        {
            // Declining the prompt throws a Win32Exception with native error 1223.
            helper = Process.Start(new ProcessStartInfo(HelperProgram, $"{HelperArgument} {name} \"{vncDirectory}\"") { UseShellExecute = true, Verb = "runas" })
                ?? throw new InvalidOperationException("No se pudo iniciar el asistente de elevación.");
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            wait.CancelAfter(TimeSpan.FromMinutes(2));
            await pipe.WaitForConnectionAsync(wait.Token);
            return new ElevatedVnc(helper, pipe);
        }
        catch
        {
            pipe.Dispose();
            if (helper is not null) Stop(helper);
            throw;
        }
    }

    /// <summary>Hands the helper UltraVNC's encoded password and returns once its UltraVNC runs.</summary>
    public async Task StartAsync(byte[] encodedPassword, CancellationToken cancellationToken)
    {
        var message = new byte[encodedPassword.Length + 1];
        message[0] = (byte)encodedPassword.Length;
        Array.Copy(encodedPassword, 0, message, 1, encodedPassword.Length);
        try { await pipe.WriteAsync(message, 0, message.Length, cancellationToken); }
        finally { CryptographicOperations.ZeroMemory(message); }
        var reply = new byte[1];
        if (await pipe.ReadAsync(reply, 0, 1, cancellationToken) != 1 || reply[0] != 1)
            throw new IOException("El asistente de elevación no pudo iniciar UltraVNC.");
    }

    private static void Stop(Process helper)
    {
        try { if (!helper.WaitForExit(3000)) helper.Kill(true); }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
        helper.Dispose();
    }

    /// <summary>Closes the pipe, on which the helper stops its UltraVNC and exits.</summary>
    public void Dispose()
    {
        pipe.Dispose();
        Stop(helper);
    }

    /// <summary>The helper's side, started by Program.Main with the pipe's name and UltraVNC's folder.</summary>
    internal static int RunHelper(string pipeName, string directory)
    {
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
        pipe.Connect(30000);
        var length = pipe.ReadByte();
        var encoded = new byte[length is > 0 and <= 64 ? length : 0];
        for (var read = 0; read < encoded.Length;)
        {
            var count = pipe.Read(encoded, read, encoded.Length - read);
            if (count == 0) throw new EndOfStreamException();
            read += count;
        }
        var ini = Path.Combine(directory, "ultravnc.ini");
        var text = Regex.Replace(File.ReadAllText(ini), @"(?im)^\s*passwd\s*=.*$", "passwd=" + Convert.ToHexString(encoded));
        CryptographicOperations.ZeroMemory(encoded);
        // The same checks as the window's standard start: loopback only, port 5900, a password required.
        if (encoded.Length == 0 || !Regex.IsMatch(text, @"(?im)^\s*LoopbackOnly\s*=\s*1\s*$") || !Regex.IsMatch(text, @"(?im)^\s*AuthRequired\s*=\s*1\s*$") ||
            !Regex.IsMatch(text, @"(?im)^\s*PortNumber\s*=\s*5900\s*$") || !Regex.IsMatch(text, @"(?im)^passwd="))
        {
            pipe.WriteByte(0);
            return 1;
        }
        File.WriteAllText(ini, text);
        var start = new ProcessStartInfo(Path.Combine(directory, "winvnc.exe")) { UseShellExecute = false, WorkingDirectory = directory };
        foreach (var value in new[] { "-config", ini, "-run" }) start.ArgumentList.Add(value);
        using var vnc = Process.Start(start)!;
        pipe.WriteByte(1);
        pipe.Flush();
        // Runs until the window lets go (the pipe closes) or UltraVNC ends by itself.
        var released = Task.Run(() => pipe.ReadByte());
        while (!released.Wait(500) && !vnc.HasExited) { }
        if (!vnc.HasExited) vnc.Kill(true);
        return 0;
    }
}
