// Stand-in for the central server, for the isolated test build: API v1 on https://127.0.0.1:18770
// with the test CA's certificate, and the technician's side on /tech. It does the real work: it
// verifies the consent signature with ssh-keygen -Y verify, allocates the remote ports, authorizes
// the session key on the central SSH host (stand-in: Debian's sshd, see run.sh), signs the SSH grant,
// stores the VNC credential and answers status from the session's state.
// Usage: CentralServer <material dir> <portable codes> <redeem-only codes> (codes comma-separated).
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talvazo.Api.V1;

const string ConsentNamespace = "soportesiscom-portable-consent-v1";
var material = Path.GetFullPath(args[0]);
var portableCodes = args[1].Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
var redeemCodes = args[2].Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
var channelControlCodes = new HashSet<string>();
var sessions = new List<Session>();
var grantKey = RSA.Create();
grantKey.ImportFromPem(File.ReadAllText(Path.Combine(material, "grant.key")));
var technicianKey = File.ReadAllText(Path.Combine(material, "technician_key.pub")).Trim();
var centralAuthorizedKeys = Path.Combine(material, "central_authorized_keys");
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var nextPort = 20000;

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 18770, listen =>
    listen.UseHttps(X509Certificate2.CreateFromPemFile(Path.Combine(material, "server.crt"), Path.Combine(material, "server.key")))));
var app = builder.Build();

void Log(string message) => Console.WriteLine($"[{DateTimeOffset.Now:HH:mm:ss}] {message}");

string Fingerprint(string publicKey)
{
    var parts = publicKey.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    return Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(parts[0] + " " + parts[1]))).ToLowerInvariant();
}

Session? Find(string id, HttpRequest request) =>
    sessions.FirstOrDefault(s => s.Id == id && request.Headers.Authorization == "Bearer " + s.ClientToken);

Session NewSession(string code)
{
    var session = new Session { Code = code, ChannelControl = channelControlCodes.Contains(code) };
    sessions.Add(session);
    return session;
}

RedeemResponse Redeemed(Session session) => new() { SessionId = session.Id, ClientToken = session.ClientToken, Technician = session.Technician };

int FreePort()
{
    while (true)
    {
        var port = nextPort++;
        try { var probe = new TcpListener(IPAddress.Loopback, port); probe.Start(); probe.Stop(); return port; }
        catch (SocketException) { }
    }
}

// Ready: remote ports allocated, the session key allowed to listen on them alone, the grant signed.
void Prepare(Session session)
{
    session.SshPort = FreePort(); session.VncPort = FreePort();
    session.ExpiresAt = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds());
    File.AppendAllText(centralAuthorizedKeys,
        $"restrict,port-forwarding,permitlisten=\"127.0.0.1:{session.SshPort}\",permitlisten=\"127.0.0.1:{session.VncPort}\" {session.PublicKey} session-{session.Id}\n");
    var payload = JsonSerializer.SerializeToUtf8Bytes(new SshGrantPayload
    {
        SessionId = session.Id, Technician = session.Technician, ClientKeyFingerprint = session.Fingerprint, ExpiresAt = session.ExpiresAt.Value, Account = technicianKey
    }, json);
    session.Grant = Convert.ToBase64String(payload) + "." + Convert.ToBase64String(grantKey.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    session.Status = "ready";
    Log($"Sesión {session.Code} lista: consola en 127.0.0.1:{session.SshPort}, escritorio en 127.0.0.1:{session.VncPort}");
}

void Close(Session session, string why)
{
    if (session.Status == "closed") return;
    session.Status = "closed";
    if (File.Exists(centralAuthorizedKeys))
        File.WriteAllLines(centralAuthorizedKeys, File.ReadAllLines(centralAuthorizedKeys).Where(line => !line.EndsWith(" session-" + session.Id)));
    Log($"Sesión {session.Code} cerrada ({why}); clave de túnel revocada");
}

