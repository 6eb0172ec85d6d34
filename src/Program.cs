using System;
using System.Windows.Forms;

namespace SoporteTalvazo;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Started again with the runas verb, the program is the helper of the elevated UltraVNC.
        if (args.Length == 3 && args[0] == ElevatedVnc.HelperArgument) return ElevatedVnc.RunHelper(args[1], args[2]);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        ReportUiErrors();
        Application.Run(new SupportWindow());
        return 0;
    }

    /// <summary>
    /// Mono's user32.dll has no SendMessage, which the elevate button's shield glyph calls. Without
    /// a handler Mono quits the application on an error in a UI event; with it the error is
    /// written to standard error and the window goes on, as Windows' own dialog lets it.
    /// </summary>
    internal static void ReportUiErrors() => Application.ThreadException += (_, e) => Console.Error.WriteLine(e.Exception);
}
