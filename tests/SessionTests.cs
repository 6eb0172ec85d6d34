/*
 * Drives the support window end to end against a test server. Each fact opens a window through the
 * shared harness and acts on it with codes, button presses and private methods called by name. It
 * then checks the window's status text, the server's record for that code, and which local ports
 * still accept connections. The connection facts read the SSH and VNC ports for the session from
 * the server record and probe them with a raw banner read and an ssh process. Every fact but the
 * closing one closes its window in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static SoporteTalvazo.Tests.Harness;

namespace SoporteTalvazo.Tests;

public sealed class SessionTests
{
    [Fact]
    public void ConnectsTheDesktopAndConsoleThroughTheTunnelAndFinishesWithConfirmedRevocation()
    {
        var window = OpenWindow();
        try
        {
            ConnectAndWait(window, "P1001");
            Assert.Equal("Técnico conectado: Técnico de prueba", OnUi(() => Field<System.Windows.Forms.Label>(window, "connectedTechnician").Text));
            Assert.Equal("Modo estándar", OnUi(() => Field<System.Windows.Forms.Label>(window, "privilegeMode").Text));
            var remote = Technician("P1001");
            // These ports come from the server record and differ from the local 2222 and 5900, so
            // the final check covers all four.
            int sshPort = remote.GetProperty("sshPort").GetInt32(), vncPort = remote.GetProperty("vncPort").GetInt32();
            // Only the RFB 3.8 greeting matters here, so the client handed back through out is
            // disposed at once.
            Assert.Equal("RFB 003.008", Banner(vncPort, out var desktop));
            desktop.Dispose();
            // With UseShellExecute off, no local shell expands $(whoami), so it runs on the remote
            // side and proves the console runs as the current user.
            Assert.Equal("consola " + Environment.UserName, Console(sshPort, "echo consola $(whoami)"));
            var password = Field<PortableComponents>(window, "portable").VncPassword;
            // This polls rather than asserting once, since the record may not yet hold vnc as a
            // JSON object with the window's portable VncPassword.
            WaitFor(() => Technician("P1001").GetProperty("vnc") is { ValueKind: System.Text.Json.JsonValueKind.Object } vnc && vnc.GetProperty("password").GetString() == password, "the VNC credential reaches the server");

            Press(window, "Finalizar conexión");
            WaitFor(() => Status(window) == "Desconectado · revocación confirmada por servidor", "the session is revoked");
            Assert.Equal("closed", Technician("P1001").GetProperty("status").GetString());
            // After revocation, none of the four ports may still accept a connection.
            Assert.False(Listening(2222) || Listening(5900) || Listening(sshPort) || Listening(vncPort));
        }
        finally { Close(window); }
    }

    [Fact]
    public void CancelWhileWaitingForTheTechnicianClosesTheSessionAndClosingWaitsForTheFlow()
    {
        var window = OpenWindow();
        try
        {
            Connect(window, "R2002");
            WaitFor(() => Status(window) == "Esperando al técnico…", "the window waits for the technician");
            // Read in the same UI call: the waiting loop rewrites the status every 2 seconds.
            Assert.Equal("Espera a que termine la operación actual antes de cerrar", OnUi(() => { window.Close(); return Status(window); }));
            // The close was refused, so the form must still exist for Cancelar to be pressed.
            Assert.False(OnUi(() => window.IsDisposed));
            Press(window, "Cancelar");
            WaitFor(() => Status(window) == "Operación cancelada", "the flow is cancelled");
            Assert.Equal("closed", Technician("R2002").GetProperty("status").GetString());
        }
        finally { Close(window); }
    }

    [Fact]
    public void ClosingAConnectedWindowDisconnectsFirst()
    {
        var window = OpenWindow();
        // There is no finally here because the fact itself closes the window and waits for
        // disposal.
        ConnectAndWait(window, "P1002");
        OnUi(() => window.Close());
        WaitFor(() => OnUi(() => window.IsDisposed), "the window closes");
        Assert.Equal("closed", Technician("P1002").GetProperty("status").GetString());
        Assert.False(Listening(2222) || Listening(5900));
    }

    [Fact]
    public void LocalServicesAreRefusedWhenExposedOrNotLoopbackOnly()
    {
        var window = OpenWindow();
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vnc-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            // A listener on IPAddress.Any holds 2222 on every interface, and StartSshdAsync must
            // refuse that. The listener is stopped in finally so later facts can bind the port.
            var exposed = new TcpListener(IPAddress.Any, 2222);
            exposed.Start();
            try
            {
                // GetAwaiter().GetResult() rethrows the task's own InvalidOperationException
                // rather than an AggregateException, so Assert.Throws matches it.
                var taken = Assert.Throws<InvalidOperationException>(() => Call(window, "StartSshdAsync", new SessionSettings(), CancellationToken.None).GetAwaiter().GetResult());
                Assert.Equal("Puerto 2222 ocupado fuera de localhost: no se iniciará SSH", taken.Message);
            }
            finally { exposed.Stop(); }

            foreach (var file in new[] { "winvnc.exe", "ultravnc.portable" }) File.WriteAllText(Path.Combine(folder, file), "");
            // The files are empty except ultravnc.ini, whose LoopbackOnly=0 is the setting
            // StartVncAsync is expected to reject.
            File.WriteAllText(Path.Combine(folder, "ultravnc.ini"), "[admin]\nSocketConnect=1\nAuthRequired=1\nLoopbackOnly=0\nPortNumber=5900\n");
            var open = Assert.Throws<InvalidOperationException>(() => Call(window, "StartVncAsync", new SessionSettings { VncDirectory = folder }, CancellationToken.None).GetAwaiter().GetResult());
            Assert.StartsWith("UltraVNC debe tener LoopbackOnly=1", open.Message);
        }
        finally { Close(window); Directory.Delete(folder, true); }
    }

    /// <summary>Runs a command in the console as the technician does: SSH to the central host's port with the technician key.</summary>
    private static string Console(int port, string command)
    {
        // BatchMode=yes makes ssh fail instead of prompting. StrictHostKeyChecking=no with
        // /dev/null as the known-hosts file accepts the host key without storing it, and
        // LogLevel=ERROR keeps warnings out.
        var start = new ProcessStartInfo("ssh", $"-p {port} -i {Path.Combine(Stubs, "out", "technician_key")} -o BatchMode=yes -o StrictHostKeyChecking=no -o UserKnownHostsFile=/dev/null -o LogLevel=ERROR {Environment.UserName}@127.0.0.1 \"{command}\"")
            { UseShellExecute = false, RedirectStandardOutput = true };
        using var ssh = Process.Start(start)!;
        // Stdout is read to the end before WaitForExit, so a full pipe cannot block the process.
        var output = ssh.StandardOutput.ReadToEnd();
        ssh.WaitForExit();
        // Trim drops the trailing newline so the result compares equal to the expected text.
        return output.Trim();
    }
}
