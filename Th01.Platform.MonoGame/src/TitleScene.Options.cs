namespace Th01.Platform.MonoGame;

public sealed partial class TitleScene
{
    /// <summary>
    /// The option menu: RANK, MUSIC and PLAYER with their values right-aligned in the menu box,
    /// then M.TEST and QUIT.
    /// </summary>
    private void DrawOptions()
    {
        this.UnputMenu(ChoiceCountMax);
        int count = _texts.OptionChoices.Length;
        string[] values =
        [
            _texts.Ranks[(int)_settings.Rank],
            _texts.BgmModes[_settings.Music ? 1 : 0],
            _settings.LivesExtra.ToString(),
        ];
        for (int i = 0; i < count; i++)
        {
            int top = ChoiceTop(i, count);
            byte color = i == _menuSel ? ColActive : ColInactive;
            this.DrawText(_pages.Page0, _texts.OptionChoices[i], 228, top, color, Weight.Black);
            if (i < values.Length)
            {
                int right = MenuLeft + MenuW - 8;
                this.DrawText(_pages.Page0, values[i],
                    right - Th01.Core.Graphics.TextRenderer.Measure(_font, values[i]), top, color, Weight.Black);
            }
        }
    }
}
