/*
 * Simulates ten straight lasers that can hurt the player. Spawn fixes an origin and a per-step
 * direction toward a target. Each Update then grows the ray's length by the extend speed until
 * MoveoutAtAge. After that it slides the ray's start forward along the line instead, and kills the
 * laser once that start leaves the field. Positions are kept in 8.8 fixed point, and Walk steps
 * along the ray one direction step at a time.
 */
namespace Th01.Core.Game;

/// <summary>
/// One scripted shootout laser: a hitbox walking along its line.
/// </summary>
public sealed class ShootoutLaser
{
    private const int WindowWidth = 640;
    private const int WindowHeight = 400;

    private readonly GameWorld _w;

    public int OriginLeft;
    public int OriginY;
    public int RayStartLeft;
    public int RayStartY;
    private int _rayLeft;
    private int _rayY;
    public int RayLength;
    public int RayMoveoutSpeed;
    public int RayExtendSpeed;
    public int StepX;
    public int StepY;
    public int Age;
    public int MoveoutAtAge;
    public int Color;
    /// <summary>Drawn ray width in cels already minus one.</summary>
    public int WidthCel;
    public bool Alive;
    public bool Damaging;

    public ShootoutLaser(GameWorld w) => _w = w;

    public void Spawn(int originLeft, int originY, int targetLeft, int targetY,
        int speedTimes8, int color, int moveoutAtAge, int width)
    {
        // A live laser is never respawned; the call is dropped.
        if (Alive)
            return;
        // Coordinates are stored in 8.8 fixed point, so pixel 100 becomes 25600.
        OriginLeft = originLeft << 8;
        OriginY = originY << 8;
        RayStartLeft = OriginLeft;
        RayStartY = OriginY;
        int angle = AngleMath.Iatan2(targetY - originY, targetLeft - originLeft);
        StepX = AngleMath.Cos8(angle);
        StepY = AngleMath.Sin8(angle);
        // A speedTimes8 of 40 gives 5 extra steps of length per frame; the same value is used as
        // the moveout speed.
        RayExtendSpeed = speedTimes8 / 8;
        WidthCel = width - 1;
        Alive = true;
        Damaging = true;
        MoveoutAtAge = moveoutAtAge;
        Age = 0;
        Color = color;
        RayMoveoutSpeed = RayExtendSpeed;
        RayLength = 0;
    }

    public void Reset() => Alive = false;

    public void Update()
    {
        if (!Alive)
            return;
        if (Age >= MoveoutAtAge)
        {
            _rayLeft = RayStartLeft;
            _rayY = RayStartY;
            Walk(put: false);
            RayStartLeft = _rayLeft;
            RayStartY = _rayY;
            // The start must stay inside x 0 to 639 and y 64 to 399 in pixels, else the laser
            // dies.
            if (RayStartLeft >= WindowWidth << 8 || RayStartLeft < 0
                || RayStartY < 64 << 8 || RayStartY >= WindowHeight << 8)
            {
                Alive = false;
                return;
            }
        }
        else
        {
            RayLength += RayExtendSpeed;
        }

        Age++;
        _rayLeft = RayStartLeft;
        _rayY = RayStartY;
        Walk(put: true);
    }

    private void Walk(bool put)
    {
        var w = _w;
        int left = _rayLeft >> 8;
        int y = _rayY >> 8;
        // Hit testing walks the whole ray, while moveout walks only RayMoveoutSpeed steps to
        // advance the start point.
        int steps = put ? RayLength : RayMoveoutSpeed;
        for (int i = 0; i < steps; i++)
        {
            // Tests only when the point has reached a new 8-pixel column or a new pixel row, so
            // the first step never tests.
            if (left >> 3 != _rayLeft >> 11 || y != _rayY >> 8)
            {
                // The player is hit only below Player.Top + 8, and only where the column lies from
                // the player's left + 4 to left + 23.
                if (put && !w.PlayerInvincible && Damaging
                    && y > Player.Top + 8
                    && w.Player.Left + 4 <= left
                    && w.Player.Left + 24 > left)
                {
                    w.PlayerIsHit = true;
                }
                left = _rayLeft >> 8;
                y = _rayY >> 8;
                if (left > WindowWidth - 2 || left < 0 || y < 64 || y > WindowHeight - 1)
                    break;
            }
            _rayLeft += StepX;
            _rayY += StepY;
        }
    }

    public void Hash(ref StateHasher h)
    {
        h.Add(OriginLeft);
        h.Add(OriginY);
        h.Add(RayStartLeft);
        h.Add(RayStartY);
        h.Add(_rayLeft);
        h.Add(_rayY);
        h.Add(RayLength);
        h.Add(RayMoveoutSpeed);
        h.Add(RayExtendSpeed);
        h.Add(StepX);
        h.Add(StepY);
        h.Add(Age);
        h.Add(MoveoutAtAge);
        h.Add(Color);
        h.Add(WidthCel);
        h.Add(Alive);
        h.Add(Damaging);
    }
}

/// <summary>The ten shootout lasers.</summary>
public sealed class ShootoutLasers
{
    public const int Count = 10;

    public readonly ShootoutLaser[] Slots = new ShootoutLaser[Count];

    public ShootoutLasers(GameWorld w)
    {
        for (int i = 0; i < Count; i++)
            Slots[i] = new ShootoutLaser(w);
    }

    /// <summary>
    /// The index wraps, so this[12] returns slot 2.
    /// </summary>
    public ShootoutLaser this[int i] => Slots[i % Count];

    public void UpdateAll()
    {
        foreach (var l in Slots)
            l.Update();
    }

    public void ResetAll()
    {
        foreach (var l in Slots)
            l.Reset();
    }

    public void Hash(ref StateHasher h)
    {
        foreach (var l in Slots)
            l.Hash(ref h);
    }
}
