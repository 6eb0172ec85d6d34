/*
 * Checks how the window reacts to actions taken from the technician's side. Ending the session
 * remotely must leave the window reporting confirmed revocation and free ports 2222 and 5900.
 * Cutting only the SSH channel must leave the VNC connection and the connected status intact.
 * These waits pass 20 as the limit.
 */
using System.Net.Sockets;
using Xunit;
using static SoporteTalvazo.Tests.Harness;

namespace SoporteTalvazo.Tests;

public sealed class WatchdogTests
{
    [Fact]
    public void TheTechnicianEndingTheSessionDisconnectsTheWindow()
    {
        var window = OpenWindow();
        try
        {
            ConnectAndWait(window, "P1003");
            Technician("P1003", "end");
            WaitFor(() => Status(window) == "Desconectado · revocación confirmada por servidor", "the watchdog ends the session", 20);
            Assert.False(Listening(2222) || Listening(5900));
        }
        finally { Close(window); }
    }

    [Fact]
    public void ACloseRequestCutsThatChannelOnly()
    {
        var window = OpenWindow();
        try
        {
            // channel-control is sent before the window connects.
            Technician("P1004", "channel-control");
            ConnectAndWait(window, "P1004");
            var remote = Technician("P1004");
            Assert.StartsWith("SSH-2.0-", Banner(remote.GetProperty("sshPort").GetInt32(), out var console));
            Assert.Equal("RFB 003.008", Banner(remote.GetProperty("vncPort").GetInt32(), out var desktop));
            Technician("P1004", "close-ssh");
            WaitFor(() => Closed(console), "the console connection is cut", 20);
            // Only the console channel may drop, so the desktop connection must still be open.
            Assert.False(Closed(desktop));
            Assert.Equal("Asistencia conectada", Status(window));
            console.Dispose(); desktop.Dispose();
            Press(window, "Finalizar conexión");
            WaitFor(() => Status(window).StartsWith("Desconectado"), "the session ends");
        }
        finally { Close(window); }
    }

    /// <summary>
    /// A zero-timeout read poll is true for pending data or a closed peer, and Available of zero
    /// separates the closed case.
    /// </summary>
    private static bool Closed(TcpClient connection) => connection.Client.Poll(0, SelectMode.SelectRead) && connection.Client.Available == 0;
}
