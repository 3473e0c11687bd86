using Serilog;
using Thexder.Core.Audio;

namespace Thexder.Feature.Audio;

/// <summary>
/// The music: one General MIDI file per level (<c>MDS/W##L##GM.MID</c>).
/// </summary>
internal sealed class MusicPlayer(MidiSequencer? sequencer, string dataDirectory)
{
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Plays the level's song, looping; the <c>GM</c> file is preferred over the plain one.
    /// </summary>
    public void PlayLevel(int world, int level)
    {
        // Stops first, so the previous song ends even when this level has no file.
        Stop();

        string mds = Path.Combine(dataDirectory, "MDS");
        // Two-digit numbers, e.g. world 3, level 5 tries W03L05GM.MID and then W03L05.MID.
        string? path = new[] { $"W{world:00}L{level:00}GM.MID", $"W{world:00}L{level:00}.MID" }
            .Select(name => Path.Combine(mds, name))
            .FirstOrDefault(File.Exists);

        // Kept while disabled so Resume can start it later. It is null when neither file exists.
        currentPath = path;
        if (path is not null && Enabled)
            Start(path);
    }

    /// <summary>
    /// Turns the music on again after <see cref="Enabled"/> went back on while a song was already
    /// current. A no-op while the current song is still playing.
    /// </summary>
    public void Resume()
    {
        if (currentPath is not null && Enabled && sequencer is { IsPlaying: false })
            Start(currentPath);
    }

    public void Stop() => sequencer?.Stop();

    public void SetVolume(float volume)
    {
        if (sequencer is not null)
            sequencer.Volume = volume;
    }

    private void Start(string path)
    {
        // Only I/O and bad-data errors are logged and swallowed; others propagate to the caller.
        try
        {
            sequencer?.Play(MidiSong.Load(path), loop: true);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            Log.Warning(ex, "Could not play {Path}", path);
        }
    }

    private string? currentPath;
}
