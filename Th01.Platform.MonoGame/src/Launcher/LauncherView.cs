/*
 * Paints the launcher's Home, Options and About screens onto a fixed 1,280x720 canvas and, while
 * painting, records the click region of each interactive control. Render is the single entry
 * point: it stores the caller's hit map in a per-thread field, picks the screen's painter, and
 * lays scanlines over the finished frame. Each painter copies in a backdrop, then draws shared
 * pieces in painter's order, so later calls cover earlier ones: header orb, footer frame, key-cap
 * hints, panel frames and the back button. Text layout is measured before drawing, through Wrap,
 * Ellipsize and a measuring pass of the game panel, so that boxes fit their content.
 */
using System.Text;
using Th01.Assets;
using Th01.Core.Graphics;

namespace Th01.Platform.MonoGame.Launcher;

/// <summary>
/// Draws the launcher's Home, Options and About screens onto a 1,280x720 canvas and records the
/// click regions of their controls.
/// </summary>
public static class LauncherView
{
    /// <summary>
    /// Set at the start of each Render and read by Hit. Being per-thread, renders on different
    /// threads each record into their own map; when Render is given no map, every Hit call is a
    /// no-op.
    /// </summary>
    [ThreadStatic] private static LauncherHitMap? _hits;
    /// <summary>
    /// Records one click region with a kind and up to two integer arguments. The meaning of a and b
    /// depends on the kind, for example the menu item, tab index, row index or bar level.
    /// </summary>
    private static void Hit(int x, int y, int w, int h, HitKind kind, int a = 0, int b = 0)
        => _hits?.Add(x, y, w, h, new(kind, a, b));

    /// <summary>One name per tab, in the exact order of <see cref="OptionsTab"/>.</summary>
    public static readonly string[] TabKanji = ["視", "映", "音", "字", "操", "遊", "録", "診"];
    /// <summary>Every tab's name, in one order: Accessibility, Video, Audio, Font, Controls, Game, Data, Diagnostics.</summary>
    private static readonly TextId[] TabNames =
        [TextId.TabAccessibility, TextId.TabVideo, TextId.TabAudio, TextId.TabFont, TextId.TabControls, TextId.TabGame, TextId.TabData, TextId.TabDiagnostics];

    /// <summary>
    /// Index order is shared with the names array and the three dots in DrawMenu; index 0 (Play) is
    /// also the dot that dims when Play is disabled.
    /// </summary>
    private static readonly HomeItem[] MenuItems = [HomeItem.Play, HomeItem.Options, HomeItem.Quit];

    // Home menu geometry, on the 1,280x720 frame. Two heights, one per variant: the row with no
    // artwork, and the row under the logo when it is present.
    private const int MenuX = 96;
    /// <summary>
    /// Menu top without artwork; rows then step down by MenuItemH + MenuGap, so the three rows sit
    /// at y, y+70 and y+140.
    /// </summary>
    private const int MenuYPlain = 270;
    /// <summary>
    /// Menu top when the logo is drawn, leaving room below the logo at LogoTop.
    /// </summary>
    private const int MenuYWithLogo = 316;
    private const int MenuItemH = 56;
    private const int MenuGap = 14;
    /// <summary>
    /// Top edge passed to the logo's Draw call; only used when HasLogo is true.
    /// </summary>
    private const int LogoTop = 110;

    // Option rows: six visible at a time, scrolled to the focused row.
    private const int RowsX = 72, RowsY = 272, RowsW = 700, RowH = 52, RowPitch = 58;

    // The description panel right of the rows.
    private const int PanelX = 800, PanelW = 408, PanelInner = 372;

    /// <summary>
    /// Right-hand caption of the game panel's head band once the first run is over.
    /// </summary>
    private const string PanelFileName = "launcher.json";

    /// <summary>Paints <paramref name="m"/> onto the canvas and, when given, refills
    /// <paramref name="hits"/> with the screen's click regions.</summary>
    public static void Render(LauncherModel m, LauncherCanvas c, IFontSource font,
        LauncherHitMap? hits = null)
    {
        // The field must be set before any painter runs, because Hit inside the painters reads it
        // rather than a parameter.
        _hits = hits;
        // Clearing first means the map holds only the regions of the screen painted now, not
        // leftovers from the previous screen.
        hits?.Clear();
        // A screen value with no case here paints nothing but still gets the scanline pass.
        switch (m.Screen)
        {
            case LauncherScreen.Home: RenderHome(m, c, font); break;
            case LauncherScreen.Options: RenderOptions(m, c, font); break;
            case LauncherScreen.About: RenderAbout(m, c, font); break;
        }
        // Scanlines over every page's content.
        c.Scanlines();
    }

    private static void RenderHome(LauncherModel m, LauncherCanvas c, IFontSource font)
    {
        // The first run and later runs share the backdrop's first two arguments and its last flag;
        // they differ in tint and the fourth argument.
        c.CopyFrom(m.FirstRun
            ? LauncherBackdrop.Base(80, 42, 4294959437, 26, true)
            : LauncherBackdrop.Base(80, 42, 4294919253, 41, true));
        // Bands are passed MenuX on Home, while the Options and About pages pass RowsX.
        LauncherBackdrop.DrawBands(c, m.Tick, MenuX);

        // Title in the outlined style, with the yin-yang just right of it.
        c.DrawTextShadow(font, m.Text(TextId.Title), RowsX, 56, 4294243583, 4294919253, 3, 3, 1);
        // The orb centre sits 34 px past the title's measured width at the same scale arguments
        // (3, 1), so it follows the title's length in either language.
        DrawHeaderOrb(c, RowsX + LauncherCanvas.MeasureText(font, m.Text(TextId.Title), 3, 1) + 34, 80, 20);
        // The logo artwork when it is present, else the subtitle over a dither rule.
        if (HasLogo(m))
        {
            // HasLogo has just checked that Logo is non-null, which the null-forgiving operator
            // relies on.
            m.Logo!.Draw(c, RowsX, LogoTop);
        }
        else
        {
            c.DrawText(font, m.Text(TextId.Subtitle), 128, 118, 4283298047);
            // Dither rule sits under the subtitle, 520 px wide and 8 px tall, only in the no-logo
            // variant.
            DrawDither(c, DitherKind.Half, RowsX, 156, 520, 8);
        }

        // Order matters for overlap: the menu and the first-run note draw first, then the game
        // panel on the right, then the footer over the bottom of the frame.
        DrawMenu(m, c, font);
        DrawPlayOffNote(m, c, font);
        DrawGamePanel(m, c, font);
        DrawHomeFooter(m, c, font);
    }

