namespace Thexder.Core.Audio;

/// <summary>One entry of the game's sound table: name, re-trigger interval, restart and speech flags.</summary>
internal sealed record SoundRecord(int Id, string Name, int IntervalMs, bool Restart, bool IsSpeech);