async Task<bool> VerifyConsentAsync(PortableAuthorizeRequest request)
{
    var directory = Directory.CreateTempSubdirectory("consent-");
    try
    {
        var signers = Path.Combine(directory.FullName, "allowed_signers");
        var signature = Path.Combine(directory.FullName, "consent.sig");
        File.WriteAllText(signers, $"client namespaces=\"{ConsentNamespace}\" {request.PublicKey}\n");
        File.WriteAllText(signature, request.Signature);
        using var verify = Process.Start(new ProcessStartInfo("ssh-keygen", ["-Y", "verify", "-f", signers, "-I", "client", "-n", ConsentNamespace, "-s", signature])
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true })!;
        await verify.StandardInput.BaseStream.WriteAsync(TalvazoApiV1Client.PortableConsentPayload(request.Code, request.PublicKey, request.ConsentActive));
        verify.StandardInput.Close();
        await verify.WaitForExitAsync();
        return verify.ExitCode == 0;
    }
    finally { directory.Delete(true); }
}

var gate = new SemaphoreSlim(1);
app.Use(async (context, next) => { await gate.WaitAsync(); try { await next(context); } finally { gate.Release(); } });

app.MapPost("/api/v1/portable/authorize", async (PortableAuthorizeRequest request) =>
{
    // Redeem-only codes answer 404, which sends the client to redeem and consent.
    if (redeemCodes.Contains(request.Code)) return Results.NotFound();
    if (!portableCodes.Contains(request.Code)) { Log($"Código portable desconocido o usado: {request.Code}"); return Results.StatusCode(403); }
    if (!await VerifyConsentAsync(request)) { Log($"Firma de consentimiento no válida para {request.Code}"); return Results.StatusCode(403); }
    portableCodes.Remove(request.Code);
    var session = NewSession(request.Code);
    session.PublicKey = request.PublicKey; session.Fingerprint = Fingerprint(request.PublicKey);
    Log($"Consentimiento portable verificado para {request.Code} desde {request.MachineName}; huella {session.Fingerprint}");
    Prepare(session);
    return Results.Ok(Redeemed(session));
});

app.MapPost("/api/v1/redeem", (RedeemRequest request) =>
{
    if (!redeemCodes.Remove(request.Code)) { Log($"Código desconocido o usado: {request.Code}"); return Results.NotFound(); }
    var session = NewSession(request.Code);
    Log($"Código {request.Code} canjeado desde {request.MachineName}");
    return Results.Ok(Redeemed(session));
});

app.MapPost("/api/v1/sessions/{id}/consent", (string id, ConsentRequest request, HttpRequest http) =>
{
    if (Find(id, http) is not { Status: "pending" } session) return Results.NotFound();
    session.PublicKey = request.PublicKey; session.Fingerprint = Fingerprint(request.PublicKey);
    session.Status = request.Approved ? "consented" : "denied";
    Log($"Consentimiento de {session.Code}: {(request.Approved ? "aprobado" : "rechazado")}; huella {session.Fingerprint}; prueba de equipo {(request.ManagedProof is null ? "ninguna" : "no verificable aquí")}; esperando al técnico");
    return Results.Ok(new DisconnectResponse { Status = session.Status });
});

app.MapGet("/api/v1/sessions/{id}/status", (string id, HttpRequest http) =>
{
    if (Find(id, http) is not { } session) return Results.NotFound();
    var ready = session.Status == "ready";
    return Results.Ok(new SessionStatusResponse
    {
        Status = session.Status, PreparationState = ready ? "done" : null, TechnicianName = session.Technician, ChannelControl = session.ChannelControl,
        VpsHost = ready ? "203.0.113.10" : null, SshUser = ready ? Environment.UserName : null, SshPort = ready ? session.SshPort : null,
        VncPort = ready ? session.VncPort : null, ExpiresAt = session.ExpiresAt, SshGrant = session.Grant,
        SshCloseRequest = session.SshCloseRequest, VncCloseRequest = session.VncCloseRequest
    });
});

