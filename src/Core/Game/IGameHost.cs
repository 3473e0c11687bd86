using System.Collections.Generic;

namespace Thexder.Core.Game;

// What a host must provide: audio, the modal dialogs and the cross-run bookkeeping.
// The shell reaches all of it through this one interface, so a new platform is one class.
internal interface IGameHost
{
    void PlayMovie(string name);
    void StopMovie();

    /// <summary>
    /// Music is chosen per world and level, not per level alone.
    /// </summary>
    void StartLevelMusic(int world, int level);
    void StopMusic();
    void ShowScoreButtons(bool show);     // donate / hall-of-fame controls around the gameplay area

    string AskCodeword();
    bool AskYesNo(string text, string caption);
    void ShowMessage(string text, string caption);

    // Picks the game to start from the saved progress, then the start difficulty.
    int? ChooseGame(IReadOnlyList<(int World, int Level)> progress, int lastDifficulty);
    /// <summary>
    /// Takes the current difficulty so the host can preselect it, and returns the chosen one.
    /// </summary>
    int ChooseDifficulty(int current);

    void ShowHallOfFame(int world, int level);
    void Quit();

    // The game mode the player picks; hosts without a mode choice play classic.
    public GameModeChoice ChooseGameMode() => GameModeChoice.Classic;

    // The shell just ended because the generated sequence ran its course, not
    // because the player quit or died. Hosts without such bookkeeping ignore it.
    public void ProceduralFinished()
    {
    }
}
