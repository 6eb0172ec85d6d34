using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SoporteTalvazo;

/// <summary>
/// The .NET 5–9 members the window uses that .NET Framework 4.8 or Mono lacks, so its lines build
/// for net48 and run under Mono as they are.
/// </summary>
internal static class Compat
{
    private static readonly ConditionalWeakTable<ProcessStartInfo, ArgumentCollection> ArgumentLists = new();

    extension(Math)
    {
        public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
    }

    extension(Convert)
    {
        public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");
    }

    extension(SHA256)
    {
        public static byte[] HashData(byte[] source)
        {
            using var sha = SHA256.Create();
            return sha.ComputeHash(source);
        }
    }

    extension(string text)
    {
        public string[] Split(char separator, StringSplitOptions options) => text.Split(new[] { separator }, options);
    }

    extension(ProcessStartInfo start)
    {
        public Collection<string> ArgumentList => ArgumentLists.GetValue(start, static owner => new ArgumentCollection(owner));
    }

    extension(Process process)
    {
        public void Kill(bool entireProcessTree)
        {
            // Children go first: once the parent is gone they are re-parented and no longer found.
            if (entireProcessTree)
                foreach (var child in ChildrenOf(process.Id))
                {
                    try { using var descendant = Process.GetProcessById(child); descendant.Kill(true); }
                    catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { }
                }
            process.Kill();
        }

        public Task WaitForExitAsync() => Task.Run(() => process.WaitForExit());
    }

    extension(TextBox box)
    {
        // Windows shows the hint as the edit control's cue banner; Mono's TextBox has none to set.
        public string PlaceholderText
        {
            set => box.HandleCreated += (_, _) =>
            {
                try { SendMessage(box.Handle, 0x1501 /*EM_SETCUEBANNER*/, new IntPtr(1), value); }
                catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
            };
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint SendMessage(nint window, uint message, nint wParam, string lParam);

    // Windows has no /proc: there the job objects of SshProcessJob end the tree.
    private static IEnumerable<int> ChildrenOf(int pid)
    {
        if (!Directory.Exists("/proc")) yield break;
        foreach (var entry in Directory.GetDirectories("/proc"))
            if (int.TryParse(Path.GetFileName(entry), out var child) && ParentOf(entry) == pid) yield return child;
    }

    private static int? ParentOf(string procEntry)
    {
        try
        {
            // The command name in /proc/<pid>/stat may hold spaces; the fields after it are plain.
            var stat = File.ReadAllText(Path.Combine(procEntry, "stat"));
            return int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
        }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// Mono builds a child's argv only from Arguments, which it splits like a POSIX shell, so each
    /// added argument is written there double-quoted with \ " $ and ` escaped.
    /// </summary>
    private sealed class ArgumentCollection(ProcessStartInfo start) : Collection<string>
    {
        protected override void InsertItem(int index, string item)
        {
            base.InsertItem(index, item);
            start.Arguments = string.Join(" ", this.Select(static argument => "\"" + Regex.Replace(argument, "[\\\\\"$`]", "\\$0") + "\""));
        }
    }
}

internal static class CryptographicOperations
{
    public static void ZeroMemory(byte[] buffer) => Array.Clear(buffer, 0, buffer.Length);
}

internal static class X509CertificateLoader
{
    public static X509Certificate2 LoadCertificate(byte[] data) => new(data);
}

internal sealed partial class SupportWindow
{
    // Mono lacks Form.DpiChanged and Control.LogicalToDeviceUnits. It never changes a running
    // window's DPI, so the event is never raised, and units scale by the screen's DPI.
    private new event EventHandler? DpiChanged { add { } remove { } }

    private new int LogicalToDeviceUnits(int value)
    {
        using var graphics = CreateGraphics();
        return (int)Math.Round(value * graphics.DpiX / 96f);
    }
}
