/*
 * Keeps a fixed pool of 50 missiles whose positions are in 1/16-pixel units and which advance by
 * their stored velocity once per Update. A slot's Flag is 0 when free, 1 while flying, and 2 or
 * more after it leaves the field, counting up until the slot frees itself with a sound. Update
 * then tests every occupied slot against a box around the player and sets PlayerIsHit on the first
 * overlap, unless the player is invincible.
 */
namespace Th01.Core.Game;

public sealed class Missiles
{
    public const int Count = 50;
    public const int W = 16;
    public const int H = 16;
    // x from 0 to 624 · y from 64 to 399.
    private const int LeftMax = 624;
    private const int TopMax = 399;
    private const int HitLast = 3;
    /// <summary>
    /// Marks a PrevLeft that has not been recorded yet.
    /// </summary>
    private const int New = -1;

    private readonly GameWorld _w;
    public readonly int[] CurLeft = new int[Count];
    public readonly int[] CurTop = new int[Count];
    public readonly int[] PrevLeft = new int[Count];
    public readonly int[] PrevTop = new int[Count];
    public readonly int[] VelX = new int[Count];
    public readonly int[] VelY = new int[Count];
    public readonly int[] Flag = new int[Count];

    public Missiles(GameWorld w) => _w = w;

    /// <summary>
    /// Takes the first free slot; if all 50 are in use the missile is dropped. left and top are
    /// pixels shifted into 1/16 units, while velocities are taken as already in 1/16 units.
    /// </summary>
    public void Add(int left, int top, int velocityX, int velocityY)
    {
        for (int i = 0; i < Count; i++)
        {
            if (Flag[i] == 0)
            {
                CurLeft[i] = left << 4;
                CurTop[i] = top << 4;
                PrevLeft[i] = New;
                VelX[i] = velocityX;
                VelY[i] = velocityY;
                Flag[i] = 1;
                return;
            }
        }
    }

    public void Reset() => System.Array.Fill(Flag, 0);

    public int Alive => System.Linq.Enumerable.Count(Flag, f => f != 0);

    public int DirectionCel(int i) => AngleMath.Iatan2(VelY[i], VelX[i]) / 16;

    public void Update()
    {
        GameWorld w = _w;
        // Only slots whose index parity matches this bit record previous positions or advance
        // their exit count this frame, so an exit lasts a varying number of frames.
        int phase1 = (int)w.FrameRand & 1;
        for (int i = 0; i < Count; i++)
        {
            if (Flag[i] == 0)
            {
                continue;
            }
            if (Flag[i] == 1)
            {
                CurLeft[i] += VelX[i];
                CurTop[i] += VelY[i];
                int left = CurLeft[i] >> 4;
                int top = CurTop[i] >> 4;
                if (left < 0 || left > LeftMax || top < 64 || top > TopMax)
                {
                    // Only the crossed axis gets its previous position pinned to that edge, in
                    // 1/16 units (9984 is 624 << 4, 1024 is 64 << 4).
                    Flag[i] = 2;
                    if (left < 0)
                    {
                        PrevLeft[i] = 0000;
                    }
                    else if (left > LeftMax)
                    {
                        PrevLeft[i] = 9984;
                    }
                    if (top < 64)
                    {
                        PrevTop[i] = 1024;
                    }
                    else if (top > TopMax)
                    {
                        PrevTop[i] = 6272;
                    }
                }
                else if (i % 2 == phase1)
                {
                    PrevLeft[i] = CurLeft[i];
                    PrevTop[i] = CurTop[i];
                }
            }
            else
            {
                if (i % 2 == phase1)
                {
                    Flag[i]++;
                }
                if (Flag[i] > HitLast)
                {
                    Flag[i] = 0;
                    w.Sound.PlaySe(7);
                }
            }
        }
        if (w.PlayerInvincible)
        {
            return;
        }
        // Slots that have left the field are still tested at their last position.
        for (int i = 0; i < Count; i++)
        {
            if (Flag[i] == 0)
            {
                continue;
            }
            int left = CurLeft[i] >> 4;
            int top = CurTop[i] >> 4;
            if (left > w.Player.Left - 8 && left < w.Player.Left + 16 + 8
                && top < Player.Top + 32 && top > Player.Top - 8)
            {
                w.PlayerIsHit = true;
                return;
            }
        }
    }

    public void Hash(ref StateHasher h)
    {
        for (int i = 0; i < Count; i++)
        {
            h.Add(Flag[i]);
            h.Add(CurLeft[i]);
            h.Add(CurTop[i]);
            h.Add(PrevLeft[i]);
            h.Add(PrevTop[i]);
            h.Add(VelX[i]);
            h.Add(VelY[i]);
        }
    }
}
