/*
 * Stage-clear, route-select and bonus tally labels, held as an immutable record of init-settable
 * strings, plus a flag for full-width numerals.
 */
namespace Th01.Core.Game;

/// <summary>Stage-clear and ending UI text page.</summary>
public sealed record UiTexts
{
	public string RouteRound { get; init; } = "ROUND 1 CLEAR";
	public string RouteCongrats { get; init; } = "Congratulation!!";
	public string RouteSelect { get; init; } = "Select next Round";
	public string RouteMakai { get; init; } = "Makai";
	public string RouteJigoku { get; init; } = "Hell";
	public string BonusTitle { get; init; } = "STAGE      COMPLETE";
	/// <summary>
	/// The leading spaces are part of the default text.
	/// </summary>
	public string BonusSubtitle { get; init; } = "  BONUS";
	public string BonusTime { get; init; } = "Time";
	public string BonusCardCombo { get; init; } = "Continuous";
	public string BonusResources { get; init; } = "Bomb&Player";
	public string BonusStage { get; init; } = "  STAGE";
	public string BonusTotal { get; init; } = "BONUS Point";
	public string BonusHitKey { get; init; } = "Hit Z Key";

    public const int BonusTitleDigitsAt = 6;

    public bool FullwidthNumerals { get; init; }

    /// <summary>
    /// A static readonly field created once; variants are made from it with a with expression.
    /// </summary>
    public static readonly UiTexts Default = new();
}
