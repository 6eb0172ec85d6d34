using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SoporteTalvazo;

/// <summary>
/// A loopback relay, on a port of its own, to a local service, so that the technician's close
/// request can drop the channel's open connections while the service and the tunnel go on.
/// </summary>
internal sealed class SupportChannel : IDisposable
{
    private readonly int target;
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly HashSet<TcpClient> open = [];

    public SupportChannel(int target)
    {
        this.target = target;
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = AcceptAsync();
    }

    public int Port { get; }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient inbound;
            try { inbound = await listener.AcceptTcpClientAsync(); }
            catch (Exception ex) when (ex is ObjectDisposedException or SocketException or InvalidOperationException) { return; }
            _ = RelayAsync(inbound);
        }
    }

    private async Task RelayAsync(TcpClient inbound)
    {
        var outbound = new TcpClient();
        lock (open) { open.Add(inbound); open.Add(outbound); }
        try
        {
            await outbound.ConnectAsync(IPAddress.Loopback, target);
            using var inboundStream = inbound.GetStream();
            using var outboundStream = outbound.GetStream();
            // Either direction ending ends the connection.
            await Task.WhenAny(inboundStream.CopyToAsync(outboundStream), outboundStream.CopyToAsync(inboundStream));
        }
        catch (Exception ex) when (ex is ObjectDisposedException or SocketException or System.IO.IOException or InvalidOperationException) { }
        finally
        {
            lock (open) { open.Remove(inbound); open.Remove(outbound); }
            inbound.Close(); outbound.Close();
        }
    }

    /// <summary>Drops the channel's open connections; new ones are still relayed.</summary>
    public void CloseConnections()
    {
        TcpClient[] current;
        lock (open) { current = [.. open]; open.Clear(); }
        foreach (var client in current) client.Close();
    }

    public void Dispose()
    {
        listener.Stop();
        CloseConnections();
    }
}