    /// <summary>True when the logo artwork is loaded and the game validated.</summary>
    internal static bool HasLogo(LauncherModel m) => m.Logo is not null && m.Game.Valid;

    private static void DrawMenu(LauncherModel m, LauncherCanvas c, IFontSource font)
    {
        // The same logo test as RenderHome, so the menu moves down exactly when the logo is
        // painted.
        int y = HasLogo(m) ? MenuYWithLogo : MenuYPlain;
        // Dashed connector diagonal
        double x0 = 128 - 7d, y0 = y + 28, x1 = 233, y1 = y + 168;
        // Steps equal the segment length in pixels, sqrt(112² + 140²) ≈ 179.3, so the loop places
        // about 180 samples about one pixel apart.
        double steps = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
        // Samples whose index mod 12 is below 6 are drawn, giving 6-pixel dashes with 6-pixel
        // gaps; each sample is a 2x2 block at 178 alpha.
        for (double s = 0; s < steps; s++)
            if ((int)s % 12 < 6)
                c.FillRect((int)Math.Round(x0 + (x1 - x0) * s / steps), (int)Math.Round(y0 + (y1 - y0) * s / steps),
                    2, 2, 4294919253, 178);
        // Dot offsets match the row stagger: rows start at x 96, 152 and 208 and y, y+70 and
        // y+140, so each dot lands 22 px into its row and near its vertical middle.
        int[] dotX = [22, 78, 134], dotY = [25, 95, 165];
        for (int i = 0; i < 3; i++)
            c.FillRect(MenuX + dotX[i], y + dotY[i], 6, 6,
                i == 0 && !m.IsEnabled(HomeItem.Play) ? 4284110504u : 4294243583u); // dimmed play dot
        // Same index order as MenuItems, which keeps labels and items paired.
        TextId[] names = [TextId.MenuPlay, TextId.MenuOptions, TextId.MenuQuit];
        for (int i = 0; i < 3; i++)
        {
            HomeItem item = MenuItems[i];
            bool focused = m.FocusedItem == item, on = m.IsEnabled(item);
            string label = m.Text(names[i]);
            // Each row steps 56 px right and 70 px down from the last, giving the staircase that
            // the connector runs along.
            int rowX = MenuX + i * MenuItemH, rowY = y + i * (MenuItemH + MenuGap);
            // Just wide enough for its own label
            int rowW = Math.Max(264, 54 + LauncherCanvas.MeasureText(font, label, 2, 3) + 24);
            // The region is taken before the focused row shifts right by 8, and is 8 px wider, so
            // it covers the row in both positions.
            Hit(rowX, rowY, rowW + 8, MenuItemH, HitKind.Home, (int)item);

            // A focused but disabled item falls through to the locked style, so disabled rows
            // never show the highlighted box.
            if (focused && on)
            {
                // Solid shadow offset by (+5,+5), then the box on top.
                rowX += 8; // the focused row steps right
                c.FillRect(rowX + 5, rowY + 5, rowW, MenuItemH, 4294919253);
                c.FillRect(rowX, rowY, rowW, MenuItemH, 4294243583);
                // Frame 0 holds the orb still unless the model reports it spinning.
                int frame = m.OrbSpinning ? LauncherBackdrop.SpinFrame(m.Tick) : 0;
                c.YinYang(rowX + MenuGap + 13, rowY + 28, 12, 1, frame); // leading · INSIDE the cell
                c.DrawText(font, label, rowX + 54, rowY + 12, 4278715926, 2, 3);
            }
            else if (!on)
            {
                // Unavailable: dashed outline and a lock.
                c.DashedRect(rowX, rowY, rowW, MenuItemH, 2, 4282005104, 6);
                // The lock is 26 px tall, so y = rowY + 28 - 13 centres it on the row's 56 px
                // height.
                DrawLock(c, rowX + MenuGap + 2, rowY + 28 - 13);
                c.DrawText(font, label, rowX + 54, rowY + 12, 4287334589, 2, 3);
            }
            else
            {
                c.DrawText(font, label, rowX + 54, rowY + 12, 4294243583, 2, 3);
            }
        }
    }

    /// <summary>
    /// A 20x26 padlock: two shackle legs joined by a top bar, a body across the lower 14 px, and a
    /// dark keyhole cut into the body.
    /// </summary>
    private static void DrawLock(LauncherCanvas c, int x, int y)
    {
        c.FillRect(x + 3, y + 3, 3, 10, 4287334589);           // shackle legs
        c.FillRect(x + 14, y + 3, 3, 10, 4287334589);
        c.FillRect(x + 3, y, 14, 3, 4287334589);          // shackle top
        c.FillRect(x, y + 12, 20, 14, 4287334589);       // body
        c.FillRect(x + 8, y + 16, 4, 6, 4278715926);           // keyhole
    }

    private static void DrawHomeFooter(LauncherModel m, LauncherCanvas c, IFontSource font)
    {
        // The argument is the frame's height, so Home's footer starts at 720 - 96 = 624, taller
        // than the 648 used by the other pages.
        DrawFooterFrame(c, MenuX); // the homepage's footer spans the content edges

        // Notice band: the notice on a light plate, the disclaimer beside it.
        int band = LauncherCanvas.Height - 84;
        // The notice plate is sized to the measured text plus 20, and the disclaimer starts
        // MenuGap past the plate's end.
        string notice = m.Text(TextId.Notice);
        int noticeW = LauncherCanvas.MeasureText(font, notice) + 20;
        c.FillRect(RowsX, band, noticeW, 20, 4294959437);
        c.DrawText(font, notice, 82, band + 2, 4278715926);
        c.DrawText(font, m.Text(TextId.Disclaimer), RowsX + noticeW + MenuGap, band + 2, 4294959437);

        // Input hints
        int fy = LauncherCanvas.Height - 52;
        int fx = RowsX;
        // DrawHint returns the x just past its label; 26 px of spacing separates consecutive
        // hints.
        fx = DrawHint(c, font, "↑↓", false, m.Text(TextId.HintNavigate), fx, fy) + 26;
        DrawHint(c, font, "Z", true, m.Text(TextId.HintSelect), fx, fy);
        string link = m.Text(TextId.AboutLink);
        int linkW = LauncherCanvas.MeasureText(font, link) + 4;
        // The link is right-aligned to x 1208, the same right edge the back button and option
        // heading rule use.
        int linkX = 1208 - linkW;
        bool linkOn = m.FocusedItem == HomeItem.About;
        DrawLink(c, font, link, linkX, fy + 2, linkOn);
        // Region is the link padded by 6 px on each side; argument 5 identifies it among the Home
        // kind's targets.
        Hit(linkX - 6, fy - 6, linkW + 12, 28, HitKind.Home, 5);
        // Language switch
        string[] langParts = ["EN", "/", "日本語"];
        // Must match the width formula inside DrawLanguageSwitch so the switch's focus frame lines
        // up where it is placed here.
        int langW = langParts.Sum(p => LauncherCanvas.MeasureText(font, p) + 12) + 12;
        // The switch ends 20 px left of the link, and the version text ends 20 px left of the
        // switch.
        int langX = linkX - 20 - langW;
        DrawLanguageSwitch(m, c, font, langX, fy + 2, langParts);
        // Version left of the language switch
        string vs = "v" + m.Version;
        c.DrawText(font, vs, langX - 20 - LauncherCanvas.MeasureText(font, vs), fy + 2, 4289308374);
    }

