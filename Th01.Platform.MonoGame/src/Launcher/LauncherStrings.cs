using System.Collections.Generic;

namespace Th01.Platform.MonoGame.Launcher;

/// <summary>
/// Every visible text of the launcher, in English and in Japanese.
///
/// Keeping the two in one table makes it obvious when a key is missing from either language.
/// </summary>
public static class LauncherStrings
{
    /// <summary>
    /// This sits outside the table, so Get never returns it and it reads the same in both
    /// languages.
    /// </summary>
    public const string ProjectUrl = "https://project.example/reiiden-port";

    /// <summary>
    /// Each value holds the English text first and the Japanese text second. Get picks the column
    /// by the tuple names, not by position. Entries go in through the indexer, so a key written
    /// twice keeps the later pair without any error. A key left out has no entry, and the lookup
    /// throws only when Get asks for it. All exposes the same keys, so a check can compare them
    /// with every value of the key type to find a gap. Some entries have the same text in both
    /// columns (the subtitle, the language switch, the language row, the FONT.ROM rows and the
    /// unset value), so they look the same in either language. The ValSize texts follow WindowScale
    /// 0, 1 and 2: 640x400 times 1, 2 and 3 gives 640x400, 1280x800 and 1920x1200. The filter texts
    /// follow Filter 0 = Sharp, 1 = Smooth, 2 = CRT. The music and effects rows stand for the 0..10
    /// volume steps. HintRestore matches ResetToDefaults, which keeps the language.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<Str, (string English, string Japanese)> Table = new()
    {
        [Str.Title] = ("Touhou Reiiden — fan port", "東方靈異伝 ファンポート"),
        [Str.Subtitle] = ("(東方靈異伝 ~ The Highly Responsive to Prayers)",
            "(東方靈異伝 ~ The Highly Responsive to Prayers)"),

        [Str.MenuPlay] = ("PLAY", "はじめる"),
        [Str.MenuOptions] = ("OPTIONS", "オプション"),
        [Str.MenuQuit] = ("QUIT", "おわる"),

        [Str.Notice] = ("NOTICE", "注意"),
        [Str.Disclaimer] = (
            "Unofficial fan work. Requires your own copy of the original game.",
            "非公式の二次創作です。プレイには原作のゲームが必要です。"),
        [Str.HintNavigate] = ("Navigate", "えらぶ"),
        [Str.HintSelect] = ("Select", "決定"),
        [Str.HintBack] = ("Back", "戻る"),
        [Str.HintCategory] = ("Category", "カテゴリ"),
        [Str.HintChange] = ("Change", "変更"),
        [Str.AboutLink] = ("About & credits", "概要とクレジット"),
        [Str.LanguageSwitch] = ("EN / 日本語", "EN / 日本語"),

        [Str.AboutHeading] = ("ABOUT & CREDITS", "概要とクレジット"),
        [Str.AboutProject] = ("PROJECT", "プロジェクト"),
        [Str.AboutLauncher] = ("THIS LAUNCHER", "このランチャー"),
        [Str.AboutBasedOn] = ("BASED ON", "参考にしたもの"),
        [Str.AboutBasedOnText] = (
            "ReC98, the code restoration project for the first five PC-98 Touhou games.",
            "ReC98(PC-98版東方Project初期5作のコード復元プロジェクト)"),
        [Str.AboutOriginal] = ("ORIGINAL WORK", "原作"),
        [Str.AboutOriginalText] = (
            "Touhou Project by ZUN / Team Shanghai Alice.",
            "東方Project:ZUN / 上海アリス幻樂団"),
        [Str.AboutLink2] = ("PROJECT LINK", "プロジェクトのリンク"),
        [Str.AboutNote] = (
            "Unofficial fan work. Requires your own copy of the original game. No game " +
            "files are distributed with this program.",
            "非公式の二次創作です。プレイには原作のゲームが必要です。" +
            "このプログラムにゲームのファイルは含まれません。"),

        [Str.PanelGameInUse] = ("GAME IN USE", "使用中のゲーム"),
        [Str.PanelOrigin] = ("ORIGIN", "場所"),
        [Str.PanelState] = ("STATE", "状態"),
        [Str.PanelVersion] = ("DETECTED VERSION", "検出された版"),
        [Str.StateValid] = ("VALID", "有効"),
        [Str.StateInvalid] = ("NO GAME SELECTED", "ゲーム未選択"),
        [Str.VerJapanese] = ("JAPANESE (ORIGINAL)", "日本語版(原作)"),
        [Str.VerTranslated] = ("TRANSLATED", "翻訳版"),
        [Str.VerUnknown] = ("UNKNOWN", "不明"),

        [Str.ButtonChange] = ("Change…", "変更…"),

        [Str.FirstRunHeader] = ("FIRST RUN", "はじめての起動"),
        [Str.FirstRunLead] = (
            "Before playing, point to your copy of the original game.",
            "遊ぶ前に、原作ゲームの場所を指定してください。"),
        [Str.FirstRunBody] = (
            "Select the game file or folder. The launcher remembers your choice.",
            "ゲームのファイルかフォルダを選んでください。選んだ場所は次回以降も使われます。"),
        [Str.FirstRunStateNone] = ("STATE: no game selected", "状態:ゲーム未選択"),
        [Str.ButtonSelect] = ("Select game…", "ゲームを選ぶ…"),
        [Str.PlayOff] = ("PLAY is off: select the original game to continue.",
            "「はじめる」は使えません。続けるには原作のゲームを選んでください。"),

        [Str.ErrNotFound] = (
            "Game not found. The selected item does not look like a valid copy of the " +
            "game. Try another file or folder.",
            "ゲームが見つかりません。選んだものは有効なゲームのコピーではないようです。" +
            "別のファイルかフォルダを試してください。"),
        [Str.ErrDiskImage] = (
            "The disk image could not be read. Choose the .hdi file of the original game.",
            "ディスクイメージを読み込めません。原作ゲームの.hdiファイルを選んでください。"),
        [Str.ErrMissingFile] = (
            "A file the game needs is missing:", "ゲームに必要なファイルがありません:"),
        [Str.ErrDamaged] = (
            "A game file is damaged or cannot be read:",
            "ゲームのファイルが壊れているか、読み込めません:"),

        // --- Options: accessibility ---
        [Str.RowReduceAll] = ("Reduce lights and motion", "光と動きを減らす"),
        [Str.RowSoftFlash] = ("Soften the bomb flash", "ボムの閃光をやわらげる"),
        [Str.RowReduceShake] = ("Reduce screen shake", "画面の揺れを減らす"),
        [Str.RowNoLines] = ("Remove the title white lines", "タイトルの白い線を消す"),
        [Str.RowWarning] = ("Photosensitivity warning at start", "起動時の光過敏の警告"),

        // --- Options: video ---
        [Str.RowFullscreen] = ("Fullscreen", "フルスクリーン"),
        [Str.RowWindowSize] = ("Window size", "ウィンドウの大きさ"),
        [Str.RowIntegerScale] = ("Whole-number scaling", "整数倍で拡大"),
        [Str.RowFilter] = ("Image filter", "画像フィルター"),

        // --- Options: audio ---
        [Str.RowMusic] = ("Music", "音楽"),
        [Str.RowEffects] = ("Sound effects", "効果音"),

        // --- Options: font & language ---
        [Str.RowLanguage] = ("Language / 言語", "Language / 言語"),
        [Str.RowFont] = ("Text font", "文字のフォント"),
        [Str.RowFontRom] = ("FONT.ROM", "FONT.ROM"),
        [Str.RowLocateFontRom] = ("Locate FONT.ROM", "FONT.ROMを指定"),

        // --- Options: controls ---
        [Str.RowMove] = ("Move", "移動"),
        [Str.RowShot] = ("Shot", "ショット"),
        [Str.RowBomb] = ("Bomb", "ボム"),
        [Str.RowPause] = ("Pause", "ポーズ"),
        [Str.RowNumpad] = ("Numeric keypad", "テンキー"),
        [Str.RowPadShot] = ("Gamepad: shot", "ゲームパッド:ショット"),
        [Str.RowPadBomb] = ("Gamepad: bomb", "ゲームパッド:ボム"),
        [Str.RowPadPause] = ("Gamepad: pause", "ゲームパッド:ポーズ"),
        [Str.RowGamepad] = ("Gamepad", "ゲームパッド"),

        // --- Options: game ---
        [Str.RowRank] = ("Rank", "難易度"),
        [Str.RowLives] = ("Starting lives", "初期の残機"),
        [Str.RowBombs] = ("Starting bombs", "初期のボム"),

        // --- Options: data and diagnostics ---
        [Str.RowOpenFolder] = ("Scores and settings", "スコアと設定"),
        [Str.RowRestore] = ("Restore defaults", "初期設定に戻す"),
        [Str.RowRecordArt] = ("Record missing art", "足りない画像を記録"),
        [Str.RowReport] = ("Error report", "エラーレポート"),
        [Str.RowLastReport] = ("Last report", "最新のレポート"),

        // --- Hints ---
        [Str.HintReduceAll] = (
            "Switches on the three options below at once: softened bomb flash, reduced " +
            "screen shake and no white lines on the title.",
            "下の3つ(ボムの閃光をやわらげる・画面の揺れを減らす・タイトルの白い線を消す)をまとめて切り替えます。"),
        [Str.HintSoftFlash] = (
            "Replaces the white flash of the bomb with a short darkening, without flicker.",
            "ボムの白い閃光を、ちらつきのない短い暗転に置き換えます。"),
        [Str.HintReduceShake] = (
            "Turns off the screen shake when you lose a life and on other hits.",
            "ミスしたときなどの画面の揺れをなくします。"),
        [Str.HintNoLines] = (
            "Skips the white lines that flash across the title screen.",
            "タイトル画面で走る白い線を出さないようにします。"),
        [Str.HintWarning] = (
            "Shows a warning before the game starts. Can be turned off once read.",
            "ゲーム開始前に警告を表示します。読んだあとは消せます。"),
        [Str.HintFullscreen] = (
            "Opens the game across the whole screen. Can be switched at any time (F11).",
            "ゲームを画面全体に表示します。いつでも切り替えられます(F11)。"),
        [Str.HintWindowSize] = (
            "Size of the window in windowed mode. The original game is 640x400.",
            "ウィンドウ表示のときの大きさです。原作は640x400です。"),
        [Str.HintIntegerScale] = (
            "Only enlarges by whole multiples (1x, 2x, 3x) to keep pixels sharp, with " +
            "black borders if space is left.",
            "ピクセルをくっきり保つため、整数倍(1x・2x・3x)だけ拡大します。余った部分は黒くなります。"),
        [Str.HintFilter] = (
            "Sharp pixels is the most faithful. CRT scanlines imitates the PC-98 monitor.",
            "くっきりが原作に最も近い設定です。CRT走査線はPC-98のモニターを真似ます。"),
        [Str.HintMusic] = ("Music volume, separate from the effects.", "音楽の音量です。効果音とは別に調整します。"),
        [Str.HintEffects] = ("Effects volume, separate from the music.", "効果音の音量です。音楽とは別に調整します。"),
        [Str.HintLanguage] = ("Language of the launcher.", "ランチャーの表示言語です。"),
        [Str.HintFont] = (
            "Choose between the original PC-98 font and a free font built into the launcher.",
            "PC-98の元のフォントと、ランチャーに内蔵した無料フォントから選びます。"),
        [Str.HintFontRom] = (
            "The launcher looks for the PC-98 font ROM. Without it, it uses the free font.",
            "PC-98のフォントROMを探します。見つからないときは無料フォントを使います。"),
        [Str.HintLocateFontRom] = (
            "Point to your own copy of the font ROM if you want the original look.",
            "元の見た目にしたいときは、お持ちのフォントROMを指定してください。"),
        [Str.HintMove] = (
            "Movement keys. Press Select, then the new keys in order: up, down, left, right.",
            "移動キーです。決定を押してから、上・下・左・右の順に新しいキーを押します。"),
        [Str.HintShot] = (
            "Shot key. Press Select, then the new key.",
            "ショットのキーです。決定を押してから新しいキーを押します。"),
        [Str.HintBomb] = (
            "Bomb key. Press Select, then the new key.",
            "ボムのキーです。決定を押してから新しいキーを押します。"),
        [Str.HintPause] = (
            "Pause key. Press Select, then the new key.",
            "ポーズのキーです。決定を押してから新しいキーを押します。"),
        [Str.HintNumpad] = (
            "Also accepts the numeric keypad (8 4 6 2) for movement.",
            "移動にテンキー(8 4 6 2)も使えるようにします。"),
        [Str.HintPadButton] = (
            "Gamepad button. Press Select, then the new button on the pad.",
            "ゲームパッドのボタンです。決定を押してから、パッドの新しいボタンを押します。"),
        [Str.HintGamepad] = (
            "Connect a gamepad and it shows up here. Remapping is optional.",
            "ゲームパッドをつなぐとここに表示されます。割り当ての変更は任意です。"),
        [Str.HintGameReadOnly] = (
            "Shown for reference only. To change it, use the original game menu, so the " +
            "setting lives in one place.",
            "確認用の表示です。変更はゲーム本来のメニューで行います。設定の場所を一つにするためです。"),

        [Str.HintOpenFolder] = (
            "Opens, in the file explorer, the folder where the scores and settings are kept.",
            "スコアと設定が保存されているフォルダをエクスプローラーで開きます。"),
        [Str.HintRestore] = (
            "Puts the launcher options and the keys back to their defaults. Asks for " +
            "confirmation first. The language and the chosen game stay.",
            "ランチャーの設定とキー割り当てを初期値に戻します。先に確認します。言語と選んだゲームはそのままです。"),
        [Str.HintRecordArt] = (
            "Notes in the report any game image the launcher cannot find.",
            "見つからなかったゲームの画像をレポートに記録します。"),
        [Str.HintReport] = (
            "Shows the report with errors and missing art, useful to send along with a problem.",
            "エラーと足りない画像のレポートを表示します。問題を報告するときに役立ちます。"),
        [Str.HintLastReport] = ("Summary of the most recent report.", "最新のレポートの要約です。"),

        // --- Values ---
        [Str.ValOn] = ("ON", "オン"),
        [Str.ValOff] = ("OFF", "オフ"),
        [Str.ValSize1] = ("1x  640x400", "1倍  640x400"),
        [Str.ValSize2] = ("2x  1280x800", "2倍  1280x800"),
        [Str.ValSize3] = ("3x  1920x1200", "3倍  1920x1200"),
        [Str.ValFilterSharp] = ("Sharp pixels", "くっきり"),
        [Str.ValFilterSmooth] = ("Smooth", "なめらか"),
        [Str.ValFilterScan] = ("CRT scanlines", "CRT走査線"),
        [Str.ValFontRom] = ("PC-98 FONT.ROM", "PC-98 FONT.ROM"),
        [Str.ValFontFree] = ("Built-in free font", "内蔵の無料フォント"),
        [Str.ValNotFound] = ("Not found", "見つかりません"),
        [Str.ValFound] = ("Found", "見つかりました"),
        [Str.ValRomUnsupported] = ("Unsupported file", "非対応のファイル"),
        [Str.ValPadNone] = ("None detected", "検出なし"),
        [Str.ValPadConnected] = ("Connected", "接続済み"),
        [Str.ValRankEasy] = ("Easy", "イージー"),
        [Str.ValRankNormal] = ("Normal", "ノーマル"),
        [Str.ValRankHard] = ("Hard", "ハード"),
        [Str.ValRankLunatic] = ("Lunatic", "ルナティック"),
        [Str.ValNoErrors] = ("No errors", "エラーなし"),
        [Str.ValMissingArt] = ("missing art item(s)", "件の足りない画像"),
        [Str.ValPressKey] = ("Press a key... (Esc cancels)", "キーを押してください… (Escで中止)"),
        [Str.ValPressButton] = ("Press a button... (Esc cancels)", "ボタンを押してください… (Escで中止)"),
        [Str.ValNotSet] = ("-", "-"),

        // --- Tags ---
        [Str.TagAutomatic] = ("automatic", "自動"),
        [Str.TagOptional] = ("optional", "任意"),
        [Str.TagReadOnly] = ("read only", "読み取り専用"),
        [Str.TagOk] = ("ok", "OK"),
        [Str.TagAttention] = ("check", "要確認"),
        [Str.ValCrashLog] = ("crash log", "クラッシュログ"),

        // --- Buttons ---
        [Str.BtnBrowse] = ("BROWSE...", "探す…"),
        [Str.BtnOpenFolder] = ("OPEN FOLDER", "フォルダを開く"),
        [Str.BtnRestore] = ("RESTORE", "初期化"),
        [Str.BtnConfirm] = ("CONFIRM?", "本当に?"),
        [Str.BtnViewReport] = ("VIEW REPORT", "レポートを見る"),

        // --- Descriptions ---
        [Str.DescHeading] = ("DESCRIPTION", "説明"),

        // --- Report ---
        [Str.ReportHeading] = ("REPORT", "レポート"),
        [Str.ReportEmpty] = ("Nothing to report.", "報告する内容はありません。"),
        [Str.ReportClose] = ("Back to the options", "オプションに戻る"),

        // --- Options: tabs ---
        [Str.OptionsHeading] = ("OPTIONS", "オプション"),
        [Str.TabAccessibility] = ("Accessibility", "アクセシビリティ"),
        [Str.TabVideo] = ("Video", "映像"),
        [Str.TabAudio] = ("Audio", "音声"),
        [Str.TabFont] = ("Font & language", "文字と言語"),
        [Str.TabControls] = ("Controls", "操作"),
        [Str.TabGame] = ("Game", "ゲーム"),
        [Str.TabData] = ("Data", "データ"),
        [Str.TabDiagnostics] = ("Diagnostics", "診断"),
    };

    /// <summary>
    /// Every key of the table.
    /// </summary>
    public static IEnumerable<Str> All => Table.Keys;

    /// <summary>
    /// Every language other than Japanese reads the English column, so a new LauncherLanguage value
    /// shows English until this line handles it. A key missing from Table throws
    /// KeyNotFoundException here instead of giving an empty or fallback text.
    /// </summary>
    public static string Get(Str key, LauncherLanguage language)
    {
        return language == LauncherLanguage.Japanese ? Table[key].Japanese : Table[key].English;
    }
}
