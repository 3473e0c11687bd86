using System;

namespace Thexder.UI;

/// <summary>
/// Key display names used across the UI. One shared pass turns raw key names into
/// legible labels, so every menu shows the same friendly names or arrow glyphs.
/// </summary>
internal static class KeyNames
{
    /// Drops a trailing " key" suffix and renames the numpad cluster and Ins/Del.
    public static string Friendly(string original)
    {
        // The match is ordinal and case-sensitive, and only one trailing " key" is cut, so
        // "Multiply key" becomes "Multiply" while "Multiply Key" is left as it is.
        string withoutSuffix = original.EndsWith(" key", StringComparison.Ordinal) ? original[..^4] : original;

        // Labels must match exactly; anything else passes through unchanged. Short() matches on
        // these results, so renaming an output here changes what it catches.
        return withoutSuffix switch
        {
            "Multiply" => "Num *",
            "Add" => "Num +",
            "Seperator" => "Num Enter",
            "Subtract" => "Num −",
            "Decimal" => "Num .",
            "Divide" => "Num /",
            "Keypad 5/Clear" => "Num 5",
            "Ins" => "Insert",
            "Del" => "Delete",
            _ => withoutSuffix,
        };
    }

    /// Friendly(), then: arrow keys become arrow glyphs and "Page Up"/"Page Down"
    /// shorten to "PgUp"/"PgDn" for tight spaces.
    public static string Short(string original) => Friendly(original) switch
    {
        "Up arrow" => "↑",
        "Down arrow" => "↓",
        "Left arrow" => "←",
        "Right arrow" => "→",
        "Page Up" => "PgUp",
        "Page Down" => "PgDn",
        var name => name,
    };
}
