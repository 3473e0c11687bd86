using System.Net;

namespace Thexder.Services.Network;

/// <summary>Una sesión anunciada por LanDiscovery.</summary>
internal sealed record NetSessionInfo(IPEndPoint Host, string Name, int Players, int MaxPlayers,
    Guid Instance, string Details = "");
