namespace Th01.Core.Game;

public enum PelletGroup : byte
{
    None = 0,
    One = 1,
    /// <summary>
    /// Values 2 to 11 are unused. Each aimed spread is its unaimed spread plus eight, e.g.
    /// TwoSpreadWide 13 and TwoSpreadWideAimed 21.
    /// </summary>
    OneAimed = 12,
    TwoSpreadWide = 13,
    TwoSpreadNarrow = 14,
    ThreeSpreadWide = 15,
    ThreeSpreadNarrow = 16,
    FourSpreadWide = 17,
    FourSpreadNarrow = 18,
    FiveSpreadWide = 19,
    FiveSpreadNarrow = 20,
    TwoSpreadWideAimed = 21,
    TwoSpreadNarrowAimed = 22,
    ThreeSpreadWideAimed = 23,
    ThreeSpreadNarrowAimed = 24,
    FourSpreadWideAimed = 25,
    FourSpreadNarrowAimed = 26,
    FiveSpreadWideAimed = 27,
    FiveSpreadNarrowAimed = 28,
    OneRandomNarrowAimed = 29,
    OneRandomWide = 30,
    /// <summary>
    /// A ring of sixteen, every other pellet at a medium speed, so it spreads as two rings.
    /// </summary>
    SixteenSpreadEveryOtherMedium = 31,
}
