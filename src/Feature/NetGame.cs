using System.Net;
using Serilog;
using Thexder.Core.Game;
using Thexder.Services.Network;

namespace Thexder.Feature;

/// <summary>
/// Wires a LAN session into the game: the session's wire events come back through the game's callbacks,
/// and its ticks are polled from the game loop — the game never waits on the network.
/// </summary>
internal sealed class NetGame : IDisposable
{
    public NetGame(ThexderGame game)
    {
        this.game = game;
        // An end reported by the game only closes the session; NetLeave is not called back into
        // it.
        game.NetEnded += _ => Close();
    }
    private readonly ThexderGame game;
    private NetSession? session;
    private CancellationTokenSource? answering;

    /// <summary>Raised when the connection is lost, whoever lost it.</summary>
    public event Action<string>? Lost;
    public bool Connected => session != null;
    public bool IsHost => session?.IsHost ?? false;

    public void Host(string sessionName, NetGameParameters parameters, int port, bool loopbackOnly = false)
    {
        // Any earlier session and its discovery answering stop before a new one starts.
        Close();
        IPAddress? address = loopbackOnly ? IPAddress.Loopback : null;
        var s = NetSession.Host(sessionName, game.PlayerName, 10, port, address);
        Attach(s);
        game.NetHost(s, parameters);
        answering = new();
        string detail = $"Game {parameters.GameNumber:00000} · {(parameters.CreateEnemies ? parameters.EnemyCount : 0)} enemies"
                      + (parameters.ScoreLimit > 0 ? $" · to {parameters.ScoreLimit}" : "");
        // Not awaited: it runs until the token is cancelled in Close. Searches go to the default
        // port whatever the game's own port, which the answer carries.
        LanDiscovery.AnswerAsync(s, NetSession.DefaultPort, detail, answering.Token, address);
        Log.Information("Hosting network game {Name}, {Parameters}", sessionName, parameters);
    }

    public async Task JoinAsync(IPEndPoint host, CancellationToken cancel = default)
    {
        // Any earlier session closes before this join starts.
        Close();
        var s = await NetSession.JoinAsync(host, game.PlayerName, cancel);
        Attach(s);
        game.NetJoin(s, s.Players.Select(p => (p.Id, p.Name)));
    }

    public void Leave()
    {
        game.NetLeave();
        Close();
    }

    /// <summary>One of these an iteration, from the game loop: datagrams in, the oldest tick through.</summary>
    public void Poll()
    {
        session?.Poll();
        game.NetPoll();
    }

    private void Attach(NetSession s)
    {
        session = s;
        s.PlayerJoined += p => game.NetPlayerJoined(p.Id, p.Name);
        s.PlayerLeft += p => game.NetPlayerLeft(p.Id);
        // State is cleared before Lost is raised, so handlers already see Connected as false.
        s.Disconnected += reason =>
        {
            // What the host sent before the link dropped is read first: its goodbye ends the game
            // through NetEnded, and then the loss is no news.
            game.NetReceive();
            if (session == null) return;
            game.NetLeave();
            Close();
            Lost?.Invoke(reason);
        };
    }

    private void Close()
    {
        // This can be called repeatedly; a second call finds nothing to release.
        answering?.Cancel();
        answering = null;
        session?.Dispose();
        session = null;
    }

    /// <summary>
    /// Dispose goes through Leave, so the game is told to leave even when no session is open.
    /// </summary>
    public void Dispose() => Leave();
}
