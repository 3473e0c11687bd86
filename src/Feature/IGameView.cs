/*
 * Declares the calls the game logic makes on its user interface. These cover the title and demo
 * screens, notices that a movie started or stopped, message and yes/no dialogs, and choosers for
 * game, difficulty and mode.
 */
using System.Collections.Generic;

namespace Thexder.Feature
{
    internal interface IGameView
    {
        void ShowTitle(System.Collections.Generic.IReadOnlyList<string> players, string? lastPlayer);

        void HideTitle();

        void ShowScoreButtons(bool show);

        void MovieStarted();

        void MovieStopped();

        string? AskCodeword();

        bool AskYesNo(string text, string caption);

        void ShowMessage(string text, string caption);

        /// <summary>
        /// The result may be null, unlike the plain int from ChooseDifficulty.
        /// </summary>
        int? ChooseGame(System.Collections.Generic.IReadOnlyList<(string Name, string Caption)> rows, int preselect);

        int ChooseDifficulty(System.Collections.Generic.IReadOnlyList<string> names, int current);

        void ShowHallOfFame(int world, int level);

        void ShowDemoCard(byte[] bgra, int width, int height);

        Thexder.Core.Game.GameModeChoice ChooseGameMode();

        void ProceduralFinished();

        void HideDemoCard();

        void Quit();
    }
}