app.MapPost("/api/v1/sessions/{id}/disconnect", (string id, HttpRequest http) =>
{
    if (Find(id, http) is not { } session) return Results.NotFound();
    Close(session, "el cliente desconectó");
    return Results.Ok(new DisconnectResponse { Status = session.Status });
});

app.MapPost("/api/v1/sessions/{id}/vnc", (string id, VncCredentialRequest request, HttpRequest http) =>
{
    if (Find(id, http) is not { Status: "ready" } session) return Results.NotFound();
    session.Vnc = request;
    Log($"Credencial VNC de {session.Code} recibida: modo {request.Mode}, cuenta SSH {request.SshUser}");
    return Results.Ok(new DisconnectResponse { Status = "stored" });
});

// The technician's side, for a person (the page) and for the tests (the JSON and the POSTs).
Session? ByCode(string code) => sessions.LastOrDefault(s => s.Code == code);

app.MapGet("/tech", () => Results.Content("<!doctype html><meta charset=utf-8><title>Técnico</title><h1>Sesiones</h1>" + string.Concat(sessions.Select(s =>
    $"<p><b>{s.Code}</b> {s.Status} · huella {s.Fingerprint} · consola 127.0.0.1:{s.SshPort} · escritorio 127.0.0.1:{s.VncPort} · VNC {WebUtility.HtmlEncode(s.Vnc?.Password)} ({s.Vnc?.Mode})" +
    string.Concat(new[] { "accept", "end", "close-ssh", "close-vnc" }.Select(action => $"<form method=post action=/tech/{s.Code}/{action} style=display:inline><button>{action}</button></form>")))) +
    "<form method=post onsubmit=\"this.action='/tech/'+this.code.value+'/channel-control'\">Control de canales para el código <input name=code><button>activar</button></form>", "text/html"));

app.MapGet("/tech/{code}", (string code) => ByCode(code) is { } session ? Results.Ok(session) : Results.NotFound());

app.MapPost("/tech/{code}/{action}", (string code, string action) =>
{
    // Channel control is granted to a code before its session starts.
    if (action == "channel-control") { channelControlCodes.Add(code.ToUpperInvariant()); Log($"Control de canales activado para {code}"); return Results.Ok(new { code, channelControl = true }); }
    if (ByCode(code) is not { } session) return Results.NotFound();
    switch (action)
    {
        case "accept" when session.Status == "consented": Log($"El técnico acepta {code}"); Prepare(session); break;
        case "end": Close(session, "el técnico la finalizó"); break;
        case "close-ssh": session.SshCloseRequest = Guid.NewGuid(); Log($"El técnico pide cerrar el canal SSH de {code}"); break;
        case "close-vnc": session.VncCloseRequest = Guid.NewGuid(); Log($"El técnico pide cerrar el canal VNC de {code}"); break;
        default: return Results.Conflict();
    }
    return Results.Ok(session);
});

Log($"Servidor central de prueba en https://127.0.0.1:18770; códigos portables {args[1]}; códigos de canje {args[2]}");
app.Run();

internal sealed class Session
{
    public string Id { get; } = Guid.NewGuid().ToString("D");
    [JsonIgnore] public string ClientToken { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    public string Code { get; init; } = "";
    public string Technician { get; } = "Técnico de prueba";
    public string Status { get; set; } = "pending";
    public string PublicKey { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public DateTimeOffset? ExpiresAt { get; set; }
    public int? SshPort { get; set; }
    public int? VncPort { get; set; }
    public string? Grant { get; set; }
    public bool ChannelControl { get; init; }
    public Guid? SshCloseRequest { get; set; }
    public Guid? VncCloseRequest { get; set; }
    public VncCredentialRequest? Vnc { get; set; }
}