    /// <summary>
    /// EN / 日本語, each with its own hit region; the separator takes no clicks.
    /// </summary>
    private static void DrawLanguageSwitch(LauncherModel m, LauncherCanvas c, IFontSource font,
        int x, int y, string[] parts)
    {
        // Focus draws one frame round the whole switch, while the hit regions below are per
        // language.
        bool linkOn = m.FocusedItem == HomeItem.Language;
        int langW = parts.Sum(p => LauncherCanvas.MeasureText(font, p) + 12) + 12;
        if (linkOn) c.StrokeRect(x - 6, y - 6, langW + 12, 28, 3, 4283298047);
        int cx = x;
        for (int i = 0; i < parts.Length; i++)
        {
            int w = LauncherCanvas.MeasureText(font, parts[i]);
            // Index 0 is active for English, index 2 for Japanese; the separator at index 1 is
            // never active.
            bool active = i == 0 ? m.Language == LauncherLanguage.English
                        : i == 2 && m.Language == LauncherLanguage.Japanese;
            // Argument 0 selects English and 1 Japanese; the separator gets no region.
            if (i != 1) Hit(cx, y - 6, w + 12, 28,
                HitKind.Language, i == 0 ? 0 : 1);
            if (active) c.FillRect(cx, y - 2, w + 12, 20, 4283298047);
            c.DrawText(font, parts[i], cx + 6, y,
                active ? 4278715926u : 4289308374u);
            // Each part advances by its width, 12 px of padding and a 6 px gap.
            cx += w + 12 + 6;
        }
    }

    private static void DrawLink(LauncherCanvas c, IFontSource font, string text, int x, int y, bool focus)
    {
        int w = LauncherCanvas.MeasureText(font, text);
        // Focus adds an outer frame and a filled plate; the underline below is drawn in both
        // states.
        if (focus)
        {
            c.StrokeRect(x - 8, y - 8, w + 4 + 16, 36, 3, 4283298047);
            c.FillRect(x - 2, y - 2, w + 8, 22, 4283298047);
        }
        c.DrawText(font, text, x + 2, y, focus ? 4278715926u : 4283298047u);
        c.FillRect(x - 2, y + 18, w + 8, 2, 4283298047); // underline
    }

    private static void DrawHeaderOrb(LauncherCanvas c, int cx, int cy, int r)
        => c.YinYang(cx, cy, r, 0, 0);

    /// <summary>
    /// Paints a near-opaque bar, then a 2 px rule along its top edge, across the full canvas width
    /// at the bottom of the frame.
    /// </summary>
    private static void DrawFooterFrame(LauncherCanvas c, int height)
    {
        int top = LauncherCanvas.Height - height;
        c.FillRect(0, top, LauncherCanvas.Width, height, 4278715926, 235);
        c.FillRect(0, top, LauncherCanvas.Width, 2, 4282005104);
    }

    private static void RenderOptions(LauncherModel m, LauncherCanvas c, IFontSource font)
    {
        // The Options backdrop uses its own tint values and passes false for the last flag, unlike
        // Home's first-run variant.
        c.CopyFrom(LauncherBackdrop.Base(85, 50, 4294919253, 31, false));
        LauncherBackdrop.DrawBands(c, m.Tick, RowsX);

        // Titlebar: the title, then the outlined heading and its yin-yang.
        c.DrawText(font, m.Text(TextId.Title), RowsX, 30, 4289308374);
        c.DrawTextShadow(font, m.Text(TextId.OptionsHeading), RowsX, 80 - 30, 4294243583,
            4294919253, 3, 2, 4);
        // Measured with the same scale arguments (2, 4) as the shadowed heading, so the orb keeps
        // 28 px clear of it.
        int hw = LauncherCanvas.MeasureText(font, m.Text(TextId.OptionsHeading), 2, 4);
        DrawHeaderOrb(c, RowsX + hw + 28, 80 - 14, 14);

        // The L/R page keys flanking the tab strip.
        DrawKeyCap(c, font, "L", 30, 142, 30, true);
        // Key caps sit 30 px from each side, flanking the tab strip that runs from x 72 to 1208.
        DrawKeyCap(c, font, "R", 1220, 142, 30, true);

        // The eight tabs.
        for (int i = 0; i < 8; i++)
        {
            // Tabs are 135 px wide on a 143 px pitch; the eighth starts at 72 + 7 × 143 = 1073 and
            // ends at 1208.
            int tabX = RowsX + i * 143, tabY = 112;

            bool on = i == (int)m.Tab;
            // The region's argument is the tab index, which the model compares with its Tab value
            // cast to int.
            Hit(tabX, tabY, 135, 84, HitKind.Tab, i);
            // The selected tab is a solid light box with a 4 px offset shadow; the others are
            // translucent dark boxes with a thin outline.
            if (on) { c.FillRect(tabX + 4, tabY + 4, 135, 84, 4294919253); c.FillRect(tabX, tabY, 135, 84, 4294243583); }
            else { c.FillRect(tabX, tabY, 135, 84, 4279110442, 217); c.StrokeRect(tabX, tabY, 135, 84, 2, 4282005104); }
            string name = m.Text(TabNames[i]);
            int tw = LauncherCanvas.MeasureText(font, TabKanji[i], 2);
            // Both the large glyph and the localized name are centred in the 135 px tab by their
            // measured widths.
            c.DrawText(font, TabKanji[i], tabX + (135 - tw) / 2, tabY + 12, on ? 4278715926u : 4294243583u, 2);
            int tnw = LauncherCanvas.MeasureText(font, name);
            c.DrawText(font, name, tabX + (135 - tnw) / 2, tabY + 56, on ? 4282005104u : 4289308374u);
        }

        // Heading with the rule to the frame's right edge.
        string heading = m.Text(TabNames[(int)m.Tab]);
        // Only English headings are upper-cased; Japanese text is left as is.
        if (m.Language == LauncherLanguage.English) heading = heading.ToUpperInvariant();
        int headEnd = c.DrawText(font, heading, RowsX, 224, 4283298047, 2, 2);
        // The rule starts 12 px past the x returned by DrawText for the heading's end and runs to
        // x 1208, so its length shrinks as the heading grows.
        c.FillRect(headEnd + 12, 239, 1208 - headEnd - 12, 2, 4282005104);

        DrawOptionsBody(m, c, font);
        // The footer and hints draw after the body, so the frame covers the area below the rows
        // and panels.
        DrawFooterFrame(c, RowsX);
        int fx2 = RowsX, fy2 = 676;
        // An empty label makes DrawHint return just past the cap; the extra 4 px pairs the L cap
        // with the R hint that carries the label.
        fx2 = DrawHint(c, font, "L", true, "", fx2, fy2 - 8) + 4; // label-less chip: the page key
        fx2 = DrawHint(c, font, "R", true, m.Text(TextId.HintCategory), fx2, fy2 - 8) + 26;
        fx2 = DrawHint(c, font, "↑↓", false, m.Text(TextId.HintNavigate), fx2, fy2 - 8) + 26;
        DrawHint(c, font, "Z", true, m.Text(TextId.HintChange), fx2, fy2 - 8);
        DrawBackButton(c, font, m.Text(TextId.HintBack)); // identical button on every tab
    }

