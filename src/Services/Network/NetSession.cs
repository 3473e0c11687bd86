using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Serilog;
using Thexder.Core.Game;

namespace Thexder.Services.Network;

/// <summary>The TCP link: a <see cref="INetLink"/> the game logic drives, plus the plumbing
/// that turns sockets into that port.</summary>
/// <remarks>
/// The game stays single-threaded; the reader and accept loops only fill queues that the game
/// and <see cref="Poll"/> drain on their own thread. A closed session has nothing left to call.
///
/// THE SESSION: a host listens and keeps one reader per joiner reading frames off the socket;
/// a joiner dials in and the same reader serves its one link. A joiner that needs to reach
/// another player hands the host a <c>Data</c> frame and the host relays it. That is the whole
/// topology — star, with the host in the middle.
/// </remarks>
internal sealed class NetSession : INetLink, IDisposable
{
    public const int DefaultPort = 47624;

    /// <summary>Send to everyone else in the game.</summary>
    public const int AllPlayers = 0;

    private const int ProtocolVersion = 1;
    /// <summary>
    /// This caps the body length field. ReadFrameAsync checks it before allocating, so a bad length
    /// cannot make it allocate an outsized buffer.
    /// </summary>
    private const int MaxMessage = 1 << 20;   // anything larger is refused

    private enum Kind : byte
    {
        Hello = 1,      // joiner → host: version, name
        Welcome = 2,    // host → joiner: your id, the roster, the session
        Refused = 3,    // host → joiner: why not
        Joined = 4,     // host → everyone: someone is in
        Left = 5,       // host → everyone: someone is out
        /// <summary>
        /// The body is from id, to id, byte count and then the bytes. The host fills in from itself
        /// and ignores the sender's value.
        /// </summary>
        Data = 6,       // → a player → another (or → 0), relayed by the host
    }

    private TcpListener? listener;
    private bool disposed;

    // The dialog thread reads these to draw the lobby; the socket threads read them to relay.
    // One lock guards the lot — they change rarely and are never read in a hot loop.
    private readonly ConcurrentQueue<NetMessage> inbox = new();
    private readonly ConcurrentQueue<Action> events = new();   // host → UI, drained by Poll()
    private readonly Dictionary<int, NetPlayer> players = [];
    private readonly Dictionary<int, Peer> peers = [];
    private readonly object gate = new();
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// The host is always 1. Ids only ever count up, so a player who leaves leaves a gap that is
    /// never reused.
    /// </summary>
    private int nextId = 2;

    /// <summary>Identifies this session instance to the launcher (host or join), so a stale
    /// callback from a session the user has since left drives nothing.</summary>
    public Guid Instance { get; } = Guid.NewGuid();

    /// <summary>The host lets new players in while this is set.</summary>
    public bool Accepting { get; set; } = true;

    /// <summary>Cleared when this player is no longer in the game — the session was closed, or
    /// the link to the host was lost.</summary>
    public bool Connected { get; private set; } = true;

    public bool IsHost { get; }
    public string SessionName { get; private set; }
    public int MaxPlayers { get; private set; }
    public int LocalId { get; private set; }
    public int Port { get; private set; }

    public event Action<NetPlayer>? PlayerJoined;
    public event Action<NetPlayer>? PlayerLeft;

    /// <summary>The session ended for this player — the link to the host dropped. The reason
    /// is for the log.</summary>
    public event Action<string>? Disconnected;

    /// <summary>The roster, lowest id first — which, in a session that has only grown, is the
    /// order players joined.</summary>
    public IReadOnlyList<NetPlayer> Players
    {
        get
        {
            lock (gate)
            {
                return players.Values.OrderBy(player => player.Id).ToList();
            }
        }
    }

    private NetSession(bool isHost, string sessionName, int maxPlayers)
    {
        IsHost = isHost;
        SessionName = sessionName;
        MaxPlayers = maxPlayers;
    }

