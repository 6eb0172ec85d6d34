/*
 * A client for the central server's v1 routes. Each public call goes through SendAsync, which adds
 * the Bearer header only when given a token and writes the body as JSON using its runtime type. It
 * turns an HTTP error into TalvazoApiException, and turns a reply that is null, not JSON or
 * missing a required field into TalvazoApiProtocolException. The classes after the client are the
 * JSON shapes of the requests and replies.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Talvazo.Api.V1;

/// <summary>
/// Client of the central server's API v1: JSON over HTTPS with the web defaults of System.Text.Json,
/// the session's client token sent as a Bearer token.
/// </summary>
public sealed class TalvazoApiV1Client : IDisposable
{
    /// <summary>
    /// Shared by every call; the web defaults write camelCase names and match them
    /// case-insensitively when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient http;

    public TalvazoApiV1Client(string baseUrl) : this(baseUrl, new HttpClientHandler()) { }

    public TalvazoApiV1Client(string baseUrl, HttpMessageHandler handler)
    {
        // The routes are relative, so under standard Uri rules a baseUrl path without a trailing
        // slash loses its last segment when they are resolved.
        http = new HttpClient(handler) { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>The exact bytes the temporary key signs, and the server verifies, for a portable consent.</summary>
    public static byte[] PortableConsentPayload(string code, string publicKey, bool consentActive) =>
        Encoding.UTF8.GetBytes($"code={code}\npublicKey={publicKey.Trim()}\nconsentActive={(consentActive ? 1 : 0)}\n");

    /// <summary>
    /// Portable authorization and redeem send no token: their RedeemResponse is what supplies the
    /// session id and client token for the later routes.
    /// </summary>
    public Task<RedeemResponse> AuthorizePortableAsync(string code, string publicKey, string signature, string machineName, CancellationToken cancellationToken, bool consentActive) =>
        SendAsync<RedeemResponse>(HttpMethod.Post, "api/v1/portable/authorize", null, new PortableAuthorizeRequest { Code = code, PublicKey = publicKey, Signature = signature, MachineName = machineName, ConsentActive = consentActive }, cancellationToken);

    public Task<RedeemResponse> RedeemAsync(string code, CancellationToken cancellationToken, string machineName) =>
        SendAsync<RedeemResponse>(HttpMethod.Post, "api/v1/redeem", null, new RedeemRequest { Code = code, MachineName = machineName }, cancellationToken);

    /// <summary>
    /// The reply is read as DisconnectResponse only to require a JSON object; callers get no value
    /// back.
    /// </summary>
    public Task ConsentAsync(string sessionId, string clientToken, bool approved, string publicKey, CancellationToken cancellationToken, bool consentActive, ManagedDeviceProof? managedProof) =>
        SendAsync<DisconnectResponse>(HttpMethod.Post, $"api/v1/sessions/{Uri.EscapeDataString(sessionId)}/consent", clientToken, new ConsentRequest { Approved = approved, PublicKey = publicKey, ConsentActive = consentActive, ManagedProof = managedProof }, cancellationToken);

    public Task<SessionStatusResponse> GetStatusAsync(string sessionId, string clientToken, CancellationToken cancellationToken = default) =>
        SendAsync<SessionStatusResponse>(HttpMethod.Get, $"api/v1/sessions/{Uri.EscapeDataString(sessionId)}/status", clientToken, null, cancellationToken);

    public Task<DisconnectResponse> DisconnectAsync(string sessionId, string clientToken, CancellationToken cancellationToken = default) =>
        SendAsync<DisconnectResponse>(HttpMethod.Post, $"api/v1/sessions/{Uri.EscapeDataString(sessionId)}/disconnect", clientToken, null, cancellationToken);

    public Task PublishVncCredentialAsync(string sessionId, string clientToken, string password, CancellationToken cancellationToken, string? sshHostPublicKey, string? sshUser, string mode) =>
        SendAsync<DisconnectResponse>(HttpMethod.Post, $"api/v1/sessions/{Uri.EscapeDataString(sessionId)}/vnc", clientToken, new VncCredentialRequest { Password = password, SshHostPublicKey = sshHostPublicKey, SshUser = sshUser, Mode = mode }, cancellationToken);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, string? clientToken, object? body, CancellationToken cancellationToken) where T : class
    {
        using var request = new HttpRequestMessage(method, path);
        if (clientToken is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", clientToken);
        // Serializing with the runtime type writes the concrete request's properties, since the
        // parameter is typed object.
        if (body is not null) request.Content = new StringContent(JsonSerializer.Serialize(body, body.GetType(), Json), Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request, cancellationToken);
        // Only the status code is kept; the error body is not read.
        if (!response.IsSuccessStatusCode) throw new TalvazoApiException(response.StatusCode);
        var text = await response.Content.ReadAsStringAsync();
        try
        {
            // Every reply must be a JSON object; the session routes also name the session they answer for.
            var reply = JsonSerializer.Deserialize<T>(text, Json) ?? throw new TalvazoApiProtocolException();
            // A field missing from the JSON keeps its "" initializer, so {"clientToken":"t"} fails
            // here just as {"sessionId":"","clientToken":"t"} does.
            if (reply is RedeemResponse { SessionId.Length: 0 } or RedeemResponse { ClientToken.Length: 0 } or SessionStatusResponse { Status.Length: 0 })
                throw new TalvazoApiProtocolException();
            return reply;
        }
        catch (JsonException) { throw new TalvazoApiProtocolException(); }
    }

    /// <summary>
    /// HttpClient made from a handler disposes that handler too.
    /// </summary>
    public void Dispose() => http.Dispose();
}

/// <summary>
/// The reply of both redeem and portable authorization.
/// </summary>
public sealed class RedeemResponse
{
    public string SessionId { get; set; } = "";
    public string ClientToken { get; set; } = "";
    public string? Technician { get; set; }
}

public sealed class SessionStatusResponse
{
    public string Status { get; set; } = "";
    /// <summary>
    /// The fields below are null until the server includes them in its reply.
    /// </summary>
    public string? PreparationState { get; set; }
    public string? VpsHost { get; set; }
    public string? SshUser { get; set; }
    public int? SshPort { get; set; }
    public int? VncPort { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public string? SshGrant { get; set; }
    public bool ChannelControl { get; set; }
    public string? TechnicianName { get; set; }
    /// <summary>The technician's latest request to close the SSH channel's open connections.</summary>
    public Guid? SshCloseRequest { get; set; }
    /// <summary>
    /// Like SshCloseRequest, for the VNC channel; the watchdog acts once per id.
    /// </summary>
    public Guid? VncCloseRequest { get; set; }
}

public sealed class DisconnectResponse
{
    /// <summary>
    /// Also the reply type of the consent and VNC routes, whose content is ignored.
    /// </summary>
    public string? Status { get; set; }
}

/// <summary>
/// Only written, never read, so get-only properties suffice for serialization.
/// </summary>
public sealed class ManagedDeviceProof(string sessionId, long issued, string signature)
{
    public string SessionId { get; } = sessionId;
    public long Issued { get; } = issued;
    public string Signature { get; } = signature;
}

public sealed class PortableAuthorizeRequest
{
    public string Code { get; set; } = "";
    public string PublicKey { get; set; } = "";
    public string Signature { get; set; } = "";
    public string MachineName { get; set; } = "";
    /// <summary>
    /// Sent alongside the signed bytes from PortableConsentPayload, which encode the same flag as 1
    /// or 0.
    /// </summary>
    public bool ConsentActive { get; set; }
}

public sealed class RedeemRequest
{
    public string Code { get; set; } = "";
    public string MachineName { get; set; } = "";
}

public sealed class ConsentRequest
{
    public bool Approved { get; set; }
    public string PublicKey { get; set; } = "";
    public bool ConsentActive { get; set; }
    /// <summary>
    /// Null is still written, as "managedProof": null.
    /// </summary>
    public ManagedDeviceProof? ManagedProof { get; set; }
}

public sealed class VncCredentialRequest
{
    public string Password { get; set; } = "";
    public string? SshHostPublicKey { get; set; }
    public string? SshUser { get; set; }
    public string Mode { get; set; } = "";
}

/// <summary>The server answered with an HTTP error.</summary>
public sealed class TalvazoApiException(HttpStatusCode statusCode) : Exception($"La API respondió {(int)statusCode}.")
{
    /// <summary>
    /// Lets callers tell, for example, a 404 from a 401.
    /// </summary>
    public HttpStatusCode StatusCode { get; } = statusCode;
}

/// <summary>The server's reply lacks what the client needs.</summary>
public sealed class TalvazoApiProtocolException() : Exception("Respuesta de la API incompleta o no válida.");

/// <summary>What the server signs in an SSH grant: the consented session, technician, client key and expiry, and the console account it grants.</summary>
public sealed class SshGrantPayload
{
    /// <summary>
    /// Verify compares each of these with the values the client consented to.
    /// </summary>
    public string SessionId { get; set; } = "";
    public string Technician { get; set; } = "";
    public string ClientKeyFingerprint { get; set; } = "";
    /// <summary>
    /// DateTimeOffset equality compares instants, so the same moment written with another offset
    /// still matches.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; set; }
    /// <summary>The technician's public key that the client's sshd authorizes.</summary>
    public string Account { get; set; } = "";
}
