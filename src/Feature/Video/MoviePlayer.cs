using System.Diagnostics;
using System.IO;
using Serilog;
using Thexder.Core.Audio;
using Thexder.Core.Video;

namespace Thexder.Feature.Video;

/// <summary>
/// Plays a movie out of the game directory, whichever name the game asks for. Video decodes with the
/// Indeo 3 decoder; the audio, when the file has any, goes onto the streaming mixer channel and the
/// picture waits for it.
/// </summary>
internal sealed class MoviePlayer : IDisposable
{
    private readonly SoundMixer mixer;
    private AviFile? avi;
    private Indeo3Decoder? decoder;
    private int nextFrame;
    private int audioRate;
    private long audioFrames;
    private byte[] frameBuffer = [];
    private readonly Stopwatch clock = new();
    
    public MoviePlayer(SoundMixer mixer)
    {
        this.mixer = mixer;
    }

    /// <summary>Raised once when a movie ends on its own.</summary>
    public event Action? Finished;
    public bool IsPlaying => avi != null;
    public int Width => avi?.Width ?? 0;
    public int Height => avi?.Height ?? 0;

    /// <summary>The current frame as BGRA32 pixels; empty until one is decoded.</summary>
    public byte[] Pixels => frameBuffer;

    /// <summary>Opens a movie; false when the file can't be read.</summary>
    public bool Start(string path)
    {
        // Any running movie and its audio stream end first.
        Stop();
        try
        {
            avi = new(path);
            decoder = new(avi.Width, avi.Height);
            // 4 bytes per pixel, so a 320×200 movie needs 256,000 bytes.
            frameBuffer = new byte[avi.Width * avi.Height * 4];
            nextFrame = 0;
            audioRate = 0;

            // 8-bit mono PCM goes to the mixer. Anything else plays silently.
            if (avi.AudioFormat is { IsPcm: true, BitsPerSample: 8, Channels: 1 } fmt)
            {
                audioRate = (int)fmt.SamplesPerSecond;
                byte[] audio = avi.ReadAllAudio();
                audioFrames = audio.Length;
                var samples = new float[audio.Length];
                // The samples are unsigned with silence at 128: 0 maps to -1, 128 to 0 and 255 to
                // about 0.992.
                for (int i = 0; i < audio.Length; i++) samples[i] = (audio[i] - 128) / 128f;
                mixer.BeginStream(audioRate);
                mixer.QueueStream(samples);
            }
            clock.Restart();
            Log.Information("Movie {Path}: {Frames} frames at {Fps:0.##} fps", Path.GetFileName(path), avi.FrameCount, avi.FramesPerSecond);
            return true;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Log.Error(e, "Could not play {Path}", path);
            // Partial state is cleared so IsPlaying stays false after a failed open.
            Stop();
            return false;
        }
    }

    /// <summary>Decodes up to the movie's present; the picture is then in <see cref="Pixels"/>. True when a new frame was decoded.</summary>
    public bool Update()
    {
        if (avi is null || decoder is null) return false;
        // Time is the audio's while the mixer plays it (its played-frame clock); the wall clock
        // before the sound starts and once it has played to its end.
        double now = audioRate > 0 ? (double)mixer.StreamFramesPlayed / audioRate : clock.Elapsed.TotalSeconds;
        if (audioRate > 0 && (mixer.StreamFramesPlayed == 0 || mixer.StreamFramesPlayed >= audioFrames)) now = clock.Elapsed.TotalSeconds;

        bool any = false;
        // A caller that falls behind decodes every due frame in turn, because each one builds on
        // the last. Only the final picture is converted.
        while (nextFrame < avi.FrameCount && avi.GetFrameTime(nextFrame).TotalSeconds <= now)
        {
            byte[] chunk = avi.ReadVideoFrame(nextFrame);
            // An empty chunk is skipped and the previous picture carries over.
            if (chunk.Length > 0) decoder.Decode(chunk);
            nextFrame++;
            any = true;
        }
        // Nothing since the last pump: the picture still on hand stands.
        if (any && decoder.HasPicture) decoder.ToBgra32(frameBuffer, avi.Width * 4);
        // The movie ends only when all frames are used and its duration has passed. Stop runs
        // before Finished, so handlers see IsPlaying as false.
        if (nextFrame >= avi.FrameCount && now >= avi.Duration.TotalSeconds)
        {
            Stop();
            Finished?.Invoke();
        }
        return any;
    }

    public void Stop()
    {
        // Called even when no stream was begun.
        mixer.EndStream();
        avi?.Dispose();
        avi = null;
        decoder = null;
    }

    public void Dispose() => Stop();
}
