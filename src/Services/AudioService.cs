/*
 * Builds the game's audio path: a SoundMixer pulled by a Windows wave player through
 * MixerProvider, and a MidiSequencer whose messages reach the first MIDI output device through
 * Send. For sound, WASAPI shared mode is tried first, then a wave-out player; if both fail, output
 * stays null and the game runs silent. A missing or failing MIDI device leaves midi null, which
 * HasMusicDevice reports and Send tolerates. Dispose releases whichever of these were opened.
 */
namespace Thexder.Services;

using NAudio.CoreAudioApi;
using NAudio.Midi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Serilog;
using Thexder.Core.Audio;

/// <summary>
/// Everything the game hears: <see cref="SoundMixer"/> through NAudio's Windows sound output,
/// and <see cref="MidiSequencer"/> through the Windows synthesizer.
/// </summary>
internal sealed class AudioService : IDisposable
{
    private readonly IWavePlayer? output;
    private readonly MidiOut? midi;

    public AudioService()
    {
        Mixer = new SoundMixer(16);
        Music = new MidiSequencer(Send);

        var source = new MixerProvider(Mixer);
        try
        {
            var device = new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            var deviceRate = device.AudioClient.MixFormat.SampleRate;
            // The resampler is used only when the device's mix rate differs from
            // SoundMixer.OutputRate, for example on a 48000 Hz device; when the rates are equal,
            // the mixer is fed to the player directly.
            ISampleProvider format = deviceRate == SoundMixer.OutputRate
                ? source
                : new WdlResamplingSampleProvider(source, deviceRate);
            var player = new WasapiOut(device, AudioClientShareMode.Shared, true, 60);
            player.Init(format);
            player.Play();
            output = player;
            Log.Information("Sound: WASAPI shared on {Device}, game mix {Rate} Hz resampled to {DeviceRate} Hz",
                device.FriendlyName, SoundMixer.OutputRate, deviceRate);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "WASAPI output failed, trying wave out");
            try
            {
                // This fallback gets the mixer's own format, with no resampling step.
                var player = new WaveOutEvent { DesiredLatency = 80, NumberOfBuffers = 3 };
                player.Init(source);
                player.Play();
                output = player;
            }
            catch (Exception inner)
            {
                Log.Error(inner, "No sound output device; the game will be silent");
            }
        }

        try
        {
            if (MidiOut.NumberOfDevices > 0)
            {
                midi = new MidiOut(0);
                Log.Information("Music on MIDI device {Device}", MidiOut.DeviceInfo(0).ProductName);
            }
            else
            {
                Log.Warning("No MIDI output device; music is disabled");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Could not open the MIDI output device");
        }
    }

    public SoundMixer Mixer { get; }
    public MidiSequencer Music { get; }
    public bool HasMusicDevice => midi is not null;

    public void Dispose()
    {
        Music.Dispose();
        output?.Stop();
        output?.Dispose();
        midi?.Dispose();
    }

    /// <summary>
    /// A null device or a failing send only drops that message, logged at debug level, so errors
    /// while sending music never reach the sequencer.
    /// </summary>
    private void Send(int message)
    {
        try
        {
            midi?.Send(message);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "MIDI send failed");
        }
    }

    private sealed class MixerProvider(SoundMixer mixer) : ISampleProvider
    {
        /// <summary>
        /// Reads go straight to the mixer, so this format must match what SoundMixer.Read writes:
        /// float samples at its output rate and channel count.
        /// </summary>
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(SoundMixer.OutputRate, SoundMixer.OutputChannels);

        public int Read(float[] buffer, int offset, int count) => mixer.Read(buffer, offset, count);
    }
}
