namespace Thexder.UI
{
    internal enum DialogIcon { None, Info, Question, Warning, Error }

    /// <summary>
    /// Campaign and RandomMap stand beside Classic, where GameModeKind has Procedural and Cancel.
    /// </summary>
    internal enum GameModeOption { Classic, Campaign, RandomMap }

    internal enum PanelSlot { Weapons, Equipment, Enemy, Map }

    internal sealed record NetChoice(bool Create, System.Net.IPEndPoint? Host, string SessionName,
        Thexder.Core.Game.NetGameParameters? Parameters, int Port);

    internal sealed record ProcSetup(Thexder.Feature.Procedural.ProcSave Settings, bool Resume);

    /// <summary>A map preview: Bgra32 pixels, Width × Height, and a line describing the map.</summary>
    internal sealed record MapPicture(uint[] Pixels, int Width, int Height, string Caption);
}
