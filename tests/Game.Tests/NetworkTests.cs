/*
 * Runs two GameController instances against each other over loopback sockets, plus one over an
 * in-memory link. Each test hosts on one controller and joins from the other, then Until drives
 * both with the same fake clock until the expected state shows up or ten seconds of real time
 * pass. Discovery tests query LanDiscovery on loopback only. The Inbox link lets a test feed raw
 * messages to the host's game without sockets.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Thexder.Core.Game;
using Thexder.Feature;
using Thexder.Services;
using Thexder.Services.Network;
using Xunit;

namespace Game.Tests;

/// <summary>Two games meeting over loopback, stepped the way GameController.Update steps them.</summary>
public sealed class NetworkTests : IDisposable
{
    /// <summary>
    /// The guest's NetParameters are compared against this record as a whole, so every field must
    /// arrive unchanged at the joiner.
    /// </summary>
    private static readonly NetGameParameters Parameters = new(4242, 10, 0, true, true, true);

    // Block b of a segment file carries tile 1 + b (SEG01) or 17 + b (SEG02) in its corner, so
    // the map shows which blocks the game number picked and in what order.
    private static readonly string Data = TestData.DataDirectory(files: new Dictionary<string, byte[]>
    {
        ["SEG01.THL"] = Segment(1),
        ["SEG02.THL"] = Segment(17),
    });

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets fresh controllers, a fresh
    /// port and a zeroed clock, and Dispose runs after each one.
    /// </summary>
    private readonly GameController host = New("Host"), guest = New("Guest");
    /// <summary>
    /// Obtained by binding port 0 and releasing it, so the number is free when the test starts but
    /// nothing is listening on it.
    /// </summary>
    private readonly int port = FreePort();
    /// <summary>
    /// Fake time shared by both games, so both step through the same tick sequence regardless of
    /// wall-clock speed.
    /// </summary>
    private long now;

    public void Dispose()
    {
        guest.Dispose();
        host.Dispose();
    }

    [Fact]
    public async Task JoinerGetsTheSetupAndBothSeeEachOther()
    {
        await Meet();

        Assert.Equal(2, guest.Game.NetLocalId);
        Assert.Equal(Parameters, guest.Game.NetParameters);
        Assert.Equal(Tiles(host), Tiles(guest));
        // Segment marks 16 tiles per file, one per block, so the joiner's map must contain exactly
        // 16 marked tiles.
        Assert.Equal(16, Tiles(guest).Count(t => t != 0));
        // Scores arrive after the map, so this waits instead of asserting once; Names sorts, which
        // is why the expected lists are alphabetical.
        Until(() => Names(host).SequenceEqual(["Guest", "Host"]) && Names(guest).SequenceEqual(["Guest", "Host"]));
    }

    [Fact]
    public async Task MovesAndChatReachTheOther()
    {
        await Meet();
        List<(string, string)> heard = [];
        // Subscribed before any chat is sent, so the message cannot be missed during the ticks
        // that follow.
        host.Game.NetChatReceived += (name, text) => heard.Add((name, text));

        host.Game.Player.X = 100;
        guest.Game.Player.X = 200;
        // Positions reach the other game only while both are updated, so this waits; it also shows
        // the host is id 1 and the joiner id 2.
        Until(() => guest.Game.NetRemotes().Any(r => r is { Id: 1, X: 100 })
                 && host.Game.NetRemotes().Any(r => r is { Id: 2, X: 200 }));

        guest.Game.NetSendChat(NetSession.AllPlayers, "hello");
        Until(() => heard.Count > 0);
        // The host reports the sender's player name, not its own, alongside the text.
        Assert.Equal([("Guest", "hello")], heard);
    }

    [Fact]
    public async Task HostLeavingEndsTheGameForTheJoiner()
    {
        await Meet();
        string? ended = null;
        guest.Game.NetEnded += reason => ended = reason;

        host.Net.Leave();
        // NetEnded is raised on the guest only while Until keeps updating it after the host has
        // left.
        Until(() => ended != null);
        Assert.False(guest.Game.NetActive);
        Assert.False(guest.Net.Connected);
    }

    [Fact]
    public async Task JoinerLeavingIsDroppedFromTheHostsPlayers()
    {
        await Meet();
        // Waiting until the host has seen the guest matters: otherwise the check after Leave could
        // pass before the guest ever arrived.
        Until(() => Names(host).Contains("Guest"));

        guest.Net.Leave();
        Until(() => Names(host).SequenceEqual(["Host"]));
        Assert.True(host.Game.NetActive);
    }

    [Fact]
    public async Task DiscoveryOnTheDefaultPortAnswersWithNameAddressAndPlayers()
    {
        // The game listens on the test's own port while discovery is queried on the default port,
        // so the answer must carry the game's address and port.
        host.Net.Host("Loop game", Parameters, port, loopbackOnly: true);
        await guest.Net.JoinAsync(new IPEndPoint(IPAddress.Loopback, port));

        var found = Assert.Single(await Find(NetSession.DefaultPort));
        Assert.Equal(("Loop game", new IPEndPoint(IPAddress.Loopback, port), 2), (found.Name, found.Host, found.Players));
    }

    [Fact]
    public async Task FullOrClosedSessionSaysSo()
    {
        // Room for one player, which the host itself fills; discovery below reports this as 1 of
        // 1.
        using var session = NetSession.Host("Solo", "Host", 1, port, IPAddress.Loopback);
        using var answering = new CancellationTokenSource();
        // The discarded task keeps answering until the token is cancelled at the end of the test.
        _ = LanDiscovery.AnswerAsync(session, port, "", answering.Token, IPAddress.Loopback);
        var endpoint = new IPEndPoint(IPAddress.Loopback, port);

        var found = Assert.Single(await Find(port));
        Assert.Equal((1, 1), (found.Players, found.MaxPlayers));
        var full = await Assert.ThrowsAsync<InvalidOperationException>(() => guest.Net.JoinAsync(endpoint));
        Assert.Contains("full", full.Message);

        // Closing the session hides it from discovery and turns joins away with a different
        // message than the full case.
        session.Accepting = false;
        Assert.Empty(await Find(port));
        var closed = await Assert.ThrowsAsync<InvalidOperationException>(() => guest.Net.JoinAsync(endpoint));
        Assert.Contains("not taking", closed.Message);
        Assert.False(guest.Net.Connected);
        answering.Cancel();
    }

    [Fact]
    public async Task JoiningWhereNobodyListensFailsWithASocketError()
    {
        // No session is hosted in this test, so nothing listens on the port and JoinAsync surfaces
        // the socket error.
        await Assert.ThrowsAsync<SocketException>(() => guest.Net.JoinAsync(new IPEndPoint(IPAddress.Loopback, port)));
        Assert.False(guest.Net.Connected);
    }

    [Fact]
    public void ClientStateCutShortInTheObjectBits_IsDroppedAndTheNextMessageIsRead()
    {
        // Swapping the socket link for Inbox makes every queued message appear to come from player
        // 2.
        var link = new Inbox();
        host.Game.NetHost(link, Parameters);
        List<string> heard = [];
        host.Game.NetChatReceived += (_, text) => heard.Add(text);

        // Ship, no fires, the 30 enemy positions and 6 of the 13 object bytes; then a chat.
        link.Packets.Enqueue([2, 0, 0, .. new byte[9 + 1 + 30 * 4 + 6]]);
        // A chat carrying "hi"; it must still be read after the cut-short message before it is
        // dropped.
        link.Packets.Enqueue([4, 0, 0, 2, (byte)'h', (byte)'i']);
        // A single call has to read both queued messages, since the assertion runs right after it.
        host.Game.NetReceive();

        Assert.Equal(["hi"], heard);
    }

    /// <summary>Hosts, joins and steps both games until the joiner has started the host's map.</summary>
    private async Task Meet()
    {
        bool started = false;
        // Subscribed before hosting so the start event cannot fire before the handler is attached.
        guest.Game.NetStarted += () => started = true;
        host.Net.Host("Loop game", Parameters, port, loopbackOnly: true);
        await guest.Net.JoinAsync(new IPEndPoint(IPAddress.Loopback, port));
        Until(() => started);
    }

    /// <summary>Steps both games one tick at a time until <paramref name="done"/>, for at most ten seconds.</summary>
    private void Until(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            // The limit is on real time from the stopwatch, not on the fake clock, so a stuck
            // condition fails the test instead of hanging it.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), "timed out");
            now += host.TickMs;
            host.Update(now);
            guest.Update(now);
            // Lets real time pass between ticks so the socket traffic between the two games can
            // move.
            Thread.Sleep(1);
        }
    }

    private static Task<IReadOnlyList<NetSessionInfo>> Find(int port) =>
        LanDiscovery.FindAsync(port, TimeSpan.FromSeconds(1), default, [IPAddress.Loopback]);

    private static IEnumerable<string> Names(GameController c) => c.Game.NetScores().Select(s => s.Name).Order();

    private static byte[] Tiles(GameController c) => Enumerable.Range(0, c.Game.Map.Count).Select(i => c.Game.Map.Tile(i)).ToArray();

    private static GameController New(string name)
    {
        // Both controllers read the same Data directory, so any map difference between them would
        // have to come from the network setup.
        var controller = new GameController(new GameSettings(), Data, null, new FakeView());
        controller.Game.PlayerName = name;
        return controller;
    }

    private static byte[] Segment(int first) => TestData.Level(map: map =>
    {
        // Blocks 0-7 go along row 0 and blocks 8-15 along row 34, 40 columns apart; for example, b
        // = 9 puts tile first + 9 at column 40, row 34.
        for (int b = 0; b < 16; b++)
            map.SetTile(map.Index((b & 7) * 40, b < 8 ? 0 : 34), (byte)(first + b));
    });

    /// <summary>A link that hands over queued messages, all from player 2.</summary>
    private sealed class Inbox : INetLink
    {
        public readonly Queue<byte[]> Packets = new();
        public int LocalId => 1;
        public void Send(int to, ReadOnlySpan<byte> data) { }
        public bool TryReceive(out int from, out byte[] data)
        {
            from = 2;
            // from is 2 even when the queue is empty and false is returned.
            return Packets.TryDequeue(out data!);
        }
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
