namespace Th01.Assets.Model;

/// <summary>
/// The text strings of the verdict screen.
/// </summary>
public sealed record VerdictStrings(
    string Title,
    string Ver,
    string Version,
    string Rank,
    string HighScore,
    string Score,
    string ContinuesLabel,
    string Shrine,
    IReadOnlyList<string> Makai,
    IReadOnlyList<string> Jigoku,
    string MakaiTotal,
    string JigokuTotal,
    string ThankYou,
    string Assessment);