    /// <summary>
    /// The back button with its round B key cap, shared by the Options and About pages.
    /// </summary>
    private static void DrawBackButton(LauncherCanvas c, IFontSource font, string label)
    {
        // Width is 56 px of leading room for the key circle and gap, plus the label, plus 22 px of
        // trailing padding; the button is right-aligned to x 1208.
        int w = 56 + LauncherCanvas.MeasureText(font, label) + 22;
        int x = 1208 - w, y = 683 - 20;
        // The region is 4 px wider and taller than the box, so it also covers the offset shadow.
        Hit(x, y, w + 4, 46, HitKind.Back);
        c.FillRect(x + 4, y + 4, w, 42, 4294919253);
        c.FillRect(x, y, w, 42, 4294243583);
        const int rr = 12;
        // Circle centre is 22 + 12 px in; the label starts 10 px past the circle's right edge.
        c.Circle(x + 22 + rr, y + 21, rr, 4278715926, 2);
        c.DrawText(font, "B", x + 22 + rr - 4, y + 21 - 8, 4278715926);
        c.DrawText(font, label, x + 22 + 2 * rr + 10, y + 13,
            4278715926);
    }

    private static void RenderAbout(LauncherModel m, LauncherCanvas c, IFontSource font)
    {
        // The About backdrop uses the same first two arguments as Home with a different fourth
        // argument and no flag.
        c.CopyFrom(LauncherBackdrop.Base(80, 42, 4294919253, 36, false));
        LauncherBackdrop.DrawBands(c, m.Tick, RowsX);

        c.DrawText(font, m.Text(TextId.Title), RowsX, 44, 4289308374);
        c.DrawTextShadow(font, m.Text(TextId.AboutHeading), RowsX, 64, 4294243583,
            4294919253, 3, 2, 4);
        int hw = LauncherCanvas.MeasureText(font, m.Text(TextId.AboutHeading), 2, 4);
        DrawHeaderOrb(c, RowsX + hw + 28, 80, 14);

        // The panel's height follows the wrapped copy.
        List<string> notes = Wrap(font, m.Text(TextId.AboutNote), 676);
        List<string> basedOn = Wrap(font, m.Text(TextId.AboutBasedOnText), 708);
        // Sums the label, text and spacing heights used below: 110 for the launcher block, each
        // wrapped block at its line height, the fixed 44 px rows, and the note box with its 24 px
        // padding.
        int bodyH = 110 + (20 + basedOn.Count * 24) + 20 + 44 + 20 + 44 + 20
            + (24 + notes.Count * 26) + 24;
        int panelH = 30 + bodyH;            // titlebar row + body
        // Panel top is 150, so the body's first label at y 202 clears the 30 px titlebar row.
        DrawPanelFrame(c, font, RowsX, 150, 760, panelH, 4294243583, m.Text(TextId.AboutProject), "v" + m.Version);

        int x = 98;                          // inside the frame
        int y = 202;                         // below the titlebar row
        // Draws a small caption and moves the shared cursor y down 20 px, so callers continue
        // directly beneath it.
        void Label(string s)
        {
            c.DrawText(font, s, x, y, 4289308374, 1, 2);
            y += 20;
        }
        Label(m.Text(TextId.AboutLauncher));
        c.DrawText(font, m.Text(TextId.Title), x, y, 4294243583);
        // The title line takes 24 px and the subtitle 44, leaving a gap before the next section.
        y += 24;
        c.DrawText(font, m.Text(TextId.Subtitle), x, y, 4283298047);
        y += 44;
        Label(m.Text(TextId.AboutBasedOn));
        foreach (string line in basedOn)
        {
            c.DrawText(font, line, x, y, 4294243583);
            y += 24;
        }
        // Extra 20 px separates the based-on block from the next caption.
        y += 20;
        Label(m.Text(TextId.AboutOriginal));
        c.DrawText(font, m.Text(TextId.AboutOriginalText), x, y, 4294243583);
        y += 44;
        Label(m.Text(TextId.AboutLink2));
        c.DrawText(font, "https://code.example/port-author/touhou-reiiden-port", x, y,
            4283298047);
        y += 44;

        // Non-affiliation note in a stroked box
        int noteH = 24 + notes.Count * 26;
        c.StrokeRect(x, y, 708, noteH, 2, 4294959437, 255);
        int ny = y + 12;
        foreach (string line in notes)
        {
            // Lines are indented MenuGap + 2 px from the box edge and start 16 px below its top.
            c.DrawText(font, line, x + MenuGap + 2, ny + 4, 4294959437);
            ny += 26;
        }

        DrawFooterFrame(c, RowsX);
        // The About footer shows title and version in place of the input hints.
        c.DrawText(font, m.Text(TextId.Title) + " · v" + m.Version, RowsX, 676, 4289308374);
        DrawBackButton(c, font, m.Text(TextId.HintBack)); // identical button on every page
    }

