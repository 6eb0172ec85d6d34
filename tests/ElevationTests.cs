/*
 * Connects with portable code P1005, asks for administrator rights and waits for the label to
 * report elevated mode. It then expects an RFB banner on port 5900 and the "administrator" mode
 * stored on the server. After the session ends it checks that port 5900 is closed and that no
 * process in /proc has --elevated-vnc in its command line.
 */
using System.IO;
using System.Linq;
using Xunit;
using static SoporteTalvazo.Tests.Harness;

namespace SoporteTalvazo.Tests;

public sealed class ElevationTests
{
    [Fact]
    public void ElevatesTheDesktopAndFinishingEndsTheHelper()
    {
        var window = OpenWindow();
        try
        {
            ConnectAndWait(window, "P1005");
            Press(window, "Elevar permisos de administrador");
            WaitFor(() => OnUi(() => Field<System.Windows.Forms.Label>(window, "privilegeMode").Text) == "Modo administrador activo", "the elevated server runs");
            Assert.Equal("RFB 003.008", Banner(5900, out var desktop));
            desktop.Dispose();
            WaitFor(() => Technician("P1005").GetProperty("vnc").GetProperty("mode").GetString() == "administrator", "the mode reaches the server");
            Press(window, "Finalizar conexión");
            WaitFor(() => Status(window) == "Desconectado · revocación confirmada por servidor", "the session is revoked");
            Assert.False(Listening(5900));
            Assert.DoesNotContain(Directory.GetDirectories("/proc"), process => File.Exists(process + "/cmdline") && Safe(() => File.ReadAllText(process + "/cmdline")).Contains("--elevated-vnc"));
        }
        finally { Close(window); }
    }

    /// <summary>
    /// A process may exit between listing /proc and reading its cmdline; that read then counts as
    /// an empty command line.
    /// </summary>
    private static string Safe(System.Func<string> read)
    {
        try { return read(); } catch (IOException) { return ""; }
    }
}
