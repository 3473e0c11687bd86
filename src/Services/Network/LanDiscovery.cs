/*
 * Lets a host answer UDP discovery questions and lets a client collect those answers into a list
 * of sessions. AnswerAsync binds the discovery port and, while the session stays connected,
 * replies to each exact question with a newline-separated record. FindAsync sends the question to
 * every target, gathers replies until the wait ends, and parses them back into NetSessionInfo.
 * Both sides rely on the shared constants and on the field order: instance, port, players,
 * maximum, details, name.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Serilog;

namespace Thexder.Services.Network;

/// <summary>Descubrimiento de sesiones LAN por UDP broadcast.</summary>
internal static class LanDiscovery
{
    /// <summary>
    /// Host and client must agree on these texts byte for byte; the trailing newline of the prefix
    /// separates it from the first field.
    /// </summary>
    private const string Question = "THEXDER-SESSIONS?3";
    private const string AnswerPrefix = "THEXDER-SESSION!3\n";

    /// <summary>Contesta las preguntas UDP mientras la sesión siga anunciándose.</summary>
    /// <remarks><paramref name="bind" /> permite fijar la interfaz; por defecto se escucha en
    /// todas.</remarks>
    public static async Task AnswerAsync(NetSession session, int port, string details,
        CancellationToken cancel, IPAddress? bind = null)
    {
        UdpClient udp;
        try
        {
            udp = new UdpClient(AddressFamily.InterNetwork);
            // ReuseAddress keeps the bind from failing when another socket with the same option
            // already holds the port.
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(bind ?? IPAddress.Any, port));
        }
        catch (SocketException ex)
        {
            // A bind failure only logs a warning and ends discovery, instead of throwing to the
            // caller.
            Log.Warning(ex, "LAN discovery is not available on UDP port {Port}", port);
            return;
        }

        using (udp)
            while (!cancel.IsCancellationRequested && session.Connected)
            {
                UdpReceiveResult result;
                // Cancellation ends the loop quietly, while other receive errors are skipped so
                // listening goes on.
                try { result = await udp.ReceiveAsync(cancel).ConfigureAwait(false); }
                catch (Exception) when (cancel.IsCancellationRequested) { return; }
                catch (SocketException) { continue; }

                if (Encoding.ASCII.GetString(result.Buffer) != Question) continue;
                // The loop keeps running, so answers resume if Accepting turns true again.
                if (!session.Accepting) continue;   // partida empezada: no se anuncia

                // Newlines in details become spaces because newline is the separator, so
                // "2v2\nmap" is sent as "2v2 map". The name goes last, so it may keep its own
                // newlines.
                string answer = AnswerPrefix + $"{session.Instance:N}\n{session.Port}\n{session.Players.Count}"
                    + $"\n{session.MaxPlayers}\n{details.Replace('\n', ' ')}\n{session.SessionName}";
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                try { await udp.SendAsync(bytes, result.RemoteEndPoint, cancel).ConfigureAwait(false); }
                catch (SocketException) { }
            }
    }

    /// <summary>Busca sesiones en la red local durante <paramref name="wait" />.</summary>
    /// <remarks><paramref name="targets" /> fija las direcciones preguntadas; por defecto, las
    /// de broadcast y el propio equipo.</remarks>
    public static async Task<IReadOnlyList<NetSessionInfo>> FindAsync(int port, TimeSpan wait,
        CancellationToken cancel = default, IEnumerable<IPAddress>? targets = null)
    {
        Dictionary<Guid, NetSessionInfo> found = new();
        using UdpClient udp = new(AddressFamily.InterNetwork) { EnableBroadcast = true };
        // If every given target is loopback, the socket binds to loopback, otherwise to any
        // interface. Port 0 lets the system choose a free local port.
        udp.Client.Bind(new IPEndPoint(targets != null && targets.All(IPAddress.IsLoopback) ? IPAddress.Loopback : IPAddress.Any, 0));
        byte[] question = Encoding.ASCII.GetBytes(Question);
        // Broadcast (que el SO no siempre envía) y también cada dirección de broadcast de
        // las interfaces locales, y el propio equipo.
        foreach (IPAddress target in targets ?? BroadcastAddresses())
            try { await udp.SendAsync(question, new IPEndPoint(target, port), cancel).ConfigureAwait(false); }
            catch (SocketException) { }

        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // Receiving stops after the wait or on the caller's cancellation, whichever comes first.
        timeout.CancelAfter(wait);
        while (true)
        {
            UdpReceiveResult result;
            try { result = await udp.ReceiveAsync(timeout.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (SocketException) { continue; }

            string answer = Encoding.UTF8.GetString(result.Buffer);
            if (!answer.StartsWith(AnswerPrefix, StringComparison.Ordinal)) continue;
            // The limit of 6 leaves any newlines inside the last field, the name, unsplit.
            string[] fields = answer[AnswerPrefix.Length..].Split('\n', 6);
            if (fields.Length != 6 || !Guid.TryParse(fields[0], out Guid instance)
                || !int.TryParse(fields[1], out int sessionPort)
                || !int.TryParse(fields[2], out int players)
                || !int.TryParse(fields[3], out int max)) continue;

            // The host address is taken from the packet's sender and the port from the reply.
            // TryAdd keeps only the first reply per instance, so answers reached through both
            // broadcast and loopback give one entry.
            found.TryAdd(instance, new NetSessionInfo(new IPEndPoint(result.RemoteEndPoint.Address, sessionPort),
                fields[5], players, max, instance, fields[4]));
        }
        return found.Values.OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private static IEnumerable<IPAddress> BroadcastAddresses()
    {
        List<IPAddress> result = new() { IPAddress.Broadcast, IPAddress.Loopback };
        foreach (System.Net.NetworkInformation.NetworkInterface nic in
            System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
            foreach (var address in nic.GetIPProperties().UnicastAddresses)
            {
                if (address.Address.AddressFamily != AddressFamily.InterNetwork || address.IPv4Mask is null) continue;
                byte[] bytes = address.Address.GetAddressBytes(), mask = address.IPv4Mask.GetAddressBytes();
                byte[] broadcast = new byte[4];
                for (int i = 0; i < 4; i++) broadcast[i] = (byte)(bytes[i] | ~mask[i]);
                result.Add(new IPAddress(broadcast));
            }
        }
        // Distinct drops repeats when several addresses share a subnet.
        return result.Distinct();
    }
}