    /// <summary>Starts listening for players.</summary>
    public static NetSession Host(string sessionName, string playerName, int maxPlayers, int port = DefaultPort, IPAddress? bind = null)
    {
        var session = new NetSession(true, sessionName, maxPlayers) { LocalId = 1 };

        session.players[1] = new NetPlayer(1, playerName);
        session.listener = new TcpListener(bind ?? IPAddress.Any, port);
        session.listener.Start();
        // This reads the port back from the socket, so passing port 0 reports the port the OS
        // actually chose.
        session.Port = ((IPEndPoint) session.listener.LocalEndpoint).Port;
        _ = Task.Run(session.AcceptLoop);

        Log.Information("Hosting network game {Session} on port {Port}", sessionName, session.Port);
        return session;
    }

    /// <summary>Connects to a host and waits for the welcome. Throws if the host refuses, or if
    /// nothing answers within the timeout.</summary>
    public static async Task<NetSession> JoinAsync(IPEndPoint host, string playerName, CancellationToken cancel = default)
    {
        // NoDelay sends small frames at once instead of holding them back to batch them.
        var client = new TcpClient { NoDelay = true };

        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);

            // One ten-second budget covers connect, Hello and the answer together. The caller's
            // token can still end it sooner.
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            await client.ConnectAsync(host, timeout.Token).ConfigureAwait(false);

            var stream = client.GetStream();

            await WriteFrameAsync(stream, Kind.Hello, w =>
            {
                w.Write(ProtocolVersion);
                w.Write(playerName);
            }, timeout.Token).ConfigureAwait(false);

            var (kind, payload) = await ReadFrameAsync(stream, timeout.Token).ConfigureAwait(false);
            using var reader = new BinaryReader(new MemoryStream(payload), System.Text.Encoding.UTF8);

            if (kind == Kind.Refused)
            {
                throw new InvalidOperationException(reader.ReadString());
            }

            if (kind != Kind.Welcome)
            {
                throw new InvalidDataException("Unexpected answer from the host.");
            }

            // A joiner's Port is the host's port, not a local one.
            var session = new NetSession(false, "", 0) { LocalId = reader.ReadInt32(), Port = host.Port };

            session.SessionName = reader.ReadString();
            session.MaxPlayers = reader.ReadInt32();

            // The roster includes the host and this joiner.
            var count = reader.ReadInt32();

            for (var index = 0; index < count; index++)
            {
                var player = new NetPlayer(reader.ReadInt32(), reader.ReadString());

                session.players[player.Id] = player;
            }

            // Id 1 is always the host, which is a joiner's only peer.
            var peer = new Peer(1, client);

            session.peers[1] = peer;
            // The reader starts only once the roster is filled. Frames sent after the Welcome wait
            // in the socket until then.
            _ = Task.Run(() => session.ReadLoop(peer));