    /// <summary>
    /// A framed panel: a solid shadow at (+6,+6), the translucent field, the light rule, and the
    /// full-width head band with a left and a right caption.
    /// </summary>
    public static void DrawPanelFrame(LauncherCanvas c, IFontSource font, int x, int y, int w, int h,
        uint headerColor, string left, string right)
    {
        // Fills shadow, field, outline and head band in that order, so each layer covers the
        // previous one.
        c.FillRect(x + 6, y + 6, w, h, 4279965264);                 // solid shadow at (+6,+6)
        c.FillRect(x, y, w, h, 4279110442, 235);
        c.StrokeRect(x, y, w, h, 2, 4294243583);
        // The band is inset 2 px to sit inside the 2 px outline, and is 28 px tall.
        c.FillRect(x + 2, y + 2, w - 4, 28, headerColor);           // head band spans the inner width
        c.DrawText(font, left, x + MenuGap, y + 8, 4278715926, 1, 2);
        int rw = LauncherCanvas.MeasureText(font, right);
        // The right caption is right-aligned MenuGap px from the panel's right edge by its
        // measured width.
        c.DrawText(font, right, x + w - MenuGap - rw, y + 8, 4278715926);
    }

    /// <summary>
    /// Draws a dither pattern of the given kind over the rectangle.
    /// </summary>
    public static void DrawDither(LauncherCanvas c, DitherKind kind, int x, int y, int w, int h)
    {
        // Tests each pixel by its offset inside the rectangle, not its canvas position, so the
        // pattern starts the same wherever the rectangle is placed.
        for (int j = 0; j < h; j++)
            for (int i = 0; i < w; i++)
                if (LauncherBackdrop.Dither(kind, i, j))
                    c.Put(x + i, y + j, 4279965264);
    }

    private static int DrawHint(LauncherCanvas c, IFontSource font, string key, bool round, string label, int x, int y)
    {
        // The cap is 26 px tall for every hint.
        int w = DrawKeyCap(c, font, key, x, y, 26, round);
        int cx = x + w;
        if (label.Length > 0)
        {
            cx += 2 * 4; // clear of the cap stroke
            // Label drawn 5 px lower than the cap's top to sit on its middle.
            c.DrawText(font, label, cx, y + 4 + 1, 4289308374);
            cx += LauncherCanvas.MeasureText(font, label);
        }
        // Returns the right edge of the whole hint; an empty label adds no gap.
        return cx;
    }

    /// <summary>A round or square keycap with its label centred; returns its width.</summary>
    private static int DrawKeyCap(LauncherCanvas c, IFontSource font, string label, int x, int y, int size, bool round)
    {
        // Round caps keep the given size whatever the label; square caps grow to the label plus 6
        // px on each side.
        int w = LauncherCanvas.MeasureText(font, label);
        int total = round ? size : Math.Max(size, w + 2 * 6);
        if (round)
        {
            const int stroke = 2;
            c.Circle(x + size / 2, y + size / 2, size / 2, 4294243583, stroke);
        }
        else
        {
            c.StrokeRect(x, y, total, size, 2, 4294243583);
        }
        // The label is centred horizontally by its measured width and vertically as if 16 px tall,
        // giving a 5 px offset for the 26 px hint caps.
        c.DrawText(font, label, x + (total - w) / 2, y + (size - 16) / 2, 4294243583);
        return total;
    }

    /// <summary>
    /// Greedy line breaking over Tokens: a line is flushed when adding the next non-space token
    /// would pass maxWidth, and each line has trailing spaces trimmed.
    /// </summary>
    public static List<string> Wrap(IFontSource font, string text, int maxWidth)
    {
        var lines = new List<string>();
        var line = new StringBuilder();
        int width = 0;
        // Example with maxWidth 100 and tokens "ab" (60), " " (8) and "cd" (50): after the space
        // the width is 68, "cd" would make 118, so "ab" is flushed and "cd" begins the next line.
        foreach (string token in Tokens(text))
        {
            int tw = LauncherCanvas.MeasureText(font, token);
            // Spaces never break a line, and a token on an empty line is kept even if wider than
            // maxWidth, so one long word yields an over-wide line rather than an endless loop.
            if (width + tw > maxWidth && line.Length > 0 && token != " ")
            {
                lines.Add(line.ToString().TrimEnd());
                line.Clear();
                width = 0;
            }
            // Skipping leading spaces also drops the space that caused a break, so the new line
            // starts with the word.
            if (line.Length == 0 && token == " ") continue; // lead-off spaces go
            line.Append(token);
            width += tw;
        }
        // The last partial line is kept; empty or all-space text yields an empty list.
        if (line.Length > 0) lines.Add(line.ToString().TrimEnd());
        return lines;
    }

    /// <summary>Tokens are single spaces, runs of other text, or one character at U+3000 and above.</summary>
    private static IEnumerable<string> Tokens(string text)
    {
        // Only U+0020 counts as a break; tabs and newlines stay inside words.
        var word = new StringBuilder();
        foreach (Rune rune in text.EnumerateRunes())
        {
            if (rune.Value == ' ')
            {
                if (word.Length > 0) { yield return word.ToString(); word.Clear(); }
                yield return " ";
            }
            else if (rune.Value >= 0x3000)
            {
                // Characters from U+3000 upward each become their own token, so Japanese text can
                // break between any two characters.
                if (word.Length > 0) { yield return word.ToString(); word.Clear(); }
                yield return rune.ToString();
            }
            else
                word.Append(rune.ToString());
        }
        // Flushes a word that ends the text without a trailing space.
        if (word.Length > 0) yield return word.ToString();
    }

    // ———— Options pane

    private static void DrawOptionsBody(LauncherModel m, LauncherCanvas c, IFontSource font)
    {
        // Rows draw first, then the description; the report, when shown, is drawn last, over the
        // rows' area.
        DrawOptionRows(m, c, font);
        DrawDescription(m, c, font);
        if (m.ShowingReport) DrawReport(m, c, font);
    }

