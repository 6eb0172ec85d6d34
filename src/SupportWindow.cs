/*
 * Runs a Windows Forms remote-support window. The user types a support code, the form gets an
 * approved session from an HTTPS API, starts a temporary sshd on localhost:2222 and a VNC server
 * on localhost:5900, and opens ssh.exe with two reverse forwards to the central host. ToggleAsync
 * drives that flow under one cancellable token, with PrepareApiSessionAsync doing the redeem,
 * consent and status polling. StopSession, RequestApiDisconnectAsync and FinishApiCredentialsAsync
 * tear it down in that order: local processes first, then remote revocation, then credentials. The
 * flags busy, connected, closing and apiSessionId are shared between UI events and decide which
 * path a click or a close request takes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Talvazo.Api.V1;

namespace SoporteTalvazo;

internal sealed partial class SupportWindow : Form
{
    private const string ApiBaseUrl = "https://203.0.113.10/";
    /// <summary>
    /// Compared ordinally with the VpsHost reported by the status endpoint; a ready status naming
    /// any other host is rejected, and this constant rather than the server value becomes the
    /// tunnel target.
    /// </summary>
    private const string CentralHost = "203.0.113.10";
    /// <summary>
    /// Manifest resource name. When the resource exists, the window title gains the isolated-test
    /// suffix and CreateApiClient talks to a loopback endpoint that trusts only this embedded
    /// certificate.
    /// </summary>
    private const string IsolatedTestCa = "SoporteTalvazo.IsolatedTestCa.der";

    private readonly Panel viewport;
    private readonly TableLayoutPanel windowLayout;
    private readonly TableLayoutPanel body;
    private readonly TextBox code;
    private readonly Label status;
    private readonly Label connectedTechnician;
    private readonly Button connect;
    private readonly Label privilegeMode;
    private readonly Button elevate;
    private readonly string? sshUser;
    private readonly bool startedAsAdministrator;
    private readonly Label consentScope;
    private string? clientKeyFingerprint;
    private readonly Button approvalFingerprint;
    private bool fitPending;
    private Rectangle fittedArea;
    /// <summary>
    /// Started only after a tunnel is up and stopped first thing in StopSession; each 3 s tick runs
    /// CheckTunnelAsync on the UI thread.
    /// </summary>
    private readonly System.Windows.Forms.Timer watchdog = new System.Windows.Forms.Timer { Interval = 3000 };
    private SessionSettings? session;
    private Process? sshTunnel;
    /// <summary>
    /// Copied from the ready status. When true, ToggleAsync puts SupportChannel instances on 2222
    /// and 5900 and forwards to their ports instead of the raw service ports.
    /// </summary>
    private bool channelControl;
    private SupportChannel? sshChannel;
    private SupportChannel? vncChannel;
    private Guid? closedSshRequest;
    private Guid? closedVncRequest;
    private Process? ownedVnc;
    private Microsoft.Win32.SafeHandles.SafeFileHandle? standardVncJob;
    private ElevatedVnc? elevatedVnc;
    /// <summary>
    /// Non-null only while ElevateVncAsync is waiting or switching; it disables the elevate button,
    /// and StopSession cancels it so an in-flight elevation abandons itself.
    /// </summary>
    private CancellationTokenSource? elevation;
    /// <summary>
    /// Set once the standard VNC has been stopped for elevation, so the failure path knows it may
    /// have to restart it.
    /// </summary>
    private bool switchingVnc;
    /// <summary>
    /// Only the PID is kept because the Process object is disposed right after launch; StopSession
    /// re-checks it with IsLabSshd before killing, so a recycled PID that now belongs to another
    /// process is left alone.
    /// </summary>
    private int? ownedSshdPid;
    private Microsoft.Win32.SafeHandles.SafeFileHandle? sshJob;
    /// <summary>
    /// Per-user log file under LocalApplicationData; Log writes to it only when the app did not
    /// start elevated.
    /// </summary>
    private readonly string diagnosticLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalvazoSoporte", "startup.log");
    /// <summary>
    /// busy is true for the whole connect or disconnect flow; while set, a second click cancels the
    /// flow and FormClosing refuses to close.
    /// </summary>
    private bool busy;
    private bool closing;
    private bool connected;
    private bool allowFormClose;
    private TalvazoApiV1Client? apiClient;
    private string? apiSessionId;
    private string? apiClientToken;
    private string? technicianName;
    private TemporarySshKey? apiSshKey;
    private PortableComponents? portable;
    private SshConsoleConsent? sshConsole;
    private bool publishingVnc;
    private bool checkingRemoteStatus;
    /// <summary>
    /// Earliest time the next VNC credential publish may run; resetting it to MinValue makes the
    /// next PublishVncIfDueAsync call go through at once.
    /// </summary>
    private DateTimeOffset nextVncPublish;
    private string vncMode = "standard";
    private bool apiDisconnectInProgress;
    /// <summary>
    /// Exists only while ToggleAsync is connecting; a click on the button in that state cancels it,
    /// and the finally block disposes it.
    /// </summary>
    private CancellationTokenSource? activeFlowCancellation;

    private static readonly Color TalvazoRed = Color.FromArgb(222, 26, 30);
    private static readonly Color TalvazoInk = Color.FromArgb(35, 31, 32);
    private static readonly Color TalvazoSurface = Color.FromArgb(245, 245, 245);
    /// <summary>
    /// With this set, PrepareApiSessionAsync requires a configured SignedSshGrant and a resolvable
    /// Windows account, and signs a portable consent before contacting the server.
    /// </summary>
    private static readonly bool UsePortableConsent = true;
    /// <summary>
    /// active means connected: dark background with red hover, and the reverse when idle.
    /// </summary>
    private void StyleConnectButton(bool active)
    {
        connect.BackColor = active ? TalvazoInk : TalvazoRed;
        connect.FlatAppearance.MouseOverBackColor = active ? TalvazoRed : TalvazoInk;
    }

    /// <summary>
    /// Builds a one-column, top-docked table that grows and shrinks with its content; callers may
    /// replace the column styles afterwards, as the brand header does.
    /// </summary>
    private static TableLayoutPanel CreateColumn(Padding padding)
    {
        var column = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            Padding = padding,
            Margin = Padding.Empty
        };
        column.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        return column;
    }

    /// <summary>
    /// Folds several triggers (DPI change, screen change, status text change, fingerprint button)
    /// into a single FitToWorkingArea per message-loop pass. BeginInvoke needs a window handle,
    /// hence the IsHandleCreated guard, and fitPending drops duplicate requests until the queued
    /// one runs.
    /// </summary>
    private void ScheduleWindowFit()
    {
        if (fitPending || !IsHandleCreated || IsDisposed) return;
        fitPending = true;
        BeginInvoke(new Action(() =>
        {
            fitPending = false;
            if (!IsDisposed && Visible) FitToWorkingArea();
        }));
    }

    /// <summary>
    /// Sizes the window to its content but no larger than the working area of its current screen,
    /// and lets the viewport scroll whatever does not fit.
    /// </summary>
    private void FitToWorkingArea()
    {
        var screen = Screen.FromControl(this);
        fittedArea = screen.WorkingArea;
        var frame = SizeFromClientSize(Size.Empty);
        // Design width 402 is scaled to device pixels (603 at 150 %) and capped by the
        // working-area width minus the window frame; Math.Max keeps it at least 1 on tiny screens.
        var width = Math.Max(1, Math.Min(LogicalToDeviceUnits(402), fittedArea.Width - frame.Width));
        var availableHeight = Math.Max(1, fittedArea.Height - frame.Height);
        // Width left for wrapped labels. At 96 DPI with the body's 42+42 padding: 402 − 84 − 24 =
        // 294 pixels.
        var contentWidth = Math.Max(1, width - body.Padding.Horizontal - LogicalToDeviceUnits(24));
        // A zero height in MaximumSize means only the width is capped, so these labels wrap and
        // GetPreferredSize below reports the wrapped height.
        foreach (var label in new[] { consentScope, status, connectedTechnician, privilegeMode })
            label.MaximumSize = new Size(contentWidth, 0);
        var fullHeight = windowLayout.GetPreferredSize(new Size(width, 0)).Height;
        // The scroll minimum carries the full height, so a client area clipped to the screen can
        // still scroll to the bottom controls.
        viewport.AutoScrollMinSize = new Size(0, fullHeight);
        // Example: content 700 px tall on a 600 px working area gives a 600 px client area with a
        // scrollbar.
        ClientSize = new Size(width, Math.Min(fullHeight, availableHeight));

        // The upper bound uses Math.Max because Math.Clamp throws when min > max, which would
        // happen if the window were wider or taller than the working area.
        var left = Math.Clamp(Left, fittedArea.Left, Math.Max(fittedArea.Left, fittedArea.Right - Width));
        var top = Math.Clamp(Top, fittedArea.Top, Math.Max(fittedArea.Top, fittedArea.Bottom - Height));
        Location = new Point(left, top);
    }

    /// <summary>
    /// Reports true only if a loopback connection succeeds within 800 ms and the first bytes (up to
    /// 16, read with a 1 s timeout) carry the expected banner: "SSH-2.0-" on 2222, "RFB " on 5900.
    /// Any other port, a refused connection or any exception gives false.
    /// </summary>
    private static bool TcpAvailable(int port)
    {
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            if (!socket.ConnectAsync(new IPEndPoint(IPAddress.Loopback, port)).Wait(TimeSpan.FromMilliseconds(800)) || !socket.Connected) return false;
            socket.ReceiveTimeout = 1000;
            var banner = new byte[16];
            var read = socket.Receive(banner);
            var text = Encoding.ASCII.GetString(banner, 0, read);
            return port == 2222 ? text.StartsWith("SSH-2.0-") : port == 5900 && text.StartsWith("RFB ");
        }
        catch { return false; }
    }

    private static bool HasNonLoopbackListener(int port)
    {
        try
        {
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners()
                .Any(endpoint => endpoint.Port == port && !IPAddress.IsLoopback(endpoint.Address));
        }
        catch { return true; }
    }

    /// <summary>
    /// A port counts as local only if nothing outside loopback listens on it and the local endpoint
    /// answers with the right banner.
    /// </summary>
    private static bool LocalOnly(int port) => !HasNonLoopbackListener(port) && TcpAvailable(port);

    private void Log(string message)
    {
        // An elevated run logs to Trace only and never touches the per-user log file; file write
        // failures are swallowed so logging cannot break the flow.
        if (startedAsAdministrator) { Trace.WriteLine(message); return; }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(diagnosticLog)!);
            File.AppendAllText(diagnosticLog, $"[{DateTimeOffset.Now:O}] {message}{Environment.NewLine}");
        }
        catch { }
    }

    private static bool Admin()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Asks PowerShell, through CIM, whether the PID is an sshd.exe whose command line has -f and
    /// contains the given config path; it prints YES only then. The path goes in through an
    /// environment variable rather than into the command text, so characters in the path cannot
    /// change the script.
    /// </summary>
    private static bool IsLabSshd(int pid, string cfg)
    {
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        start.Environment["SUPPORT_SSHD_CONFIG"] = cfg;
        foreach (var value in new[] {
            "-NoProfile", "-NonInteractive", "-Command",
            $"$p=Get-CimInstance Win32_Process -Filter 'ProcessId={pid}' -ErrorAction SilentlyContinue; if($p -and $p.Name -eq 'sshd.exe' -and $p.CommandLine -like '*-f*' -and $p.CommandLine.Contains($env:SUPPORT_SSHD_CONFIG)){{'YES'}}" })
            start.ArgumentList.Add(value);
        using var process = Process.Start(start);
        if (process is null) return false;
        // ReadToEnd returns only when PowerShell closes its output, so the 5 s WaitForExit bounds
        // only the wait after that.
        var output = process.StandardOutput.ReadToEnd();
        if (!process.WaitForExit(5000))
        {
            try { process.Kill(); } catch { }
            return false;
        }
        return output.Trim() == "YES";
    }

    /// <summary>
    /// Polls seconds × 4 times at 250 ms intervals (80 attempts for the default 20 s). Each probe
    /// can itself block about 1.8 s, so the real wait can be longer than the nominal seconds.
    /// </summary>
    private async Task WaitUntilAsync(int port, int seconds = 20, CancellationToken token = default)
    {
        for (var attempt = 0; attempt < seconds * 4; attempt++)
        {
            token.ThrowIfCancellationRequested();
            if (LocalOnly(port)) { Log($"TCP localhost:{port} accesible"); return; }
            // Stops at once if the service opens a non-loopback listener while starting, rather
            // than waiting for the timeout.
            if (HasNonLoopbackListener(port)) throw new InvalidOperationException($"Puerto {port} expuesto fuera de localhost; conexión cancelada");
            await Task.Delay(250, token);
        }
        Log($"ERROR: TCP 127.0.0.1:{port} no responde");
        throw new InvalidOperationException(port == 5900
            ? "UltraVNC no responde en localhost:5900. En esta instalación, abrir Propiedades desde el tray y pulsar Guardar activa el puerto. Consultar el registro de diagnóstico."
            : "OpenSSH temporal no responde en localhost:2222. Consultar el registro de diagnóstico.");
    }

    /// <summary>
    /// Uses the bundled OpenSSH binary when portable components were extracted, otherwise the one
    /// under System32\OpenSSH.
    /// </summary>
    private string OpenSsh(string file) => portable?.OpenSsh(file) ?? Path.Combine(Environment.SystemDirectory, "OpenSSH", file);

    private async Task StartSshdAsync(SessionSettings settings, CancellationToken cancellationToken)
    {
        if (TcpAvailable(2222)) throw new InvalidOperationException("El puerto SSH local 2222 ya está ocupado; no se puede verificar que el servicio pertenezca a esta sesión.");
        if (HasNonLoopbackListener(2222)) throw new InvalidOperationException("Puerto 2222 ocupado fuera de localhost: no se iniciará SSH");
        if (portable is null && !startedAsAdministrator) throw new InvalidOperationException("El perfil SSH del laboratorio requiere iniciar como administrador.");
        // The portable bundle writes its own config and the returned path replaces the lab default
        // in the session settings; only the lab path is environment-expanded below.
        if (portable is not null) settings.SshdConfigPath = await portable.PrepareLocalSshAsync(cancellationToken, sshConsole);
        var cfg = portable is null ? Environment.ExpandEnvironmentVariables(settings.SshdConfigPath) : settings.SshdConfigPath;
        if (!File.Exists(cfg)) throw new FileNotFoundException("Falta la configuración SSH temporal", cfg);
        var text = File.ReadAllText(cfg);
        if (!Regex.IsMatch(text, @"(?im)^\s*ListenAddress\s+127\.0\.0\.1\s*$") || Regex.Matches(text, @"(?im)^\s*ListenAddress\s+").Count != 1 ||
            !Regex.IsMatch(text, @"(?im)^\s*Port\s+2222\s*$") || Regex.Matches(text, @"(?im)^\s*Port\s+").Count != 1)
            throw new InvalidOperationException("El SSH temporal debe declarar exclusivamente ListenAddress 127.0.0.1 y Port 2222");
        var sshd = OpenSsh("sshd.exe");
        if (!File.Exists(sshd)) throw new FileNotFoundException("No existe sshd.exe de Windows", sshd);
        var check = new ProcessStartInfo(sshd) { UseShellExecute = false, CreateNoWindow = true };
        check.ArgumentList.Add("-t"); check.ArgumentList.Add("-f"); check.ArgumentList.Add(cfg);
        using (var test = Process.Start(check) ?? throw new InvalidOperationException("Error iniciando sshd -t"))
        {
            await test.WaitForExitAsync();
            if (test.ExitCode != 0) throw new InvalidOperationException("La configuración del SSH temporal no supera sshd -t");
        }
        var start = new ProcessStartInfo(sshd) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var value in new[] { "-D", "-e", "-f", cfg }) start.ArgumentList.Add(value);
        var process = Process.Start(start) ?? throw new InvalidOperationException("No se pudo iniciar SSH temporal");
        ownedSshdPid = process.Id;
        Log($"sshd temporal lanzado; PID={ownedSshdPid}; cfg={cfg}");
        try
        {
            // A job object is attached only when an SSH console consent exists. If attaching
            // throws, the process tree is killed before rethrowing, so no unverified sshd keeps
            // running.
            if (sshConsole is not null) sshJob = SshProcessJob.Attach(process);
        }
        catch
        {
            if (!process.HasExited) process.Kill(true);
            throw;
        }
        finally { process.Dispose(); }
        // The wait takes the flow's cancellation token, so "Cancelar" stops it at once.
        await WaitUntilAsync(2222, token: cancellationToken);
        // The port answering does not prove our process answered it, so the PID must also match an
        // sshd running with this config.
        if (ownedSshdPid is not { } pid || !IsLabSshd(pid, cfg))
            throw new InvalidOperationException("No se pudo verificar que el proceso iniciado pertenece a SSH temporal Talvazo");
        Log($"sshd temporal verificado; PID={pid}");
    }

    /// <summary>
    /// Starts the VNC server from the portable bundle or the lab folder after checking that port
    /// 5900 is free and not exposed. The ini must require LoopbackOnly, SocketConnect, AuthRequired
    /// and port 5900. The process is attached to a job, which is the handle StopStandardVnc later
    /// relies on.
    /// </summary>
    private async Task StartVncAsync(SessionSettings settings, CancellationToken token)
    {
        if (TcpAvailable(5900)) throw new InvalidOperationException("El puerto VNC local 5900 ya está ocupado; no se puede verificar que el servicio pertenezca a esta sesión.");
        if (HasNonLoopbackListener(5900)) throw new InvalidOperationException("Puerto VNC 5900 abierto fuera de localhost: conexión cancelada");
        portable?.PrepareVnc();
        var directory = portable?.VncDirectory ?? Environment.ExpandEnvironmentVariables(settings.VncDirectory);
        var executable = Path.Combine(directory, "winvnc.exe");
        var ini = Path.Combine(directory, "ultravnc.ini");
        // The marker file ultravnc.portable must be present next to the executable and the ini, or
        // nothing is launched.
        if (!File.Exists(executable) || !File.Exists(ini) || !File.Exists(Path.Combine(directory, "ultravnc.portable")))
            throw new FileNotFoundException("Faltan UltraVNC, ultravnc.ini o ultravnc.portable en la carpeta de pruebas", executable);
        var text = File.ReadAllText(ini);
        if (!Regex.IsMatch(text, @"(?im)^\s*LoopbackOnly\s*=\s*1\s*$") || !Regex.IsMatch(text, @"(?im)^\s*SocketConnect\s*=\s*1\s*$") ||
            !Regex.IsMatch(text, @"(?im)^\s*AuthRequired\s*=\s*1\s*$") || !Regex.IsMatch(text, @"(?im)^\s*PortNumber\s*=\s*5900\s*$"))
            throw new InvalidOperationException("UltraVNC debe tener LoopbackOnly=1, SocketConnect=1, AuthRequired=1 y PortNumber=5900");
        var start = new ProcessStartInfo(executable) { UseShellExecute = false, WorkingDirectory = directory };
        // -config is passed only for the bundled copy; the lab folder's winvnc.exe reads the ini
        // from its working directory.
        if (portable is not null)
        {
            start.ArgumentList.Add("-config");
            start.ArgumentList.Add(ini);
        }
        start.ArgumentList.Add("-run");
        ownedVnc = Process.Start(start) ?? throw new InvalidOperationException("No se pudo iniciar UltraVNC");
        try { standardVncJob = SshProcessJob.Attach(ownedVnc); }
        catch { StopStandardVnc(); throw; }
        Log($"UltraVNC lanzado; PID={ownedVnc.Id}; carpeta={directory}");
        await WaitUntilAsync(5900, 15, token);
        // Another server could have answered on 5900, so the launched process must still be alive
        // after the port check.
        if (ownedVnc.HasExited) throw new InvalidOperationException("UltraVNC terminó antes de completar el inicio; conexión cancelada.");
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint SendMessage(nint window, uint message, nint wParam, nint lParam);

    /// <summary>
    /// Builds the layout inside SuspendLayout/ResumeLayout and reads the elevation state first,
    /// because the consent text and working directory depend on it. Icons, fonts, the image and the
    /// tooltip are disposed in Disposed handlers. Every later refit goes through ScheduleWindowFit.
    /// </summary>
    public SupportWindow()
    {
        viewport = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        windowLayout = CreateColumn(Padding.Empty);
        body = CreateColumn(new Padding(42, 16, 42, 12));
        code = new TextBox { Dock = DockStyle.Fill, CharacterCasing = CharacterCasing.Upper, PlaceholderText = "XXXXX", TextAlign = HorizontalAlignment.Center, Font = new Font("Segoe UI", 12f) };
        status = new Label { AutoSize = true, Anchor = AnchorStyles.None, TextAlign = ContentAlignment.MiddleCenter, Margin = new Padding(3, 5, 3, 5) };
        connectedTechnician = new Label { AutoSize = true, Anchor = AnchorStyles.None, Visible = false, TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false };
        connect = new Button { Dock = DockStyle.Fill, Height = 45, Text = "Conectar", ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        privilegeMode = new Label { AutoSize = true, Anchor = AnchorStyles.None, Visible = false, TextAlign = ContentAlignment.MiddleCenter };
        elevate = new Button { Dock = DockStyle.Fill, Height = 38, Text = "Elevar permisos de administrador", FlatStyle = FlatStyle.System, Visible = false };
        consentScope = new Label { AutoSize = true, Anchor = AnchorStyles.None, TextAlign = ContentAlignment.MiddleCenter };
        approvalFingerprint = new Button { Dock = DockStyle.Fill, Height = 28, Text = "Ver huella de aprobación", Visible = false };

        startedAsAdministrator = Admin();
        // When elevated, the process working directory moves to the system directory, so relative
        // paths used later do not resolve against the launch folder.
        if (startedAsAdministrator) Environment.CurrentDirectory = Environment.SystemDirectory;
        // The Windows account is resolved only when signed SSH grants are configured; a null
        // sshUser later makes PrepareApiSessionAsync refuse portable consent.
        sshUser = SignedSshGrant.IsConfigured ? SshConsoleConsent.GetCurrentAccount() : null;
        Text = typeof(SupportWindow).Assembly.GetManifestResourceInfo(IsolatedTestCa) is null
            ? "TALVAZO Soporte Remoto"
            : "TALVAZO Soporte Remoto · Prueba aislada";
        SuspendLayout();
        ClientSize = new Size(402, 296);
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = TalvazoSurface;
        ForeColor = TalvazoInk;
        Font = new Font("Segoe UI", 10f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        var iconStream = typeof(SupportWindow).Assembly.GetManifestResourceStream("SoporteTalvazo.Brand.Icon")
            ?? throw new InvalidDataException("No se encontró el icono de Talvazo.");
        var brandIcon = new Icon(iconStream);
        Icon = brandIcon;
        var brand = CreateColumn(new Padding(30, 14, 30, 14));
        brand.BackColor = Color.White;
        brand.ColumnCount = 2;
        brand.ColumnStyles.Clear();
        brand.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        brand.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var mark = new PictureBox
        {
            Size = new Size(44, 44), Margin = new Padding(0, 0, 14, 0),
            Anchor = AnchorStyles.Left, SizeMode = PictureBoxSizeMode.Zoom, AccessibleName = "Talvazo"
        };
        // The mark image is optional. It is copied into a new Bitmap so the resource stream can be
        // disposed at once; a missing resource leaves the picture empty.
        using (var markStream = typeof(SupportWindow).Assembly.GetManifestResourceStream("SoporteTalvazo.Brand.Mark"))
        if (markStream is not null) { using var image = Image.FromStream(markStream); mark.Image = new Bitmap(image); }
        var titleFont = new Font(Font.FontFamily, 18f, FontStyle.Bold);
        var title = new Label { AutoSize = true, Anchor = AnchorStyles.Left, Text = "Soporte remoto", Font = titleFont };
        brand.Controls.Add(mark, 0, 0); brand.Controls.Add(title, 1, 0);
        Disposed += (_, _) => { mark.Image?.Dispose(); titleFont.Dispose(); brandIcon.Dispose(); iconStream.Dispose(); };
        body.Controls.Add(new Label { AutoSize = true, Anchor = AnchorStyles.None, Text = "Código de Soporte", TextAlign = ContentAlignment.MiddleCenter });
        code.AccessibleName = "Código de Soporte";
        body.Controls.Add(code);
        // The consent text also becomes the connect button's accessible description and tooltip,
        // so all three always describe the same scope.
        consentScope.Text = UsePortableConsent || sshUser is not null
            ? (startedAsAdministrator
                ? "Al conectar autorizas el escritorio y la consola SSH en modo administrador."
                : "Al conectar autorizas al técnico a controlar tu escritorio y usar la consola SSH.")
            : "Al conectar autorizas al técnico a controlar tu escritorio.";
        body.Controls.Add(consentScope);
        connect.FlatAppearance.BorderSize = 0;
        StyleConnectButton(false);
        body.Controls.Add(connect);
        connect.AccessibleDescription = consentScope.Text;
        var scopeHint = new ToolTip();
        scopeHint.SetToolTip(connect, connect.AccessibleDescription);
        Disposed += (_, _) => scopeHint.Dispose();
        body.Controls.Add(status);
        body.Controls.Add(connectedTechnician);
        body.Controls.Add(approvalFingerprint);
        body.Controls.Add(privilegeMode); body.Controls.Add(elevate);
        windowLayout.Controls.Add(brand);
        windowLayout.Controls.Add(body);
        viewport.Controls.Add(windowLayout);
        Controls.Add(viewport);
        ResumeLayout(true);
        Shown += (_, _) => FitToWorkingArea();
        DpiChanged += (_, _) => ScheduleWindowFit();
        // Moving within one screen does nothing; a refit runs only when the window lands on a
        // screen whose working area differs from the one last fitted.
        LocationChanged += (_, _) => { if (IsHandleCreated && Screen.FromControl(this).WorkingArea != fittedArea) ScheduleWindowFit(); };
        status.TextChanged += (_, _) => ScheduleWindowFit();
        // The shield message needs a native handle and is lost if the handle is recreated, so it
        // is sent on every HandleCreated.
        elevate.HandleCreated += (_, _) => SendMessage(elevate.Handle, 5644 /*BCM_SETSHIELD*/, IntPtr.Zero, new IntPtr(1));
        elevate.Click += async (_, _) => await ElevateVncAsync();
        AcceptButton = connect;
        approvalFingerprint.Click += (_, _) =>
        {
            if (clientKeyFingerprint is not null)
                MessageBox.Show(this, clientKeyFingerprint, "Huella de aprobación", MessageBoxButtons.OK, MessageBoxIcon.Information);
        };
        connect.Click += async (_, _) => await ToggleAsync();
        watchdog.Tick += async (_, _) => await CheckTunnelAsync();
        // e.Cancel must be set before the first await, since WinForms reads it when the handler
        // returns at that point. After the remote disconnect, allowFormClose lets the second
        // Close() go through without re-entering this logic.
        FormClosing += async (_, e) =>
        {
            if (allowFormClose) return;
            if (busy) { e.Cancel = true; status.Text = "Espera a que termine la operación actual antes de cerrar"; return; }
            closing = true;
            if (apiSessionId is not null)
            {
                e.Cancel = true;
                await DisconnectApiSessionAsync(false);
                allowFormClose = true; Close();
                return;
            }
            StopSession();
        };
    }

    /// <summary>
    /// Records the mode and resets nextVncPublish so the new mode is published immediately. The
    /// elevate button shows only when connected, not elevated, with a portable bundle, where
    /// ElevatedVnc is available and no elevated server exists. Calling it while disconnected hides
    /// the mode label and shows the consent scope again.
    /// </summary>
    private void ShowPrivilegeMode(string text, string mode = "standard")
    {
        consentScope.Visible = !connected;
        vncMode = mode;
        nextVncPublish = DateTimeOffset.MinValue;
        privilegeMode.Text = text;
        privilegeMode.Visible = connected;
        elevate.Visible = connected && !startedAsAdministrator && portable is not null && ElevatedVnc.Available && elevatedVnc is null;
        elevate.Enabled = elevation is null;
        ScheduleWindowFit();
        _ = PublishVncIfDueAsync();
    }

    private void ShowInitialVncMode()
    {
        if (startedAsAdministrator) ShowPrivilegeMode("Modo administrador activo", "administrator");
        else ShowPrivilegeMode("Modo estándar", "standard");
    }

    /// <summary>
    /// Swaps the standard VNC server for an elevated one without ending the session. After each
    /// await it re-checks that the same session is still connected, since StopSession may have run
    /// meanwhile. The standard server is stopped before the elevated one starts because both need
    /// port 5900. On failure it tries to bring the standard server back.
    /// </summary>
    private async Task ElevateVncAsync()
    {
        if (!connected || startedAsAdministrator || elevation is not null || elevatedVnc is not null ||
            portable is not { } runtime || session is not { } currentSession) return;
        using var request = new CancellationTokenSource();
        elevation = request;
        ElevatedVnc? pending = null;
        ShowPrivilegeMode("Elevación pendiente de autorización local", "pending");
        try
        {
            // Waits for local authorization of the elevated helper; cancelling the request
            // (StopSession does this) ends the wait with an OperationCanceledException.
            pending = await ElevatedVnc.RequestAsync(runtime.VncDirectory, request.Token);
            request.Token.ThrowIfCancellationRequested();
            if (!connected || !ReferenceEquals(session, currentSession)) return;
            switchingVnc = true;
            ShowPrivilegeMode("Elevación en curso", "switching");
            StopStandardVnc();
            // The encoded password is zeroed as soon as StartAsync returns or throws.
            var password = runtime.EncodeVncPassword();
            try { await pending.StartAsync(password, request.Token); }
            finally { CryptographicOperations.ZeroMemory(password); }
            request.Token.ThrowIfCancellationRequested();
            await WaitUntilAsync(5900, 12, request.Token);
            if (!pending.Running) throw new IOException("UltraVNC elevado terminó durante el arranque.");
            // Setting pending to null hands ownership to elevatedVnc, so the finally block does
            // not dispose the running server.
            elevatedVnc = pending; pending = null;
            Log("UltraVNC elevado verificado. La sesión de soporte continúa.");
            ShowPrivilegeMode("Modo administrador activo", "administrator");
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or UnauthorizedAccessException or InvalidOperationException or OperationCanceledException or TimeoutException)
        {
            pending?.Dispose(); pending = null;
            // A cancelled request or a replaced session means a stop is already under way, so the
            // failure is neither reported nor repaired.
            if (!connected || request.IsCancellationRequested || !ReferenceEquals(session, currentSession)) return;
            Log($"Elevación de UltraVNC no completada (0x{ex.HResult:X8}).");
            // Error code 1223 from the elevation request gets the "cancelled" wording; every other
            // handled error gets "failed".
            var message = ex is Win32Exception { NativeErrorCode: 1223 } ? "Elevación cancelada · modo estándar" : "Elevación fallida · modo estándar";
            if (switchingVnc)
            {
                try
                {
                    // The standard server is restarted only if it is actually gone; if stopping it
                    // had failed earlier, the old process is still running and is kept.
                    if (ownedVnc is null || ownedVnc.HasExited) { StopStandardVnc(); await StartVncAsync(currentSession, request.Token); }
                }
                catch (Exception restore) when (restore is Win32Exception or IOException or InvalidOperationException or TimeoutException or OperationCanceledException)
                {
                    TryStopStandardVnc();
                    message = "Elevación fallida · escritorio no disponible";
                }
            }
            if (connected && ReferenceEquals(session, currentSession)) ShowPrivilegeMode(message, "failed");
        }
        finally
        {
            pending?.Dispose(); switchingVnc = false;
            // elevation is cleared only if it still points at this request, so a newer request is
            // not overwritten.
            if (ReferenceEquals(elevation, request)) elevation = null;
            if (!IsDisposed) elevate.Enabled = true;
        }
    }

    /// <summary>
    /// Closes the job handle first. With a job, the process is not killed directly; the method
    /// waits up to 3 s for it to exit. Without a job, it kills the process tree, tolerating an exit
    /// that races the kill. If the process is still alive after 3 s, IOException is thrown and
    /// ownedVnc stays set.
    /// </summary>
    private void StopStandardVnc()
    {
        var job = standardVncJob; standardVncJob = null; job?.Dispose();
        var process = ownedVnc; if (process is null) return;
        if (!process.HasExited)
        {
            if (job is null)
            {
                try { process.Kill(true); } catch (InvalidOperationException) when (process.HasExited) { }
            }
            if (!process.WaitForExit(3000)) throw new IOException("UltraVNC aún está cerrándose.");
        }
        process.Dispose(); ownedVnc = null;
    }

    /// <summary>
    /// Only the HResult is logged, keeping exception text out of the log.
    /// </summary>
    private void TryStopStandardVnc()
    {
        try { StopStandardVnc(); }
        catch (Exception ex) when (ex is Win32Exception or IOException or InvalidOperationException)
        { Log($"No se confirmó el cierre de UltraVNC (0x{ex.HResult:X8})."); }
    }

    private void ShowApprovalFingerprint(bool visible)
    {
        approvalFingerprint.Visible = visible;
        ScheduleWindowFit();
    }

    /// <summary>
    /// One button, three meanings. While busy, a click cancels the running flow; while connected,
    /// it disconnects; otherwise it connects. The connect path gets an approved session, starts
    /// sshd then VNC, re-checks both are loopback-only, and launches ssh with two reverse forwards.
    /// Only after the tunnel survives an initial delay is the window marked connected.
    /// </summary>
    private async Task ToggleAsync()
    {
        if (busy) { activeFlowCancellation?.Cancel(); return; }
        if (connected)
        {
            if (apiSessionId is not null) await DisconnectApiSessionAsync(true);
            else StopSession();
            return;
        }
        // The button stays enabled during the flow so it can act as "Cancelar".
        busy = true; connect.Enabled = true; connect.Text = "Cancelar"; code.Enabled = false;
        // Six minutes cover the five-minute approval poll plus service startup.
        activeFlowCancellation = new CancellationTokenSource(TimeSpan.FromMinutes(6));
        Log(session is null ? "Inicio de flujo API solicitado" : "Inicio de conexión LAB solicitado y autorizado localmente");
        try
        {
            // PrepareApiSessionAsync returns false only for an empty code, after setting its own
            // status text; the finally block then restores the idle UI.
            if (session is null && !await PrepareApiSessionAsync(activeFlowCancellation.Token)) return;
            if (session is null) throw new InvalidOperationException("La sesión no quedó preparada.");
            activeFlowCancellation.Token.ThrowIfCancellationRequested();
            status.Text = "Iniciando servicios locales...";
            var key = Environment.ExpandEnvironmentVariables(session.PrivateKeyPath);
            if (!File.Exists(key)) throw new FileNotFoundException("Falta la clave privada de la sesión", key);
            await StartSshdAsync(session, activeFlowCancellation.Token);
            activeFlowCancellation.Token.ThrowIfCancellationRequested();
            await StartVncAsync(session, activeFlowCancellation.Token);
            activeFlowCancellation.Token.ThrowIfCancellationRequested();
            // Checked again after both starts, in case either service added a non-loopback
            // listener after its own wait.
            if (!LocalOnly(2222) || !LocalOnly(5900)) throw new InvalidOperationException("Los servicios deben escuchar solo en localhost");
            if (channelControl)
            {
                sshChannel = new SupportChannel(2222); vncChannel = new SupportChannel(5900);
            }
            status.Text = "Conectando…";
            var ssh = new ProcessStartInfo(OpenSsh("ssh.exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
            if (portable is not null)
            {
                ssh.ArgumentList.Add("-F");
                ssh.ArgumentList.Add(portable.PrepareProxySshConfig());
            }
            foreach (var value in new[] {
                "-N", "-T", "-i", key,
                "-o", "IdentitiesOnly=yes", "-o", "BatchMode=yes", "-o", "StrictHostKeyChecking=yes", "-o", "ExitOnForwardFailure=yes",
                "-o", "ServerAliveInterval=15", "-o", "ServerAliveCountMax=3",
                "-R", $"127.0.0.1:{session.SshPort}:127.0.0.1:{sshChannel?.Port ?? 2222}",
                "-R", $"127.0.0.1:{session.VncPort}:127.0.0.1:{vncChannel?.Port ?? 5900}",
                session.SshUser + "@" + session.VpsHost })
                    ssh.ArgumentList.Add(value);
            sshTunnel = Process.Start(ssh) ?? throw new InvalidOperationException("No se pudo iniciar el túnel SSH");
            // The tunnel is judged only by not exiting within 1.8 s; an early exit surfaces ssh's
            // stderr in the error.
            await Task.Delay(1800, activeFlowCancellation.Token);
            if (sshTunnel.HasExited) { var error = await sshTunnel.StandardError.ReadToEndAsync(); throw new InvalidOperationException("Error en túnel SSH: " + error.Trim()); }
            connected = true;
            ShowApprovalFingerprint(false);
            Log("Túneles SSH iniciados; comprobación inicial correcta");
            status.Text = "Asistencia conectada";
            if (technicianName is not null) { connectedTechnician.Text = "Técnico conectado: " + technicianName; connectedTechnician.Visible = true; ScheduleWindowFit(); }
            connect.Text = "Finalizar conexión";
            ShowInitialVncMode(); StyleConnectButton(true);
            nextVncPublish = DateTimeOffset.MinValue;
            watchdog.Start();
            _ = PublishVncIfDueAsync();
        }
        catch (Exception ex)
        {
            // Local processes are stopped first. The server-side revocation and the full credential
            // cleanup follow only if a session id was issued; otherwise the client and the temporary
            // key are dropped here.
            Log("ERROR conectando: " + ex.Message); StopSession();
            // Captured before FinishApiCredentialsAsync clears apiSessionId, since the status
            // message below depends on it.
            var hadApiSession = apiSessionId is not null;
            string? confirmation = null;
            if (hadApiSession)
            {
                confirmation = await RequestApiDisconnectAsync();
                await FinishApiCredentialsAsync(); session = null;
            }
            else
            {
                apiClient?.Dispose(); apiClient = null;
                apiSshKey?.Dispose(); apiSshKey = null;
            }
            if (!closing)
            {
                status.Text = ex is OperationCanceledException ? "Operación cancelada" : "No se pudo conectar. Comprueba el código o solicita uno nuevo.";
                // An unconfirmed revocation replaces the generic failure or cancel message.
                if (hadApiSession && confirmation != "closed") status.Text = "Sesión detenida. El cierre sigue pendiente de confirmación.";
            }
        }
        finally { activeFlowCancellation?.Dispose(); activeFlowCancellation = null; busy = false; connect.Enabled = true; connect.Text = connected ? "Finalizar conexión" : "Conectar"; code.Enabled = !connected; }
    }

    /// <summary>
    /// Turns the typed code into a ready SessionSettings. It creates a temporary SSH key, then
    /// either signs a portable consent and authorizes with it (falling back to redeem on 404) or
    /// redeems and sends a consent with an optional managed-device proof. It then polls status
    /// every 2 s for up to 5 minutes until the server reports ready.
    /// </summary>
    private async Task<bool> PrepareApiSessionAsync(CancellationToken cancellationToken)
    {
        sshConsole = null;
        var normalizedCode = code.Text.Trim();
        if (normalizedCode.Length == 0) { status.Text = "Introduce el código de soporte."; return false; }
        var consentActive = UsePortableConsent || sshUser is not null;
        if (UsePortableConsent && !SignedSshGrant.IsConfigured)
            throw new InvalidOperationException("Este portable no tiene configurada la verificación del permiso SSH.");
        if (UsePortableConsent && sshUser is null)
            throw new InvalidOperationException("La cuenta de Windows actual no admite autenticación por clave de OpenSSH. Usa una cuenta local o de Active Directory compatible.");
        // apiClient is stored on the form before any network call, so the connect failure path in
        // ToggleAsync can dispose it.
        apiClient = CreateApiClient();
        RedeemResponse? response = null;
        if (!UsePortableConsent) response = await apiClient.RedeemAsync(normalizedCode, cancellationToken, Environment.MachineName);
        if (response is not null)
        {
            apiSessionId = response.SessionId; apiClientToken = response.ClientToken;
        }
        // When UsePortableConsent is set, apiSessionId is still null at this point, so a failure
        // from here on disposes the client and key without a remote disconnect.
        portable = PortableComponents.Extract(startedAsAdministrator);
        if ((consentActive || startedAsAdministrator) && portable is null)
        {
            throw new InvalidOperationException("La consola SSH requiere el cliente con OpenSSH integrado.");
        }
        var sshKeygen = OpenSsh("ssh-keygen.exe");
        // The key is named after the session id when one exists, otherwise after a fresh GUID.
        // Elevated runs keep it in the portable session key directory.
        apiSshKey = await TemporarySshKey.CreateAsync(
            response?.SessionId ?? Guid.NewGuid().ToString("D"),
            sshKeygen, cancellationToken,
            startedAsAdministrator ? portable?.SessionKeyDirectory : null);
        // The fingerprint is SHA-256 over the ASCII text "type base64", with any comment dropped.
        // It hashes the text, so it will not match the SHA256 fingerprint ssh-keygen -l prints for
        // the same key.
        var publicParts = apiSshKey.PublicKey.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (publicParts.Length < 2) throw new InvalidOperationException("No se pudo calcular la huella de la clave temporal.");
        var fingerprintSource = publicParts[0] + " " + publicParts[1];
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(fingerprintSource))).ToLowerInvariant();
        clientKeyFingerprint = fingerprint;
        var portableSessionCreated = false;
        if (UsePortableConsent)
        {
            var consentPayload = TalvazoApiV1Client.PortableConsentPayload(normalizedCode, apiSshKey.PublicKey, consentActive);
            string signature;
            try
            {
                // The consent payload is signed by the temporary key under a fixed namespace, then
                // zeroed whether signing succeeds or not.
                signature = await apiSshKey.SignAsync(sshKeygen, "soportesiscom-portable-consent-v1", consentPayload, cancellationToken);
            }
            finally { CryptographicOperations.ZeroMemory(consentPayload); }
            try
            {
                response = await apiClient.AuthorizePortableAsync(normalizedCode, apiSshKey.PublicKey, signature, Environment.MachineName, cancellationToken, consentActive);
                portableSessionCreated = true;
            }
            catch (TalvazoApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                response = await apiClient.RedeemAsync(normalizedCode, cancellationToken, Environment.MachineName);
            }
            // From here on apiSessionId is set, so a failure triggers the remote disconnect path
            // in ToggleAsync.
            apiSessionId = response.SessionId; apiClientToken = response.ClientToken;
        }
        if (portableSessionCreated)
        {
            status.Text = "Preparando la asistencia…";
        }
        else
        {
            var consentResponse = response ?? throw new InvalidOperationException("No se pudo canjear el código.");
            if (consentActive && portable is null)
                throw new InvalidOperationException("La consola SSH requiere el cliente con OpenSSH integrado.");
            (string SessionId, long Issued, string Signature)? managedProof = null;
            try
            {
                managedProof = ManagedDeviceConsent.Sign(
                    ApiBaseUrl, consentResponse.SessionId, consentResponse.Technician, fingerprint, consentActive);
            }
            catch (Exception ex) when (ex is CryptographicException or UnauthorizedAccessException or System.Security.SecurityException or InvalidOperationException)
            {
                // Sin certificado gestionado se conserva la aprobación manual;
                // el error sanitizado evita colocar excepciones locales en la UI.
                Log($"Certificado de equipo no disponible (0x{ex.HResult:X8}). La sesión requiere aprobación manual.");
            }
            // The fingerprint button appears only when no managed proof exists, so the user can
            // read the value for manual approval.
            ShowApprovalFingerprint(!managedProof.HasValue);

            await apiClient.ConsentAsync(
                consentResponse.SessionId,
                consentResponse.ClientToken,
                true,
                apiSshKey.PublicKey,
                cancellationToken,
                consentActive,
                managedProof is { } proof ? new ManagedDeviceProof(proof.SessionId, proof.Issued, proof.Signature) : null);
            status.Text = "Esperando al técnico…";
        }

        var activeSession = response ?? throw new InvalidOperationException("No se pudo identificar la sesión.");
        var deadline = DateTimeOffset.UtcNow.AddMinutes(5);
        // The local variable status shadows the status label, which is why the label is written as
        // this.status inside the loop.
        while (DateTimeOffset.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var status = await apiClient.GetStatusAsync(activeSession.SessionId, activeSession.ClientToken, cancellationToken);
            if (status.Status == "ready")
            {
                // A ready status must name the central host exactly, carry a user, both ports and
                // an expiry in the future; anything else is a protocol error, not a retry.
                if (!(string.Equals(status.VpsHost, CentralHost, StringComparison.Ordinal) && status.SshUser != null && status.SshPort != null && status.VncPort != null && status.ExpiresAt != null && status.ExpiresAt > DateTimeOffset.UtcNow))
                {
                    throw new TalvazoApiProtocolException();
                }
                if (consentActive)
                {
                    // A missing grant is retried after 1 s only while preparation is running; any
                    // other preparation state without a grant fails.
                    if (status.SshGrant == null)
                    {
                        if (status.PreparationState != "running") throw new InvalidOperationException("El servidor no entregó el permiso SSH firmado.");
                        await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                        continue;
                    }
                    var sshGrant = status.SshGrant;
                    var consentedSessionId = activeSession.SessionId;
                    var consentedTechnician = activeSession.Technician ?? "";
                    var consentedFingerprint = fingerprint;
                    var consentedExpiry = status.ExpiresAt!.Value;
                    // Verify ties the signed grant to this session id, technician, key fingerprint
                    // and expiry, and yields the account the SSH console may use.
                    var account = SignedSshGrant.Verify(sshGrant, consentedSessionId, consentedTechnician, consentedFingerprint, consentedExpiry);
                    sshConsole = new SshConsoleConsent(sshUser!, account);
                    // El grant firmado transporta cuenta, sesión, técnico, clave y vencimiento.
                }
                channelControl = status.ChannelControl;
                // The status name is used only if it is 1–80 characters with no control
                // characters; otherwise the name from redeem or authorize is used.
                technicianName = status.TechnicianName is { Length: > 0 and <= 80 } other && !other.Any(char.IsControl) ? other : activeSession.Technician;
                session = new SessionSettings
                {
                    SessionId = activeSession.SessionId,
                    SshUser = status.SshUser,
                    SshPort = status.SshPort.Value,
                    VncPort = status.VncPort.Value,
                    VpsHost = CentralHost,
                    ExpiresAt = status.ExpiresAt.Value,
                    PrivateKeyPath = apiSshKey.PrivateKeyPath,
                    VncDirectory = @"%LOCALAPPDATA%\TalvazoVNC-Prueba",
                    SshdConfigPath = @"C:\ProgramData\TalvazoSSH-Lab\sshd_config"
                };
                this.status.Text = "Sesión aprobada · preparando servicios";
                return true;
            }
            // These states end the wait at once instead of running to the deadline.
            if (status.Status is "denied" or "closing" or "closed")
                throw new InvalidOperationException("La sesión fue rechazada o cerrada antes de conectar.");
            if (status.PreparationState is "failed" or "cancelled")
                throw new InvalidOperationException("El servidor no pudo preparar la sesión. No se inició ninguna conexión local.");
            this.status.Text = status.Status == "authorized" ? "Preparando la asistencia…" : "Esperando al técnico…";
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
        }
        throw new TimeoutException("La sesión no se preparó dentro del tiempo límite.");
    }

    /// <summary>
    /// Without the embedded certificate, it returns a client for the production URL. With it, it
    /// returns a client for a loopback endpoint whose handler ignores redirects, cookies and
    /// proxies. That handler accepts a server certificate only if name and other policy checks pass
    /// and its chain ends at exactly the embedded authority.
    /// </summary>
    private TalvazoApiV1Client CreateApiClient()
    {
        using var testCaStream = typeof(SupportWindow).Assembly.GetManifestResourceStream(IsolatedTestCa);
        if (testCaStream is null)
            return new TalvazoApiV1Client(ApiBaseUrl);

        using var buffer = new MemoryStream();
        testCaStream.CopyTo(buffer);
        // La autoridad sólo existe dentro de este artefacto.
        var testCa = X509CertificateLoader.LoadCertificate(buffer.ToArray());
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false,
            ServerCertificateCustomValidationCallback = (_, certificate, _, errors) =>
                {
                    // All error bits except chain errors are masked in: name mismatch alone gives
                    // a non-zero value and is rejected, while chain errors alone reach the custom
                    // chain check.
                    if (certificate is not X509Certificate2 leaf || (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != 0)
                    {
                        Log($"TLS de laboratorio: nombre de servidor o certificado incorrecto ({errors})");
                        return false;
                    }
                    using var chain = new X509Chain();
                    chain.ChainPolicy.ExtraStore.Add(testCa);
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    // Requires the server-authentication extended key usage along the chain.
                    chain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.1"));
                    // An unknown root is allowed above only so that this check can require the embedded CA.
                    var chainValid = chain.Build(leaf) && chain.ChainElements[chain.ChainElements.Count - 1].Certificate.RawData.SequenceEqual(testCa.RawData);
                    if (!chainValid)
                    {
                        Log($"TLS de laboratorio: cadena inválida ({string.Join(", ", chain.ChainStatus.Select(static status => status.Status))})");
                    }
                    return chainValid;
                }
        };
        return new TalvazoApiV1Client("https://127.0.0.1:18770/", handler);
    }

    /// <summary>
    /// Stops local processes first, then asks the server to revoke, then drops all credentials.
    /// apiDisconnectInProgress ignores re-entry, and busy blocks closing meanwhile. The warning
    /// dialog appears only for a user-requested disconnect that the server did not confirm.
    /// </summary>
    private async Task DisconnectApiSessionAsync(bool showResult)
    {
        if (apiDisconnectInProgress) return;
        apiDisconnectInProgress = true;
        busy = true; connect.Enabled = false;
        StopSession();
        var remoteStatus = await RequestApiDisconnectAsync();
        await FinishApiCredentialsAsync();
        status.Text = remoteStatus == "closed"
            ? "Desconectado · revocación confirmada por servidor"
            : "Desconectado localmente · revocación remota pendiente de confirmación";
        apiDisconnectInProgress = false;
        busy = false; connect.Enabled = true;
        if (showResult && remoteStatus != "closed")
            MessageBox.Show(
                "Los procesos locales se han detenido. El servidor aceptó o no pudo confirmar la solicitud de revocación; " +
                "la caducidad del servidor sigue siendo necesaria.",
                "Revocación pendiente", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Returns "closed" if the server confirms, either at once or within 20 s of polling at 1 s
    /// intervals. It returns null if any credential is missing, the deadline passes or a call
    /// throws.
    /// </summary>
    private async Task<string?> RequestApiDisconnectAsync()
    {
        if (apiClient is null || apiSessionId is null || apiClientToken is null) return null;
        try
        {
            var response = await apiClient.DisconnectAsync(apiSessionId, apiClientToken);
            if (response.Status == "closed") return response.Status;

            var deadline = DateTimeOffset.UtcNow.AddSeconds(20);
            while (DateTimeOffset.UtcNow < deadline)
            {
                await Task.Delay(1000);
                var status = await apiClient.GetStatusAsync(apiSessionId, apiClientToken);
                if (status.Status == "closed") return status.Status;
            }
        }
        catch (Exception ex)
        {
            // Desconexión local ya completada; un fallo remoto no debe reabrir sesión ni exigir reintentos.
            // Sólo se conserva el tipo del fallo para diagnosticar sin revelar credenciales.
            Log("No se pudo confirmar la revocación remota (" + ex.GetType().Name + ")");
        }
        return null;
    }

    /// <summary>
    /// Disposes the temporary key, portable bundle and client, and clears the session, token and
    /// typed code; all of it runs synchronously before the completed task is awaited.
    /// </summary>
    private async Task FinishApiCredentialsAsync()
    {
        apiSshKey?.Dispose(); apiSshKey = null; sshConsole = null;
        clientKeyFingerprint = null;
        portable?.Dispose(); portable = null;
        apiClient?.Dispose(); apiClient = null;
        apiClientToken = null; apiSessionId = null;
        session = null;
        code.Clear();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Sends the VNC password, SSH host key, console user and current mode to the server at most
    /// once every 20 s. The next time is set before the await, so overlapping calls return at the
    /// gate. Listed network and protocol errors are dropped and the call is retried when next due.
    /// </summary>
    private async Task PublishVncIfDueAsync()
    {
        if (!connected || publishingVnc || DateTimeOffset.UtcNow < nextVncPublish ||
            apiClient is null || apiSessionId is null || apiClientToken is null ||
            portable?.VncPassword is not { } password) return;
        publishingVnc = true; nextVncPublish = DateTimeOffset.UtcNow.AddSeconds(20);
        try { await apiClient.PublishVncCredentialAsync(apiSessionId, apiClientToken, password, CancellationToken.None, portable.SshHostPublicKey, sshConsole?.User, vncMode); }
        catch (Exception ex) when (ex is TalvazoApiException or TalvazoApiProtocolException or HttpRequestException or TimeoutException or OperationCanceledException or ObjectDisposedException) { }
        finally { publishingVnc = false; }
    }

    /// <summary>
    /// Tears down in a fixed order: watchdog, channels, tunnel, elevation and elevated VNC,
    /// standard VNC, the owned sshd, then portable components and UI. It does not clear session or
    /// API credentials; FinishApiCredentialsAsync does that. Each step swallows its own errors so
    /// later steps still run.
    /// </summary>
    private void StopSession()
    {
        watchdog.Stop();
        connected = false; technicianName = null; connectedTechnician.Visible = false; connectedTechnician.Text = "";
        Log("Deteniendo sesión local");
        sshChannel?.Dispose(); vncChannel?.Dispose(); sshChannel = null; vncChannel = null; channelControl = false; closedSshRequest = null; closedVncRequest = null;
        try { if (sshTunnel is { HasExited: false }) { sshTunnel.Kill(true); sshTunnel.WaitForExit(1500); } } catch { }
        try { sshTunnel?.Dispose(); } catch { }
        sshTunnel = null;
        elevation?.Cancel(); elevatedVnc?.Dispose(); elevatedVnc = null;
        TryStopStandardVnc();
        // The sshd is killed only while session still holds its config path and IsLabSshd confirms
        // the PID; otherwise only the recorded PID is forgotten.
        if (ownedSshdPid is { } pid && session is not null)
        {
            try
            {
                var config = portable is null ? Environment.ExpandEnvironmentVariables(session.SshdConfigPath) : session.SshdConfigPath;
                if (IsLabSshd(pid, config)) { using var p = Process.GetProcessById(pid); p.Kill(true); p.WaitForExit(1500); }
            }
            catch { }
        }
        ownedSshdPid = null; sshJob?.Dispose(); sshJob = null;
        portable?.Dispose(); portable = null; sshConsole = null;
        clientKeyFingerprint = null; ShowApprovalFingerprint(false);
        // ShowPrivilegeMode runs after connected is false, so it hides the mode label and elevate
        // button and its publish call returns at the gate.
        connect.Text = "Conectar"; ShowPrivilegeMode("", "standard"); StyleConnectButton(false); status.Text = "Desconectado"; code.Enabled = true;
    }
}
