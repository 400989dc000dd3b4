/*
 * Bomb and point items are dropped into fixed slot pools and move through splash, fall, bounce and
 * collection states on every Update. Each slot's hit test runs before its movement step, so an
 * item the player touches switches to a collected flag in that frame. Collecting a bomb adds a
 * bomb, or 10000 points at the cap; collecting a point item raises PointValue and adds it to the
 * score; a point item that falls past the floor unclaimed resets PointValue to zero.
 */
namespace Th01.Core.Game;

public sealed class Items
{
    public const int BombCount = 4;
    public const int PointCount = 10;
    private const int ItemW = 32;
    private const int ItemH = 32;
    private const int PointCap = 65530;
    private readonly GameWorld _w;

    public readonly Slot[] Bombs = new Slot[BombCount];
    public readonly Slot[] Points = new Slot[PointCount];

    public Items(GameWorld w)
    {
        _w = w;
        for (int i = 0; i < BombCount; i++)
            Bombs[i] = new Slot();
        for (int i = 0; i < PointCount; i++)
            Points[i] = new Slot();
    }

    public void Reset()
    {
        foreach (var item in Bombs)
            item.Flag = ItemFlag.Free;
        foreach (var item in Points)
            item.Flag = ItemFlag.Free;
    }

    /// <summary>
    /// Takes the first free slot; if all slots are busy the item is not spawned.
    /// </summary>
    private static void Add(Slot[] slots, int left, int top)
    {
        foreach (var item in slots)
        {
            if (item.Flag != ItemFlag.Free) continue;
            item.Flag = ItemFlag.Splash;
            item.Left = left;
            item.Top = top;
            item.VelocityY = 2;
            item.State = 4;
            break;
        }
    }

    public void AddBomb(int left, int top) => Add(Bombs, left, top);
    public void AddPoint(int left, int top) => Add(Points, left, top);

    private static bool IsVisible(Slot s) => s.Flag > ItemFlag.Splash && s.Flag < ItemFlag.Collected;

    /// <summary>
    /// Requires the item's left to be within 24 pixels of the player's left either way and its top
    /// lower than 24 above the player's top, and counts only while the flag lies strictly between
    /// Splash and Collected.
    /// </summary>
    private bool PlayerHit(Slot s) =>
        s.Left > _w.Player.Left - ItemW + 8 && s.Left < _w.Player.Left + ItemW - 8 &&
        s.Top > Player.Top - 24 && IsVisible(s);

    /// <summary>
    /// A collected item rises 2 per frame for 16 frames, starting no lower than 368.
    /// </summary>
    private static void CollectInit(Slot s)
    {
        s.VelocityY = -2;
        s.State = 16;
        s.Top = s.Top >= 368 ? 368 : s.Top;
    }

    private void BombHitTest(Slot s)
    {
        if (!PlayerHit(s)) return;
        CollectInit(s);
        if (_w.RemBombs < Playfield.BombsMax)
        {
            _w.RemBombs++;
            s.Flag = ItemFlag.Collected;
        }
        else
        {
            _w.Score += 10_000;
            s.Flag = ItemFlag.CollectedOverCap;
        }
        _w.Sound.PlaySe(SeId.Pichuun);
    }

    private void PointHitTest(Slot s)
    {
        if (!PlayerHit(s)) return;
        CollectInit(s);
        // Adds 1000 below 10000 and 10000 from there: 9000 becomes 10000, then 20000 and so on up
        // to 60000, which is capped to 65530; once capped it no longer grows.
        if (_w.PointValue < 59999)
            _w.PointValue += (ushort)(_w.PointValue < 10000 ? 1000 : 10000);
        if (_w.PointValue >= 60000)
            _w.PointValue = PointCap;
        _w.Score = _w.Score + _w.PointValue;
        s.Flag = ItemFlag.CollectedOverCap;
        _w.Sound.PlaySe(SeId.Pichuun);
    }

    public void Update()
    {
        foreach (var s in Bombs)
            if (s.Flag != ItemFlag.Free)
                UpdateOne(s, BombHitTest, false);
        foreach (var s in Points)
            if (s.Flag != ItemFlag.Free)
                UpdateOne(s, PointHitTest, true);
    }

    private void UpdateOne(Slot s, Action<Slot> hitTest, bool dropPoint)
    {
        hitTest(s);
        // Splash counts State from 4 upward by 4 per frame, so it takes 11 frames to reach 48 and
        // start falling.
        if (s.Flag == ItemFlag.Splash)
        {
            s.State += 4;
            if (s.State >= 48) s.Flag = ItemFlag.Fall;
        }
        else if (s.Flag == ItemFlag.Fall)
        {
            s.Top += s.VelocityY;
            // Falls at 2 per frame until it reaches the floor at 368, then bounces with an upward
            // speed of 8.
            if (s.Top >= 368)
            {
                s.VelocityY = -8;
                s.Flag = ItemFlag.Bounce;
                Bounce(s, dropPoint);
            }
        }
        else if (s.Flag == ItemFlag.Bounce)
        {
            Bounce(s, dropPoint);
        }
        else if (s.Flag >= ItemFlag.Collected)
        {
            s.Top += s.VelocityY;
            s.State--;
            if (s.State == 0) s.Flag = ItemFlag.Free;
        }
    }

    private void Bounce(Slot s, bool dropPoint)
    {
        s.Top += s.VelocityY;
        s.VelocityY++;
        // Velocity rises by 1 each frame until the item is 32 below the floor, where it is freed.
        if (s.Top >= 368 + ItemW)
        {
            s.Flag = ItemFlag.Free;
            if (dropPoint) _w.PointValue = 0;
        }
    }

    public void Hash(ref StateHasher h)
    {
        foreach (var s in Bombs) HashSlot(ref h, s);
        foreach (var s in Points) HashSlot(ref h, s);
    }

    private static void HashSlot(ref StateHasher h, Slot s)
    {
        h.Add((int)s.Flag);
        h.Add(s.Left);
        h.Add(s.Top);
        h.Add(s.VelocityY);
        h.Add(s.State);
    }

    public sealed class Slot
    {
        public int Left;
        public int Top;
        public int VelocityY;
        public ItemFlag Flag;
        public byte State;
    }
}
