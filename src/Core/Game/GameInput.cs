namespace Thexder.Core.Game;

// A held-key / queued-press bitmask shared across the game's restarts.
// Actions are decoupled from keys: the view binds keys to actions and
// the game polls the actions, so rebinding is one place to change.
internal sealed class GameInput
{
    public const int ActionCount = 19;

    // When cleared, no action reads as held or pressed.
    public bool Active { get; set; } = true;

    /// <summary>
    /// Both arrays are sized by ActionCount, so every GameAction value must stay below 19.
    /// </summary>
    private readonly bool[] held = new bool[ActionCount];
    private readonly bool[] pressedSincePoll = new bool[ActionCount];
    private readonly HashSet<int> heldKeys = new();

    // Set while the cheat key chord is held.
    public bool CheatCombo { get; set; }

    public void SetAction(GameAction action, bool down)
    {
        var a = (int)action;
        // A press is latched only on the up-to-down edge, so a repeated down while held queues
        // nothing extra.
        if (down && !held[a]) pressedSincePoll[a] = true;
        held[a] = down;
    }

    /// <summary>
    /// Raw keys are tracked apart from actions and ignore Active.
    /// </summary>
    public void SetKey(int key, bool down)
    {
        if (down) heldKeys.Add(key); else heldKeys.Remove(key);
    }

    public bool IsKeyHeld(int key) => heldKeys.Contains(key);

    public bool Held(GameAction action) => Active && held[(int)action];

    public bool PressedSincePoll(GameAction action)
    {
        var a = (int)action;
        // Reading clears the latch even while inactive, so presses made then are dropped, not
        // delivered later.
        var was = pressedSincePoll[a];
        pressedSincePoll[a] = false;
        return Active && was;
    }

    public void ReleaseAll()
    {
        Array.Clear(held);
        Array.Clear(pressedSincePoll);
        heldKeys.Clear();
        CheatCombo = false;
    }
}