    private static void DrawOptionRows(LauncherModel m, LauncherCanvas c, IFontSource font)
    {
        // Six rows visible, starting at the scroll position.
        IReadOnlyList<OptionRow> rows = m.Rows;
        // RowScroll is the index of the top visible row; up to six rows from there are drawn.
        int first = m.RowScroll;
        for (int i = 0; i < 6 && first + i < rows.Count; i++)
        {
            OptionRow r = rows[first + i];
            int y = RowsY + i * RowPitch;
            // Focus is suppressed while the report is open, so no row is highlighted under it.
            bool focus = first + i == m.Row && !m.ShowingReport;
            // The region argument is the absolute row index, not the visible slot.
            Hit(RowsX, y, RowsW, RowH, HitKind.Row, first + i);

            if (focus)
            {
                c.FillRect(RowsX + 4, y + 4, RowsW, RowH, 4294919253); // shadow
                c.FillRect(RowsX, y, RowsW, RowH, 4279965264, 255);
                c.StrokeRect(RowsX, y, RowsW, RowH, 2, 4294243583);  // whole-box focus
            }
            else
            {
                c.FillRect(RowsX, y, RowsW, RowH, 4279110442, 217);
                c.StrokeRect(RowsX, y, RowsW, RowH, 2, 4282005104);
            }
            c.DrawText(font, m.Text(r.Label), RowsX + 16, y + 18, 4294243583);
            // rx is the row's right edge minus 16 px (756); every control is laid out leftward
            // from it.
            DrawRowControl(c, font, r, RowsX + RowsW - 16, y, focus, first + i);
        }
        // Scroll cues above and below the visible rows.
        if (first > 0) Triangle(c, RowsX + RowsW / 2, RowsY - 12, up: true);
        if (first + 6 < rows.Count) Triangle(c, RowsX + RowsW / 2, RowsY + 6 * RowPitch - 2, up: false);
    }

    /// <summary>A 6px-high, 11px-wide triangle centred on <paramref name="cx"/>: with
    /// <paramref name="up"/> its base is at <paramref name="y"/>, otherwise its apex is.</summary>
    private static void Triangle(LauncherCanvas c, int cx, int y, bool up)
    {
        // Six one-pixel rows whose widths grow by 2 from 1 to 11, each centred on cx.
        for (int i = 0; i < 6; i++)
            c.FillRect(cx - i, up ? y + 5 - i : y + i, 2 * i + 1, 1, 4283298047);
    }

    private static void DrawRowControl(LauncherCanvas c, IFontSource font, OptionRow r, int rx, int y, bool focus,
        int rowIndex)
    {
        switch (r.Kind)
        {
            case RowKind.Toggle:
                // A stroked track with its knob at the ON or the OFF end, the value text left of it.
                int tw = 58, tx = rx - tw;
                c.FillRect(tx, y + 13, tw, 26, r.On ? 4294919253u : 4278715926u, 255);
                c.StrokeRect(tx, y + 13, tw, 26, 2, 4294243583);
                const int knobW = 18;
                // An on knob sits 8 px from the track's right end, an off knob 4 px from its left
                // end.
                c.FillRect(r.On ? tx + tw - knobW - 8 : tx + 4, y + 17, knobW, knobW, r.On ? 4294243583u : 4289308374u, 255);
                int valueW = LauncherCanvas.MeasureText(font, r.Value);
                c.DrawText(font, r.Value, tx - MenuGap - valueW, y + 18, r.On ? 4283301777u : 4289308374u);
                break;
            case RowKind.Choice:
                // < Value > — the previous/next pair.
                int choiceW = LauncherCanvas.MeasureText(font, r.Value);
                // Places "<", the value and ">" so ">" ends 8 px before rx. For a 60 px value: "<"
                // at 656, value at 676, ">" at 748.
                int arrowX = rx - (20 + choiceW + 12 + 8);
                c.DrawText(font, "<", arrowX, y + 18, 4283298047);
                c.DrawText(font, r.Value, arrowX + 8 + 12, y + 18, 4294243583);
                c.DrawText(font, ">", arrowX + 8 + 12 + choiceW + 12, y + 18, 4283298047);
                break;
            case RowKind.Bar:
                // 10 clickable cells, 19px apart, each 16x24; the value text right-anchored left of them.
                int barX = rx - 187;
                for (int i = 0; i < 10; i++)
                {
                    // Cells with index below Level are filled, so Level 0 shows none and 10 shows
                    // all.
                    var fill = i < r.Level ? 4283298047u : 4278715926u;
                    int bx = barX + i * 19;
                    // Regions are 19 px wide to close the 3 px gaps; the second argument is the
                    // level 1 to 10 that the cell selects.
                    Hit(bx, y + MenuGap, 19, 24, HitKind.BarCell, rowIndex, i + 1);
                    c.FillRect(bx, y + MenuGap, 16, 24, fill);
                    c.StrokeRect(bx, y + MenuGap, 16, 24, 2, 4294243583);
                }
                int vw = LauncherCanvas.MeasureText(font, r.Value);
                c.DrawText(font, r.Value, barX - 16 - vw, y + 18, 4289308374);
                break;
            case RowKind.Keys:
                // While listening, the row shows its prompt text in place of the key caps.
                if (r.Listening)
                {
                    // Key prompt while a binding is being captured.
                    int pw = LauncherCanvas.MeasureText(font, r.Value);
                    c.DrawText(font, r.Value, rx - pw, y + 18, 4294959437);
                    break;
                }
                int px = rx;
                // Walks the keys from last to first, moving px leftward, so the caps read in array
                // order from left to right, each at least 30 px wide with 6 px between them.
                for (int i = r.Keys.Length - 1; i >= 0; i--)
                {
                    int kw = LauncherCanvas.MeasureText(font, r.Keys[i]);
                    int cw = Math.Max(30, kw + 16);
                    px -= cw;
                    c.StrokeRect(px, y + 11, cw, 30, 2, 4294243583);
                    c.DrawText(font, r.Keys[i], px + (cw - kw) / 2, y + 18, 4294243583);
                    px -= 6;
                }
                break;
            case RowKind.Button:
                // A clickable button; the danger tone marks a reset.
                int bw = LauncherCanvas.MeasureText(font, r.Button, 1, 1) + 32;
                uint bc = r.Danger ? 4294919253u : 4294243583u;
                // Only a focused button is filled; unfocused ones are outlined, in the danger tone
                // for dangerous rows.
                if (focus) c.FillRect(rx - bw, y + 10, bw, 32, bc, 255);
                c.StrokeRect(rx - bw, y + 10, bw, 32, 2, bc);
                c.DrawText(font, r.Button, rx - bw + 16, y + 18,
                    focus ? 4278715926u : r.Danger ? 4294941349u : 4294243583u, 1, 1);
                break;
            case RowKind.Info:
                int iw = rx;
                // An optional tag box is right-aligned first, and the value shifts left past it by
                // MenuGap.
                if (r.Tag is { Length: > 0 })
                {
                    int tagW = LauncherCanvas.MeasureText(font, r.Tag);
                    iw -= tagW + 16;
                    c.StrokeRect(iw, y + 16, tagW + 16, 22, 2, 4282005104);
                    c.DrawText(font, r.Tag, iw + 8, y + 19, 4289308374);
                    iw -= MenuGap;
                }
                int ivw = LauncherCanvas.MeasureText(font, r.Value);
                c.DrawText(font, r.Value, iw - ivw, y + 18, r.Good ? 4283301777u : 4289308374u);
                break;
        }
    }

