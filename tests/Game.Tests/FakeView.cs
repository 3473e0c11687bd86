/*
 * Lets a game controller run in tests with no window: each member appends its own name to Calls,
 * keeps what it was shown in a public field, and returns a preset answer. Tests set the answer
 * fields before the controller asks, then check Calls, Count and the stored values afterwards.
 */
using Thexder.Core.Game;
using Thexder.Feature;

namespace Game.Tests;

/// <summary>
/// The view as a test sees it: every call is logged by name in <see cref="Calls"/>, with what it was
/// shown kept in the fields below; the questions are answered from the settable fields.
/// </summary>
internal sealed class FakeView : IGameView
{
    /// <summary>
    /// Calls are logged in the order they happen, repeats included, so a test can check both the
    /// sequence and how often a member ran.
    /// </summary>
    public readonly List<string> Calls = new();

    public string? Codeword;
    public bool YesNo;
    /// <summary>
    /// ChooseGame returns this value whatever rows or preselect it is given; setting it to null
    /// makes the choice come back as null.
    /// </summary>
    public int? Game = 2;
    /// <summary>
    /// ChooseDifficulty ignores the names and current value and always returns this.
    /// </summary>
    public int Difficulty = 2;
    public GameModeChoice Mode = GameModeChoice.Classic;

    public IReadOnlyList<string> Players = [];
    public string? LastPlayer;
    public IReadOnlyList<(string Name, string Caption)> GameRows = [];
    /// <summary>
    /// Each AskYesNo text is added here in order, and every question gets the same YesNo answer.
    /// </summary>
    public readonly List<string> Questions = new();
    public bool ScoreButtons;
    public (int World, int Level) HallOfFame;
    public (byte[] Bgra, int Width, int Height) Card;

    /// <summary>
    /// Names are compared whole, so Count("ShowTitle") does not also count "HideTitle".
    /// </summary>
    public int Count(string call) => Calls.Count(c => c == call);

    public void ShowTitle(IReadOnlyList<string> players, string? lastPlayer)
    {
        Calls.Add(nameof(ShowTitle));
        Players = players;
        LastPlayer = lastPlayer;
    }

    public void HideTitle() => Calls.Add(nameof(HideTitle));

    public void ShowScoreButtons(bool show)
    {
        Calls.Add(nameof(ShowScoreButtons));
        ScoreButtons = show;
    }

    public void MovieStarted() => Calls.Add(nameof(MovieStarted));

    public void MovieStopped() => Calls.Add(nameof(MovieStopped));

    public string? AskCodeword()
    {
        Calls.Add(nameof(AskCodeword));
        return Codeword;
    }

    public bool AskYesNo(string text, string caption)
    {
        Calls.Add(nameof(AskYesNo));
        Questions.Add(text);
        return YesNo;
    }

    /// <summary>
    /// Only the call is logged; the text and caption are dropped.
    /// </summary>
    public void ShowMessage(string text, string caption) => Calls.Add(nameof(ShowMessage));

    public int? ChooseGame(IReadOnlyList<(string Name, string Caption)> rows, int preselect)
    {
        Calls.Add(nameof(ChooseGame));
        GameRows = rows;
        return Game;
    }

    public int ChooseDifficulty(IReadOnlyList<string> names, int current)
    {
        Calls.Add(nameof(ChooseDifficulty));
        return Difficulty;
    }

    public void ShowHallOfFame(int world, int level)
    {
        Calls.Add(nameof(ShowHallOfFame));
        HallOfFame = (world, level);
    }

    public void ShowDemoCard(byte[] bgra, int width, int height)
    {
        Calls.Add(nameof(ShowDemoCard));
        // The tuple holds the caller's array reference, so later changes to that array show up in
        // Card.
        Card = (bgra, width, height);
    }

    public GameModeChoice ChooseGameMode()
    {
        Calls.Add(nameof(ChooseGameMode));
        return Mode;
    }

    public void ProceduralFinished() => Calls.Add(nameof(ProceduralFinished));

    public void HideDemoCard() => Calls.Add(nameof(HideDemoCard));

    public void Quit() => Calls.Add(nameof(Quit));
}
