/*
 * Pairs a byte payload with the integer identifying its sender.
 */
namespace Thexder.Services.Network;

internal readonly record struct NetMessage(int From, byte[] Data);
