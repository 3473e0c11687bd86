namespace Thexder.UI
{
    internal enum DialogIcon { None, Info, Question, Warning, Error }

    /// <summary>
    /// Campaign and RandomMap stand beside Classic, where GameModeKind has Procedural and Cancel.
    /// </summary>
    internal enum GameModeOption { Classic, Campaign, RandomMap }

    internal enum PanelSlot { Weapons, Equipment, Enemy, Map }
}
