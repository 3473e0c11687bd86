namespace Thexder.Services.Network;

/// <summary>Jugador conectado a una sesión.</summary>
internal sealed record NetPlayer(int Id, string Name);
