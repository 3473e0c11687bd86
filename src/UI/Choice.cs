namespace Thexder.UI;

/// One row of a Choose* dialog — a name plus an optional detail line.
internal readonly record struct Choice(string Title, string? Detail = null, int Rating = 0, int RatingMax = 0);
