using System;
using System.Net.Http;
using System.Threading.Tasks;
using Talvazo.Api.V1;

namespace SoporteTalvazo;

internal sealed partial class SupportWindow
{
    /// <summary>
    /// The 3-second watchdog of a connected session: it ends the session when the tunnel has gone,
    /// the session has expired or the server closes it, acts on the technician's channel close
    /// requests and publishes the VNC credential when due.
    /// </summary>
    private async Task CheckTunnelAsync()
    {
        if (!connected || busy || session is null) return;
        var tunnelGone = sshTunnel is not { HasExited: false };
        if (tunnelGone || session.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            Log(tunnelGone ? "El túnel SSH terminó; finalizando sesión" : "La sesión caducó; finalizando sesión");
            await EndWatchedSessionAsync();
            return;
        }
        await PublishVncIfDueAsync();
        // One remote check at a time: a slow server must not pile up requests tick after tick.
        if (checkingRemoteStatus || apiClient is not { } client || apiSessionId is not { } sessionId || apiClientToken is not { } token) return;
        checkingRemoteStatus = true;
        try
        {
            var remote = await client.GetStatusAsync(sessionId, token);
            if (!connected || !ReferenceEquals(client, apiClient)) return;
            if (remote.Status is "closing" or "closed" or "denied")
            {
                Log($"El servidor cerró la sesión ({remote.Status})");
                await EndWatchedSessionAsync();
                return;
            }
            // Each close request id acts once; the same id on later ticks is already done.
            if (remote.SshCloseRequest is { } sshRequest && sshRequest != closedSshRequest && sshChannel is not null)
            {
                closedSshRequest = sshRequest; sshChannel.CloseConnections();
                Log("Canal SSH cerrado a petición del técnico");
            }
            if (remote.VncCloseRequest is { } vncRequest && vncRequest != closedVncRequest && vncChannel is not null)
            {
                closedVncRequest = vncRequest; vncChannel.CloseConnections();
                Log("Canal VNC cerrado a petición del técnico");
            }
        }
        // A failed check is tried again on the next tick.
        catch (Exception ex) when (ex is TalvazoApiException or TalvazoApiProtocolException or HttpRequestException or TimeoutException or OperationCanceledException or ObjectDisposedException)
        {
            Log("Comprobación remota fallida (" + ex.GetType().Name + ")");
        }
        finally { checkingRemoteStatus = false; }
    }

    private async Task EndWatchedSessionAsync()
    {
        if (apiSessionId is not null) await DisconnectApiSessionAsync(false);
        else StopSession();
    }
}