    private static void DrawDescription(LauncherModel m, LauncherCanvas c, IFontSource font)
    {
        // Shadowed panel with the tab's kanji as a watermark behind the text.
        c.FillRect(PanelX + 6, RowsY + 6, PanelW, 340, 4279965264);
        c.FillRect(PanelX, RowsY, PanelW, 340, 4279110442, 235);
        c.StrokeRect(PanelX, RowsY, PanelW, 340, 2, 4294243583);
        // The watermark is drawn before the text at scale 12 in the shadow colour, so the label
        // and hint draw over it.
        c.DrawText(font, TabKanji[(int)m.Tab], 1002, 406, 4279965264, 12);
        OptionRow row = m.FocusedRow;
        c.DrawText(font, m.Text(TextId.DescHeading), PanelX + 20, RowsY + 20, 4289308374,
            1, 2);
        string label = m.Text(row.Label);
        int y = RowsY + 46;
        // Fits test uses PanelInner - 4 (368 px) at scale 2; a label too wide for that is wrapped
        // at normal size instead.
        if (LauncherCanvas.MeasureText(font, label, 2) <= PanelInner - 4)
        {
            // The label at double size when it fits on one line.
            c.DrawText(font, label, PanelX + 20, y, 4283298047, 2);
            y += 44;
        }
        else
        {
            foreach (string line in Wrap(font, label, PanelInner - 4))
            {
                c.DrawText(font, line, PanelX + 20, y, 4283298047);
                y += 26;
            }
            y += 10;
        }
        // The hint continues below whichever label layout was used, at 28 px per line.
        foreach (string line in Wrap(font, m.Text(row.Hint), PanelInner - 4))
        {
            c.DrawText(font, line, 820, y, 4294243583);
            y += 28;
        }
    }

    private static void DrawReport(LauncherModel m, LauncherCanvas c, IFontSource font)
    {
        // Shadowed report panel over the rows, with a head band
        c.FillRect(RowsX + 6, 224 + 6, 1136, 380, 4279965264);
        // Near-opaque field covering the heading, the rows and the description panel's width, 1136
        // x 380 from y 224.
        c.FillRect(RowsX, 224, 1136, 380, 4278715926, 248);
        c.StrokeRect(RowsX, 224, 1136, 380, 2, 4294243583);
        c.FillRect(RowsX + 2, 226, 1132, 28, 4294243583);
        c.DrawText(font, m.Text(TextId.ReportHeading), RowsX + MenuGap, 232, 4278715926, 1, 2);
        IReadOnlyList<string> lines = m.ReportLines;
        // The empty message and a list of lines are exclusive: with no lines the loop draws
        // nothing.
        if (lines.Count == 0) c.DrawText(font, m.Text(TextId.ReportEmpty), MenuX, 276, 4283301777);
        // At most 12 lines, each cut to fit 1088px; past 12, the twelfth place counts the rest.
        for (int i = 0; i < lines.Count && i < (lines.Count > 12 ? 11 : 12); i++)
            c.DrawText(font, Ellipsize(font, lines[i], 1136 - 48), MenuX, RowsY + i * 24,
                i < 11 || lines.Count == 12 ? 4294243583u : 4289308374u);
        // Past 12 lines only 11 are listed and this entry takes the twelfth slot at y 272 + 11 ×
        // 24 = 536; with 15 lines it reads "(+4)".
        if (lines.Count > 12)
            c.DrawText(font, $"... (+{lines.Count - 11})", MenuX, 536, 4289308374);
        // The close hint sits below the twelfth slot at y 568.
        c.DrawText(font, m.Text(TextId.ReportClose) + "  [X]", MenuX, 568, 4283298047);
    }

    // ———— Error / content / small

    public static string ErrorText(LauncherModel m, GameError e) => e.Code switch
    {
        GameProblemCode.NotFound => m.Text(TextId.ErrNotFound),
        GameProblemCode.DiskImageUnrecognized => m.Text(TextId.ErrDiskImage),
        GameProblemCode.DiskImageTooLarge => m.Text(TextId.ErrDiskImage),
        GameProblemCode.MissingFile => m.Text(TextId.ErrMissingFile) + (e.File is null ? "" : " " + e.File),
        GameProblemCode.ArchiveEntryMissing => m.Text(TextId.ErrMissingFile) + (e.File is null ? "" : " " + e.File),
        _ => m.Text(TextId.ErrDamaged) + (e.File is null ? "" : " " + e.File),
    };

    public static string Ellipsize(IFontSource font, string text, int maxWidth)
    {
        // Returns the text unchanged when it fits.
        if (LauncherCanvas.MeasureText(font, text) <= maxWidth) return text;
        // Drops one character at a time until the text plus the ellipsis fits; it stops at one
        // remaining character, so the result can still be wider than maxWidth.
        while (text.Length > 1 && LauncherCanvas.MeasureText(font, text + "…") > maxWidth)
            text = text[..^1];
        return text + "…";
    }

