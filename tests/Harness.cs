using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoporteTalvazo.Tests;

/// <summary>
/// Runs the window on one UI thread, as Program does, beside the stand-ins that stubs/run.sh
/// starts, and reaches the technician's side of the central server's stand-in.
/// </summary>
internal static class Harness
{
    public static readonly string Stubs = FindStubs();
    private static readonly SynchronizationContext Ui = StartUi();
    private static readonly HttpClient Central = new(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
        { BaseAddress = new Uri("https://127.0.0.1:18770/") };

    private static string FindStubs()
    {
        var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs", "CentralServer"))) directory = directory.Parent!;
        return Path.Combine(directory.FullName, "stubs");
    }

    private static SynchronizationContext StartUi()
    {
        // The window resolves the PowerShell stand-in from the working directory, as the start command runs it.
        Environment.CurrentDirectory = Stubs;
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            Program.ReportUiErrors();
            using var anchor = new Control();
            anchor.CreateControl();
            ready.SetResult(SynchronizationContext.Current!);
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return ready.Task.Result;
    }

    public static T OnUi<T>(Func<T> work)
    {
        T result = default!;
        Exception? error = null;
        Ui.Send(_ => { try { result = work(); } catch (Exception ex) { error = ex; } }, null);
        return error is null ? result : throw new TargetInvocationException(error);
    }

    public static void OnUi(Action work) => OnUi(() => { work(); return 0; });

    /// <summary>Runs a private async method of the window on the UI thread and waits for it.</summary>
    public static Task Call(SupportWindow window, string method, params object[] arguments) =>
        OnUi(() => (Task)typeof(SupportWindow).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(window, arguments));

    public static T Field<T>(SupportWindow window, string name) =>
        OnUi(() => (T)typeof(SupportWindow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(window));

    public static SupportWindow OpenWindow() => OnUi(() => { var window = new SupportWindow(); window.Show(); return window; });

    public static string Status(SupportWindow window) => OnUi(() => Field<Label>(window, "status").Text);

    public static void Press(SupportWindow window, string button) =>
        OnUi(() => All(window).OfType<Button>().Single(control => control.Text == button && control.Visible).PerformClick());

    public static void Connect(SupportWindow window, string code)
    {
        OnUi(() => Field<TextBox>(window, "code").Text = code);
        Press(window, "Conectar");
    }

    public static void ConnectAndWait(SupportWindow window, string code)
    {
        Connect(window, code);
        WaitFor(() => Status(window) == "Asistencia conectada", "the window connects");
    }

    public static System.Collections.Generic.IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

    public static void WaitFor(Func<bool> condition, string what, int seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Timed out waiting until " + what);
            Thread.Sleep(200);
        }
    }

    /// <summary>The technician's side: GET the session of a code, or POST an action on it.</summary>
    public static JsonElement Technician(string code, string? action = null)
    {
        using var response = (action is null ? Central.GetAsync("tech/" + code) : Central.PostAsync($"tech/{code}/{action}", null)).Result;
        response.EnsureSuccessStatusCode();
        return JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement;
    }

    /// <summary>Connects to a loopback port and returns the first line the service sends.</summary>
    public static string Banner(int port, out TcpClient connection)
    {
        connection = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 5000 };
        var buffer = new byte[64];
        var read = connection.GetStream().Read(buffer, 0, buffer.Length);
        return Encoding.ASCII.GetString(buffer, 0, read).Split('\n')[0].Trim();
    }

    public static bool Listening(int port)
    {
        try { using var client = new TcpClient("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }

    /// <summary>Closes the window as a person would, cancelling a running flow first, so a failed test leaves no service behind.</summary>
    public static void Close(SupportWindow window)
    {
        if (OnUi(() => window.IsDisposed)) return;
        OnUi(() => Field<CancellationTokenSource?>(window, "activeFlowCancellation")?.Cancel());
        WaitFor(() => !Field<bool>(window, "busy"), "the flow stops", 30);
        OnUi(() => window.Close());
        WaitFor(() => OnUi(() => window.IsDisposed), "the window closes", 30);
    }
}
