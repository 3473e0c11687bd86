namespace Thexder.Services;

/// <summary>
/// The command line, validated once at startup so a mistyped flag stops the game instead of
/// silently starting a different mission.
/// </summary>
internal sealed class GameOptions
{
    public const string Usage =
        "Thexder.exe [--world <1-10> [--level <1-5>]] [--mute] [--fullscreen] [--kiosk]";

    public int? World { get; private set; }
    public int? Level { get; private set; }

    public bool Mute { get; private set; }
    public bool Fullscreen { get; private set; }

    public bool Kiosk { get; private set; }

    /// <summary>
    /// A directory to hold the screenshot a UI script requests. Set by the --ui-script option.
    /// </summary>
    public string? UiScriptDir { get; private set; }

    /// <summary>
    /// The script to run once the window is up. Requires <see cref="UiScriptDir"/>.
    /// </summary>
    public string? UiScript { get; private set; }

    public static GameOptions Parse(string[] args)
    {
        var options = new GameOptions();

        // Pulls one option's value off the command line, refusing a bad one before a window opens.
        string ValueAfter(ref int i, string flag)
        {
            // A flag given last on the line has no value.
            if (i + 1 >= args.Length)
            {
                throw new ArgumentException($"{flag} needs a value.");
            }
            // Advances i past the value, so the loop does not read it as an option.
            return args[++i];
        }

        int IntInRange(ref int i, string flag, int min, int max)
        {
            // Non-numbers and out-of-range numbers get the same message.
            if (!int.TryParse(ValueAfter(ref i, flag), out var value) || value < min || value > max)
            {
                throw new ArgumentException($"{flag} must be a number from {min} to {max}.");
            }
            return value;
        }

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            // Flags match in any letter case. Messages quote the argument as typed. A repeated
            // flag keeps its last value.
            switch (arg.ToLowerInvariant())
            {
                case "--world":
                    options.World = IntInRange(ref i, arg, 1, 10);
                    break;
                case "--level":
                    options.Level = IntInRange(ref i, arg, 1, 5);
                    break;
                case "--mute":
                    options.Mute = true;
                    break;
                case "--fullscreen":
                    options.Fullscreen = true;
                    break;
                case "--kiosk":
                    options.Kiosk = true;
                    break;
                case "--ui-script":
                    options.UiScriptDir = ValueAfter(ref i, arg);
                    break;
                default:
                    // Only the first bare argument after --ui-script becomes the script. A bare
                    // argument before --ui-script, or a second one, is rejected as unknown.
                    if (options.UiScriptDir is not null && options.UiScript is null
                        && !arg.StartsWith("--", StringComparison.Ordinal))
                    {
                        options.UiScript = arg;
                        break;
                    }
                    throw new ArgumentException($"Unknown option {arg}.");
            }
        }

        return options;
    }
}
