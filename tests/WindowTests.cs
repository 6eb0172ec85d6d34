/*
 * Checks the idle window: its title, and that pressing Conectar with no code only shows a prompt.
 */
using Xunit;
using static SoporteTalvazo.Tests.Harness;

namespace SoporteTalvazo.Tests;

public sealed class WindowTests
{
    [Fact]
    public void OpensAndAsksForTheCodeBeforeContactingAnyone()
    {
        var window = OpenWindow();
        try
        {
            Assert.Equal("TALVAZO Soporte Remoto · Prueba aislada", OnUi(() => window.Text));
            Press(window, "Conectar");
            WaitFor(() => Status(window) == "Introduce el código de soporte.", "the empty code is refused");
            // apiClient staying null and the button keeping its text show that the empty code
            // stopped the flow before any connection began.
            Assert.Null(Field<object?>(window, "apiClient"));
            Assert.Equal("Conectar", OnUi(() => Field<System.Windows.Forms.Button>(window, "connect").Text));
        }
        finally { Close(window); }
    }
}
