namespace Th01.Assets;

/// <summary>The language the checked game was made in.</summary>
public enum GameEdition
{
    /// <summary>The texts did not tell.</summary>
    Unknown,

    /// <summary>The original Japanese release.</summary>
    Japanese,

    /// <summary>The English translation.</summary>
    Translated,
}
