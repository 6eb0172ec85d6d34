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
        Application.Run(new SupportWindow());
        return 0;
    }
}