            Log.Information("Joined network game {Session} as player {Id}", session.SessionName, session.LocalId);
            return session;
        }
        catch
        {
            // Refusal, timeout and bad answers all end here, so the socket never outlives a failed
            // join.
            client.Dispose();
            throw;
        }
    }

    // INetLink

    /// <summary>Sends a game packet to a player, or to everyone else (<see cref="AllPlayers"/>).
    /// From a host every send is the relay's job; from a joiner anything goes via the host —
    /// there is no joiner-to-joiner socket.</summary>
    public void Send(int to, ReadOnlySpan<byte> payload)
    {
        if (!Connected || disposed)
        {
            return;                              // the game has not noticed it is over yet
        }

        // A span cannot be captured by the frame lambdas or kept in the inbox, so it is copied
        // once here.
        var data = payload.ToArray();

        if (IsHost)
        {
            Route(LocalId, to, data);
        }
        else if (peers.TryGetValue(1, out var host))
        {
            // The from field is informational; the host replaces it with the id of the socket the
            // frame arrived on.
            host.Send(Kind.Data, w =>               // a joiner has exactly one socket
            {
                w.Write(LocalId);
                w.Write(to);
                w.Write(data.Length);
                w.Write(data);
            });
        }
    }

    /// <summary>Drains events that came from the socket threads and applies them on the caller's
    /// thread — the UI's, in practice. Everything the launcher draws is fed from here.</summary>
    public void Poll()
    {
        while (events.TryDequeue(out var action))
        {
            // Handlers run here, on the caller's thread, never on a socket thread.
            action();
        }
    }

    public bool TryReceive(out NetMessage message) => inbox.TryDequeue(out message!);

    bool INetLink.TryReceive(out int from, out byte[] data)
    {
        if (inbox.TryDequeue(out var message))
        {
            (from, data) = (message.From, message.Data);
            return true;
        }

        (from, data) = (0, []);
        return false;
    }

    public string? PlayerName(int id)
    {
        lock (gate)
        {
            return players.TryGetValue(id, out var player) ? player.Name : null;
        }
    }

    // Host: accepting and admitting

    private async Task AcceptLoop()
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient raw;

            try
            {
                raw = await listener!.AcceptTcpClientAsync(stop.Token).ConfigureAwait(false);
            }
            catch (Exception) when (stop.IsCancellationRequested)
            {
                break;
            }
            catch (SocketException ex)
            {
                Log.Warning(ex, "Accept failed");
                continue;
            }

            raw.NoDelay = true;
            // Each admission runs on its own task, so a slow Hello does not block further accepts.
            _ = Task.Run(() => Admit(raw));
        }
    }

    private async Task Admit(TcpClient client)
    {
        NetPlayer joined = null!;

        try
        {
            var stream = client.GetStream();
            var (kind, payload) = await ReadFrameAsync(stream, stop.Token).ConfigureAwait(false);

            // Anything but a Hello is dropped without a reply.
            if (kind != Kind.Hello)
            {
                client.Dispose();
                return;
            }

            using var reader = new BinaryReader(new MemoryStream(payload), System.Text.Encoding.UTF8);
            var version = reader.ReadInt32();
            var name = reader.ReadString();

            if (version != ProtocolVersion)
            {
                // The joiner surfaces this text as the message of the exception it throws.
                await WriteFrameAsync(stream, Kind.Refused, w => w.Write("This Thexder version cannot join that game."), stop.Token).ConfigureAwait(false);
                client.Dispose();
                return;
            }

            List<NetPlayer> roster = [];
            var admitted = false;

            // Checking the count and taking an id under one lock means two joiners racing for the
            // last seat cannot both get it.
            lock (gate)
            {
                // MaxPlayers counts the host too.
                if (Accepting && players.Count < MaxPlayers)
                {
                    joined = new NetPlayer(nextId++, name);
                    players[joined.Id] = joined;
                    roster = players.Values.OrderBy(player => player.Id).ToList();
                    admitted = true;
                }
            }

            if (!admitted)
            {
                await WriteFrameAsync(stream, Kind.Refused, w => w.Write(Accepting ? "The game is full." : "The game is not taking new players."), stop.Token).ConfigureAwait(false);
                client.Dispose();
                return;
            }

            // The Welcome is written straight to the stream before the Peer exists. No relay or
            // Joined frame can reach this socket first, so the Welcome is always the first frame
            // the joiner reads.
            await WriteFrameAsync(stream, Kind.Welcome, w =>
            {
                w.Write(joined.Id);
                w.Write(SessionName);
                w.Write(MaxPlayers);
                w.Write(roster.Count);

                foreach (var player in roster)
                {
                    w.Write(player.Id);
                    w.Write(player.Name);
                }
            }, stop.Token).ConfigureAwait(false);

            var peer = new Peer(joined.Id, client);

            lock (gate)
            {
                // From here on, Route and the Joined/Left broadcasts include this player.
                peers[joined.Id] = peer;

                // Players admitted after the Welcome's roster was taken may have told the others
                // before this peer was there to hear it.
                foreach (var late in players.Values.Except(roster))
                {
                    peer.Send(Kind.Joined, w => { w.Write(late.Id); w.Write(late.Name); });
                }
            }

            // Tell the others.
            foreach (var other in OtherPeers(joined.Id))
            {
                other.Send(Kind.Joined, w => { w.Write(joined.Id); w.Write(joined.Name); });
            }

            events.Enqueue(() => PlayerJoined?.Invoke(joined));
            Log.Information("Player {Id} {Name} joined", joined.Id, joined.Name);

            // This task then lives as the player's reader until the link ends.
            await ReadLoop(peer).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or InvalidDataException)
        {
            client.Dispose();

            // A joiner lost before its reader started is still on the roster, and players
            // admitted since then had it in their Welcome.
            if (joined is not null && !disposed)
            {
                RemovePlayer(joined.Id);

                foreach (var other in OtherPeers(joined.Id))
                {
                    other.Send(Kind.Left, w => w.Write(joined.Id));
                }
            }
        }
    }

    private List<Peer> OtherPeers(int except)
    {
        // This returns a copy, so sending happens outside the lock.
        lock (gate)
        {
            return peers.Values.Where(peer => peer.Id != except).ToList();
        }
    }

    /// <summary>Relays a Data frame. The host delivers to itself directly, never copies to
    /// itself, so a player addressed to "everyone" never hears their own echo.</summary>
    private void Route(int from, int to, byte[] data)
    {
        // The host receives when addressed directly or by AllPlayers, unless the host itself is
        // the sender.
        if (to == AllPlayers || to == LocalId)
        {
            if (from != LocalId)
            {
                inbox.Enqueue(new NetMessage(from, data));
            }
        }

        // The sender is excluded, so a to that names the sender reaches no one. A to that matches
        // no peer is dropped silently.
        foreach (var peer in OtherPeers(from))
        {
            if (to == AllPlayers || to == peer.Id)
            {
                peer.Send(Kind.Data, w =>
                {
                    w.Write(from);
                    w.Write(to);
                    w.Write(data.Length);
                    w.Write(data);
                });
            }
        }
    }

    private async Task ReadLoop(Peer peer)
    {
        var stream = peer.Client.GetStream();

        // Any exception below — a socket error or a malformed frame — ends this link. A host
        // that loses one drops that player and tells the others; a joiner that loses theirs
        // is out of the game.
        string reason;

        try
        {
            while (true)
            {
                // Each iteration handles exactly one frame, and a frame of any kind not handled
                // below is skipped.
                var (kind, payload) = await ReadFrameAsync(stream, stop.Token).ConfigureAwait(false);
                using var reader = new BinaryReader(new MemoryStream(payload), System.Text.Encoding.UTF8);

                switch (kind)
                {
                    case Kind.Data:
                        var from = reader.ReadInt32();
                        var to = reader.ReadInt32();
                        var length = reader.ReadInt32();
                        var data = reader.ReadBytes(length);

                        if (IsHost)
                        {
                            Route(peer.Id, to, data);    // the host relays what players say, as the socket they came on
                        }
                        else if (from != LocalId)
                        {
                            inbox.Enqueue(new NetMessage(from, data));
                        }

                        break;

                    // Only a joiner acts on Joined and Left; the host ignores them because it is
                    // the one that sends them.
                    case Kind.Joined when !IsHost: {
                        var player = new NetPlayer(reader.ReadInt32(), reader.ReadString());

                        lock (gate) { players[player.Id] = player; }
                        events.Enqueue(() => PlayerJoined?.Invoke(player));
                        break;
                    }

                    case Kind.Left when !IsHost:
                        RemovePlayer(reader.ReadInt32());
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or InvalidDataException or ArgumentOutOfRangeException)
        {
            reason = IsHost ? $"player {peer.Id} is gone" : "lost the link to the host";
        }

        // A closing session has nobody left to tell.
        if (disposed)
        {
            return;
        }

        if (IsHost)
        {
            lock (gate)
            {
                // The peer leaves the relay set before its socket closes, so Route stops queuing
                // for it.
                peers.Remove(peer.Id);
            }

            peer.Dispose();
            RemovePlayer(peer.Id);

            foreach (var other in OtherPeers(peer.Id))
            {
                other.Send(Kind.Left, w => w.Write(peer.Id));
            }

            return;
        }

        // Send becomes a no-op at once; the event itself waits for the next Poll.
        Connected = false;
        events.Enqueue(() => Disconnected?.Invoke(reason));
        Log.Information("Network game {Session} ended: {Reason}", SessionName, reason);
    }

    private void RemovePlayer(int id)
    {
        NetPlayer? gone;

        lock (gate)
        {
            // Removing an id that is not there raises no event, so a repeated Left is harmless.
            players.Remove(id, out gone);
        }

        if (gone is not null)
        {
            events.Enqueue(() => PlayerLeft?.Invoke(gone));
            Log.Information("Player {Id} {Name} left", gone.Id, gone.Name);
        }
    }

    // Wire framing: I32 body length, then the body — kind byte and fields. TCP has no message
    // boundaries; the length is the message boundary.

    private static async Task WriteFrameAsync(NetworkStream stream, Kind kind, Action<BinaryWriter> body, CancellationToken cancel)
    {
        await stream.WriteAsync(BuildFrame(kind, body), cancel).ConfigureAwait(false);
    }

    private static byte[] BuildFrame(Kind kind, Action<BinaryWriter> body)
    {
        using var memory = new MemoryStream();

        using (var writer = new BinaryWriter(memory, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(0);                      // patched below once the length is known
            writer.Write((byte) kind);
            body(writer);
        }

        var bytes = memory.ToArray();

        // The length counts the kind byte and body, not itself. A Left frame is 4 + 1 + 4 = 9
        // bytes with length 5.
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(bytes, bytes.Length - 4);
        return bytes;
    }

    private static async Task<(Kind Kind, byte[] Payload)> ReadFrameAsync(NetworkStream stream, CancellationToken cancel)
    {
        // The header holds the four length bytes plus the kind byte.
        var header = new byte[5];

        await stream.ReadExactlyAsync(header, cancel).ConfigureAwait(false);

        var length = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(header);

        // At least 1, for the kind byte.
        if (length is < 1 or > MaxMessage)
        {
            throw new InvalidDataException("Bad message from the network.");
        }

        var body = new byte[length - 1];

        await stream.ReadExactlyAsync(body, cancel).ConfigureAwait(false);
        // The kind is not range-checked here; an unknown value falls through ReadLoop's switch.
        return ((Kind) header[4], body);
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // This is set before anything closes, so the reader loops see it.
        disposed = true;
        Connected = false;
        stop.Cancel();
        listener?.Stop();                          // a closed listener throws out of AcceptTcpClientAsync

        lock (gate)
        {
            foreach (var peer in peers.Values)
            {
                peer.Dispose();
            }

            peers.Clear();
        }
    }

    /// <summary>One connected player's socket. Writes are serialised through one thread so two
    /// broadcasts cannot interleave into a corrupted frame on the wire.</summary>
    private sealed class Peer : IDisposable
    {
        /// <summary>
        /// The outbox is unbounded; each frame is built whole before it is queued.
        /// </summary>
        private readonly BlockingCollection<byte[]> outbox = new();

        public Peer(int id, TcpClient client)
        {
            Id = id;
            Client = client;

            // The thread is background so an open link never keeps the process alive.
            new Thread(WriteLoop) { IsBackground = true, Name = $"Net peer {id}" }.Start();
        }

        public int Id { get; }
        public TcpClient Client { get; }

        public void Send(Kind kind, Action<BinaryWriter> body)
        {
            if (!outbox.IsAddingCompleted)
            {
                try
                {
                    outbox.Add(BuildFrame(kind, body));
                }
                catch (InvalidOperationException)
                {
                    // Lost the race with Dispose — nobody is listening on a closing session.
                }
            }
        }

        private void WriteLoop()
        {
            try
            {
                var stream = Client.GetStream();

                // This blocks until frames arrive and ends once CompleteAdding is called.
                foreach (var frame in outbox.GetConsumingEnumerable())
                {
                    stream.Write(frame);
                }

                Client.Client.Shutdown(SocketShutdown.Send);   // the frames queued before Dispose go out first
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or InvalidOperationException)
            {
                // The reader loop sees the close and drops the player. It still reads what arrived
                // before the close, so the socket stays open until Dispose.
                foreach (var _ in outbox.GetConsumingEnumerable())
                {
                }
            }

            Client.Dispose();
        }

        public void Dispose()
        {
            outbox.CompleteAdding();
        }
    }
}