    private static void DrawGamePanel(LauncherModel m, LauncherCanvas c, IFontSource font)
    {
        // The panel's height is measured by a dry run of its content, then drawn.
        bool first = m.FirstRun;
        // The first-run panel starts at 190; otherwise it aligns with the menu top, 316 with the
        // logo or 250 without.
        int py = first ? 190 : HasLogo(m) ? MenuYWithLogo : 250;
        // Content is inset by half the 36 px difference, giving x 818.
        int x = PanelX + ((PanelW - PanelInner) >> 1);

        List<string>? errLines = m.Error is null
            ? null : Wrap(font, ErrorText(m, m.Error), PanelInner - 28);
        List<string>? lead = first ? Wrap(font, m.Text(TextId.FirstRunLead), PanelInner) : null;
        List<string>? body = first ? Wrap(font, m.Text(TextId.FirstRunBody), PanelInner) : null;
        // One layout routine serves two passes: with draw false it only advances cy to measure the
        // height, with draw true it paints, so both passes agree on size.
        int Run(bool draw)
        {
            // Content starts 48 px below the panel top, clearing the 30 px head band.
            int cy = py + 30 + 4 * 4 + 2; // titlebar + 18
            if (first)
            {
                foreach (string line in lead!)
                {
                    if (draw) c.DrawText(font, line, x, cy, 4294243583);
                    cy += 24;
                }
                cy += 8;
                foreach (string line in body!)
                {
                    if (draw) c.DrawText(font, line, x, cy, 4289308374);
                    cy += 22;
                }
                cy += 4 * 4;
            }
            if (errLines is not null)
            {
                // The error box is 22 px per wrapped line plus 20 of padding; the text was wrapped
                // 28 px narrower than the box to allow its indent.
                int eh = errLines.Count * 22 + 20;
                if (draw)
                {
                    c.StrokeRect(x, cy, PanelInner, eh, 2, 4294919253);
                    for (int i = 0; i < errLines.Count; i++)
                        c.DrawText(font, errLines[i], x + MenuGap, cy + 10 + i * 22, 4294941349);
                }
                cy += eh + 4 * 4;
            }
            if (first)
            {
                if (draw)
                {
                    c.FillRect(x, cy + 2, 12, 12, 4294919253);
                    c.DrawText(font, m.Text(TextId.FirstRunStateNone), x + 22, cy, 4294941349);
                }
                cy += 32;
            }
            else
            {
                if (draw)
                {
                    c.DrawText(font, m.Text(TextId.PanelOrigin), x, cy, 4289308374, 1, 2);
                    c.DrawText(font, Ellipsize(font, m.Game.Origin ?? "", PanelInner), x, cy + 20,
                        4294243583);
                }
                // Each label-and-value pair takes 56 px.
                cy += 56;
                if (draw)
                {
                    c.DrawText(font, m.Text(TextId.PanelState), x, cy, 4289308374, 1, 2);
                    c.FillRect(x, cy + 24, 3 * 4, 3 * 4, 4283301777);
                    c.DrawText(font, m.Text(TextId.StateValid), x + 22, cy + 22, 4283301777);
                }
                cy += 56;
                if (draw)
                    c.DrawText(font, m.Text(TextId.PanelVersion), x, cy, 4289308374, 1, 2);
                cy += 24;
                if (draw)
                {
                    int vx = x;
                    // One pill per known version; the current version is filled, the others
                    // outlined, and each pill is its label plus 24 px wide.
                    foreach ((GameVersion Version, TextId Label) in new[]
                    {
                        (GameVersion.Japanese, TextId.VerJapanese),
                        (GameVersion.Translated, TextId.VerTranslated),
                    })
                    {
                        string vs = m.Text(Label);
                        int w = LauncherCanvas.MeasureText(font, vs) + 6 * 4;
                        if (m.Game.Version == Version)
                        {
                            c.FillRect(vx, cy, w, 24, 4283298047);
                            c.DrawText(font, vs, vx + 3 * 4, cy + 4, 4278715926);
                        }
                        else
                        {
                            c.StrokeRect(vx, cy, w, 24, 2, 4282005104);
                            c.DrawText(font, vs, vx + 3 * 4, cy + 4, 4289308374);
                        }
                        vx += w + 2 * 4;
                    }
                    // An unknown version keeps both pills outlined and adds a warning after them.
                    if (m.Game.Version == GameVersion.Unknown)
                        c.DrawText(font, m.Text(TextId.VerUnknown), vx + 4, cy + 4, 4294959437);
                }
                // Without an error, the non-first-run height is 48 + 56 + 56 + 24 + 40 + 66 = 290.
                cy += 40;
            }
            // The primary action closes the panel.
            bool focus = m.FocusedItem == HomeItem.Change;
            string label = m.Text(first ? TextId.ButtonSelect : TextId.ButtonChange);
            // The region is added only in the drawing pass, so the measuring pass does not record
            // a duplicate.
            if (draw) Hit(x, cy, PanelInner, 46, HitKind.Home, (int)HomeItem.Change);
            // Focused: shadow block plus a light layer; first run: solid at rest; else stroked.
            if (draw)
            {
                // Focus draws a shadow and a light box; otherwise a first run fills the button and
                // later runs only outline it.
                if (focus) c.FillRect(x + 4, cy + 4, PanelInner, 46, 4294919253);
                if (focus) c.FillRect(x, cy, PanelInner, 46, 4294243583);
                else if (first) c.FillRect(x, cy, PanelInner, 46, 4294919253);
                else c.StrokeRect(x, cy, PanelInner, 46, 2, 4294243583);
            }
            int aw = LauncherCanvas.MeasureText(font, label, 1, 1);
            if (draw) c.DrawText(font, label, x + (PanelInner - aw) / 2, cy + 15, focus || first ? 4278715926u : 4294243583u, 1, 1);
            // The button's 46 px plus 20 px of padding end the panel.
            cy += 66;
            // The height returned is measured from the panel top, the value DrawPanelFrame needs.
            return cy - py;
        }
        // The frame must be measured and drawn before the content, because its opaque field would
        // otherwise cover the text.
        int realH = Run(false);
        DrawPanelFrame(c, font, PanelX, py, PanelW, realH, first ? 4294959437u : 4294243583u,
            m.Text(first ? TextId.FirstRunHeader : TextId.PanelGameInUse), first ? "1 / 1" : PanelFileName);
        Run(true);
    }

    private static void DrawPlayOffNote(LauncherModel m, LauncherCanvas c, IFontSource font)
    {
        // The note appears only on the first run.
        if (!m.FirstRun) return;
        List<string> lines = Wrap(font, m.Text(TextId.PlayOff), 444);
        // A 4 px accent bar as tall as the wrapped note, 24 px per line, with the text starting 16
        // px to its right.
        c.FillRect(MenuX, 550, 4, lines.Count * 24, 4294959437);
        for (int i = 0; i < lines.Count; i++)
            c.DrawText(font, lines[i], 112, 550 + i * 24 + 4, 4294959437);
    }
}
