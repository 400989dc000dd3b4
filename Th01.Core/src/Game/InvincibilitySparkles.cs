/*
 * Eight sparkles drawn around the player during invincibility, each respawning at a random spot
 * when its frame counter runs out; a Frame[0] of 0xFF marks the whole group as inactive.
 */
namespace Th01.Core.Game;

public sealed class InvincibilitySparkles
{
    public const int Count = 8;
    private const int Frames = 8;
    private const int Done = 0xFF;
    private readonly GameWorld _w;

    public readonly int[] Frame = new int[Count];
    public readonly int[] Left = new int[Count];
    public readonly int[] Top = new int[Count];

    public InvincibilitySparkles(GameWorld w) => _w = w;

    public bool Active => Frame[0] != Done;

    public void Update(bool invincible)
    {
        if (!invincible)
        {
            if (Frame[0] != Done) Frame[0] = Done;
            return;
        }
        // On activation every counter is zeroed so that all sparkles respawn this frame.
        if (Frame[0] == Done)
            for (int i = 0; i < Count; i++) Frame[i] = 0;

        for (int i = 0; i < Count; i++)
        {
            // On respawn, a draw modulo 48 offsets each coordinate from the player's left minus 8
            // and top minus 16. The start frame is a draw modulo 7 plus 1, raised by the increment
            // below, and the sparkle respawns again once its frame reaches 9.
            if (Frame[i] == Frames + 1 || Frame[i] == 0)
            {
                Left[i] = _w.Rng.Next() % 48 + (_w.Player.Left - 8);
                Top[i] = _w.Rng.Next() % 48 + (Player.Top - 16);
                Frame[i] = _w.Rng.Next() % 7 + 1;
            }
            Frame[i]++;
        }
    }

    public void Hash(ref StateHasher h)
    {
        for (int i = 0; i < Count; i++)
        {
            h.Add(Frame[i]);
            h.Add(Left[i]);
            h.Add(Top[i]);
        }
    }
}
