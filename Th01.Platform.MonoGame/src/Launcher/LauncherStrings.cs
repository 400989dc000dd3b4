/*
 * Maps each TextId to a fixed pair of launcher texts, English then Japanese, and returns the one
 * that matches the requested LauncherLanguage. The pairs live in a single private static
 * dictionary, filled by a collection initializer when the class is first used and not changed by
 * any code here afterwards. Get is the read path for display text: it indexes that dictionary by
 * key and picks a column from the language. All lists the dictionary's keys so they can be checked
 * against the TextId values. Callers pass the language on every call and the class stores none, so
 * switching language needs no state change here.
 */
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
    private static readonly System.Collections.Generic.Dictionary<TextId, (string English, string Japanese)> Table = new()
    {
        [TextId.Title] = ("Touhou Reiiden — fan port", "東方靈異伝 ファンポート"),
        [TextId.Subtitle] = ("(東方靈異伝 ~ The Highly Responsive to Prayers)",
            "(東方靈異伝 ~ The Highly Responsive to Prayers)"),

        [TextId.MenuPlay] = ("PLAY", "はじめる"),
        [TextId.MenuOptions] = ("OPTIONS", "オプション"),
        [TextId.MenuQuit] = ("QUIT", "おわる"),

        [TextId.Notice] = ("NOTICE", "注意"),
        [TextId.Disclaimer] = (
            "Unofficial fan work. Requires your own copy of the original game.",
            "非公式の二次創作です。プレイには原作のゲームが必要です。"),
        [TextId.HintNavigate] = ("Navigate", "えらぶ"),
        [TextId.HintSelect] = ("Select", "決定"),
        [TextId.HintBack] = ("Back", "戻る"),
        [TextId.HintCategory] = ("Category", "カテゴリ"),
        [TextId.HintChange] = ("Change", "変更"),
        [TextId.AboutLink] = ("About & credits", "概要とクレジット"),
        [TextId.LanguageSwitch] = ("EN / 日本語", "EN / 日本語"),

        [TextId.AboutHeading] = ("ABOUT & CREDITS", "概要とクレジット"),
        [TextId.AboutProject] = ("PROJECT", "プロジェクト"),
        [TextId.AboutLauncher] = ("THIS LAUNCHER", "このランチャー"),
        [TextId.AboutBasedOn] = ("BASED ON", "参考にしたもの"),
        [TextId.AboutBasedOnText] = (
            "ReC98, the code restoration project for the first five PC-98 Touhou games.",
            "ReC98(PC-98版東方Project初期5作のコード復元プロジェクト)"),
        [TextId.AboutOriginal] = ("ORIGINAL WORK", "原作"),
        [TextId.AboutOriginalText] = (
            "Touhou Project by ZUN / Team Shanghai Alice.",
            "東方Project:ZUN / 上海アリス幻樂団"),
        [TextId.AboutLink2] = ("PROJECT LINK", "プロジェクトのリンク"),
        [TextId.AboutNote] = (
            "Unofficial fan work. Requires your own copy of the original game. No game " +
            "files are distributed with this program.",
            "非公式の二次創作です。プレイには原作のゲームが必要です。" +
            "このプログラムにゲームのファイルは含まれません。"),

        [TextId.PanelGameInUse] = ("GAME IN USE", "使用中のゲーム"),
        [TextId.PanelOrigin] = ("ORIGIN", "場所"),
        [TextId.PanelState] = ("STATE", "状態"),
        [TextId.PanelVersion] = ("DETECTED VERSION", "検出された版"),
        [TextId.StateValid] = ("VALID", "有効"),
        [TextId.StateInvalid] = ("NO GAME SELECTED", "ゲーム未選択"),
        [TextId.VerJapanese] = ("JAPANESE (ORIGINAL)", "日本語版(原作)"),
        [TextId.VerTranslated] = ("TRANSLATED", "翻訳版"),
        [TextId.VerUnknown] = ("UNKNOWN", "不明"),

        [TextId.ButtonChange] = ("Change…", "変更…"),

        [TextId.FirstRunHeader] = ("FIRST RUN", "はじめての起動"),
        [TextId.FirstRunLead] = (
            "Before playing, point to your copy of the original game.",
            "遊ぶ前に、原作ゲームの場所を指定してください。"),
        [TextId.FirstRunBody] = (
            "Select the game file or folder. The launcher remembers your choice.",
            "ゲームのファイルかフォルダを選んでください。選んだ場所は次回以降も使われます。"),
        [TextId.FirstRunStateNone] = ("STATE: no game selected", "状態:ゲーム未選択"),
        [TextId.ButtonSelect] = ("Select game…", "ゲームを選ぶ…"),
        [TextId.PlayOff] = ("PLAY is off: select the original game to continue.",
            "「はじめる」は使えません。続けるには原作のゲームを選んでください。"),

        [TextId.ErrNotFound] = (
            "Game not found. The selected item does not look like a valid copy of the " +
            "game. Try another file or folder.",
            "ゲームが見つかりません。選んだものは有効なゲームのコピーではないようです。" +
            "別のファイルかフォルダを試してください。"),
        [TextId.ErrDiskImage] = (
            "The disk image could not be read. Choose the .hdi file of the original game.",
            "ディスクイメージを読み込めません。原作ゲームの.hdiファイルを選んでください。"),
        [TextId.ErrMissingFile] = (
            "A file the game needs is missing:", "ゲームに必要なファイルがありません:"),
        [TextId.ErrDamaged] = (
            "A game file is damaged or cannot be read:",
            "ゲームのファイルが壊れているか、読み込めません:"),

        // --- Options: accessibility ---
        [TextId.RowReduceAll] = ("Reduce lights and motion", "光と動きを減らす"),
        [TextId.RowSoftFlash] = ("Soften the bomb flash", "ボムの閃光をやわらげる"),
        [TextId.RowReduceShake] = ("Reduce screen shake", "画面の揺れを減らす"),
        [TextId.RowNoLines] = ("Remove the title white lines", "タイトルの白い線を消す"),
        [TextId.RowWarning] = ("Photosensitivity warning at start", "起動時の光過敏の警告"),

        // --- Options: video ---
        [TextId.RowFullscreen] = ("Fullscreen", "フルスクリーン"),
        [TextId.RowWindowSize] = ("Window size", "ウィンドウの大きさ"),
        [TextId.RowIntegerScale] = ("Whole-number scaling", "整数倍で拡大"),
        [TextId.RowFilter] = ("Image filter", "画像フィルター"),

        // --- Options: audio ---
        [TextId.RowMusic] = ("Music", "音楽"),
        [TextId.RowEffects] = ("Sound effects", "効果音"),

        // --- Options: font & language ---
        [TextId.RowLanguage] = ("Language / 言語", "Language / 言語"),
        [TextId.RowFont] = ("Text font", "文字のフォント"),
        [TextId.RowFontRom] = ("FONT.ROM", "FONT.ROM"),
        [TextId.RowLocateFontRom] = ("Locate FONT.ROM", "FONT.ROMを指定"),

        // --- Options: controls ---
        [TextId.RowMove] = ("Move", "移動"),
        [TextId.RowShot] = ("Shot", "ショット"),
        [TextId.RowBomb] = ("Bomb", "ボム"),
        [TextId.RowPause] = ("Pause", "ポーズ"),
        [TextId.RowNumpad] = ("Numeric keypad", "テンキー"),
        [TextId.RowPadShot] = ("Gamepad: shot", "ゲームパッド:ショット"),
        [TextId.RowPadBomb] = ("Gamepad: bomb", "ゲームパッド:ボム"),
        [TextId.RowPadPause] = ("Gamepad: pause", "ゲームパッド:ポーズ"),
        [TextId.RowGamepad] = ("Gamepad", "ゲームパッド"),

        // --- Options: game ---
        [TextId.RowRank] = ("Rank", "難易度"),
        [TextId.RowLives] = ("Starting lives", "初期の残機"),
        [TextId.RowBombs] = ("Starting bombs", "初期のボム"),

        // --- Options: data and diagnostics ---
        [TextId.RowOpenFolder] = ("Scores and settings", "スコアと設定"),
        [TextId.RowRestore] = ("Restore defaults", "初期設定に戻す"),
        [TextId.RowRecordArt] = ("Record missing art", "足りない画像を記録"),
        [TextId.RowReport] = ("Error report", "エラーレポート"),
        [TextId.RowLastReport] = ("Last report", "最新のレポート"),

        // --- Hints ---
        [TextId.HintReduceAll] = (
            "Switches on the three options below at once: softened bomb flash, reduced " +
            "screen shake and no white lines on the title.",
            "下の3つ(ボムの閃光をやわらげる・画面の揺れを減らす・タイトルの白い線を消す)をまとめて切り替えます。"),
        [TextId.HintSoftFlash] = (
            "Replaces the white flash of the bomb with a short darkening, without flicker.",
            "ボムの白い閃光を、ちらつきのない短い暗転に置き換えます。"),
        [TextId.HintReduceShake] = (
            "Turns off the screen shake when you lose a life and on other hits.",
            "ミスしたときなどの画面の揺れをなくします。"),
        [TextId.HintNoLines] = (
            "Skips the white lines that flash across the title screen.",
            "タイトル画面で走る白い線を出さないようにします。"),
        [TextId.HintWarning] = (
            "Shows a warning before the game starts. Can be turned off once read.",
            "ゲーム開始前に警告を表示します。読んだあとは消せます。"),
        [TextId.HintFullscreen] = (
            "Opens the game across the whole screen. Can be switched at any time (F11).",
            "ゲームを画面全体に表示します。いつでも切り替えられます(F11)。"),
        [TextId.HintWindowSize] = (
            "Size of the window in windowed mode. The original game is 640x400.",
            "ウィンドウ表示のときの大きさです。原作は640x400です。"),
        [TextId.HintIntegerScale] = (
            "Only enlarges by whole multiples (1x, 2x, 3x) to keep pixels sharp, with " +
            "black borders if space is left.",
            "ピクセルをくっきり保つため、整数倍(1x・2x・3x)だけ拡大します。余った部分は黒くなります。"),
        [TextId.HintFilter] = (
            "Sharp pixels is the most faithful. CRT scanlines imitates the PC-98 monitor.",
            "くっきりが原作に最も近い設定です。CRT走査線はPC-98のモニターを真似ます。"),
        [TextId.HintMusic] = ("Music volume, separate from the effects.", "音楽の音量です。効果音とは別に調整します。"),
        [TextId.HintEffects] = ("Effects volume, separate from the music.", "効果音の音量です。音楽とは別に調整します。"),
        [TextId.HintLanguage] = ("Language of the launcher.", "ランチャーの表示言語です。"),
        [TextId.HintFont] = (
            "Choose between the original PC-98 font and a free font built into the launcher.",
            "PC-98の元のフォントと、ランチャーに内蔵した無料フォントから選びます。"),
        [TextId.HintFontRom] = (
            "The launcher looks for the PC-98 font ROM. Without it, it uses the free font.",
            "PC-98のフォントROMを探します。見つからないときは無料フォントを使います。"),
        [TextId.HintLocateFontRom] = (
            "Point to your own copy of the font ROM if you want the original look.",
            "元の見た目にしたいときは、お持ちのフォントROMを指定してください。"),
        [TextId.HintMove] = (
            "Movement keys. Press Select, then the new keys in order: up, down, left, right.",
            "移動キーです。決定を押してから、上・下・左・右の順に新しいキーを押します。"),
        [TextId.HintShot] = (
            "Shot key. Press Select, then the new key.",
            "ショットのキーです。決定を押してから新しいキーを押します。"),
        [TextId.HintBomb] = (
            "Bomb key. Press Select, then the new key.",
            "ボムのキーです。決定を押してから新しいキーを押します。"),
        [TextId.HintPause] = (
            "Pause key. Press Select, then the new key.",
            "ポーズのキーです。決定を押してから新しいキーを押します。"),
        [TextId.HintNumpad] = (
            "Also accepts the numeric keypad (8 4 6 2) for movement.",
            "移動にテンキー(8 4 6 2)も使えるようにします。"),
        [TextId.HintPadButton] = (
            "Gamepad button. Press Select, then the new button on the pad.",
            "ゲームパッドのボタンです。決定を押してから、パッドの新しいボタンを押します。"),
        [TextId.HintGamepad] = (
            "Connect a gamepad and it shows up here. Remapping is optional.",
            "ゲームパッドをつなぐとここに表示されます。割り当ての変更は任意です。"),
        [TextId.HintGameReadOnly] = (
            "Shown for reference only. To change it, use the original game menu, so the " +
            "setting lives in one place.",
            "確認用の表示です。変更はゲーム本来のメニューで行います。設定の場所を一つにするためです。"),

        [TextId.HintOpenFolder] = (
            "Opens, in the file explorer, the folder where the scores and settings are kept.",
            "スコアと設定が保存されているフォルダをエクスプローラーで開きます。"),
        [TextId.HintRestore] = (
            "Puts the launcher options and the keys back to their defaults. Asks for " +
            "confirmation first. The language and the chosen game stay.",
            "ランチャーの設定とキー割り当てを初期値に戻します。先に確認します。言語と選んだゲームはそのままです。"),
        [TextId.HintRecordArt] = (
            "Notes in the report any game image the launcher cannot find.",
            "見つからなかったゲームの画像をレポートに記録します。"),
        [TextId.HintReport] = (
            "Shows the report with errors and missing art, useful to send along with a problem.",
            "エラーと足りない画像のレポートを表示します。問題を報告するときに役立ちます。"),
        [TextId.HintLastReport] = ("Summary of the most recent report.", "最新のレポートの要約です。"),

        // --- Values ---
        [TextId.ValOn] = ("ON", "オン"),
        [TextId.ValOff] = ("OFF", "オフ"),
        [TextId.ValSize1] = ("1x  640x400", "1倍  640x400"),
        [TextId.ValSize2] = ("2x  1280x800", "2倍  1280x800"),
        [TextId.ValSize3] = ("3x  1920x1200", "3倍  1920x1200"),
        [TextId.ValFilterSharp] = ("Sharp pixels", "くっきり"),
        [TextId.ValFilterSmooth] = ("Smooth", "なめらか"),
        [TextId.ValFilterScan] = ("CRT scanlines", "CRT走査線"),
        [TextId.ValFontRom] = ("PC-98 FONT.ROM", "PC-98 FONT.ROM"),
        [TextId.ValFontFree] = ("Built-in free font", "内蔵の無料フォント"),
        [TextId.ValNotFound] = ("Not found", "見つかりません"),
        [TextId.ValFound] = ("Found", "見つかりました"),
        [TextId.ValRomUnsupported] = ("Unsupported file", "非対応のファイル"),
        [TextId.ValPadNone] = ("None detected", "検出なし"),
        [TextId.ValPadConnected] = ("Connected", "接続済み"),
        [TextId.ValRankEasy] = ("Easy", "イージー"),
        [TextId.ValRankNormal] = ("Normal", "ノーマル"),
        [TextId.ValRankHard] = ("Hard", "ハード"),
        [TextId.ValRankLunatic] = ("Lunatic", "ルナティック"),
        [TextId.ValNoErrors] = ("No errors", "エラーなし"),
        [TextId.ValMissingArt] = ("missing art item(s)", "件の足りない画像"),
        [TextId.ValPressKey] = ("Press a key... (Esc cancels)", "キーを押してください… (Escで中止)"),
        [TextId.ValPressButton] = ("Press a button... (Esc cancels)", "ボタンを押してください… (Escで中止)"),
        [TextId.ValNotSet] = ("-", "-"),

        // --- Tags ---
        [TextId.TagAutomatic] = ("automatic", "自動"),
        [TextId.TagOptional] = ("optional", "任意"),
        [TextId.TagReadOnly] = ("read only", "読み取り専用"),
        [TextId.TagOk] = ("ok", "OK"),
        [TextId.TagAttention] = ("check", "要確認"),
        [TextId.ValCrashLog] = ("crash log", "クラッシュログ"),

        // --- Buttons ---
        [TextId.BtnBrowse] = ("BROWSE...", "探す…"),
        [TextId.BtnOpenFolder] = ("OPEN FOLDER", "フォルダを開く"),
        [TextId.BtnRestore] = ("RESTORE", "初期化"),
        [TextId.BtnConfirm] = ("CONFIRM?", "本当に?"),
        [TextId.BtnViewReport] = ("VIEW REPORT", "レポートを見る"),

        // --- Descriptions ---
        [TextId.DescHeading] = ("DESCRIPTION", "説明"),

        // --- Report ---
        [TextId.ReportHeading] = ("REPORT", "レポート"),
        [TextId.ReportEmpty] = ("Nothing to report.", "報告する内容はありません。"),
        [TextId.ReportClose] = ("Back to the options", "オプションに戻る"),

        // --- Options: tabs ---
        [TextId.OptionsHeading] = ("OPTIONS", "オプション"),
        [TextId.TabAccessibility] = ("Accessibility", "アクセシビリティ"),
        [TextId.TabVideo] = ("Video", "映像"),
        [TextId.TabAudio] = ("Audio", "音声"),
        [TextId.TabFont] = ("Font & language", "文字と言語"),
        [TextId.TabControls] = ("Controls", "操作"),
        [TextId.TabGame] = ("Game", "ゲーム"),
        [TextId.TabData] = ("Data", "データ"),
        [TextId.TabDiagnostics] = ("Diagnostics", "診断"),
    };

    /// <summary>
    /// Every key of the table.
    /// </summary>
    public static IEnumerable<TextId> All => Table.Keys;

    /// <summary>
    /// Every language other than Japanese reads the English column, so a new LauncherLanguage value
    /// shows English until this line handles it. A key missing from Table throws
    /// KeyNotFoundException here instead of giving an empty or fallback text.
    /// </summary>
    public static string Get(TextId key, LauncherLanguage language)
    {
        // Only one branch of the conditional runs, so each call indexes Table once. For example,
        // Get(TextId.MenuPlay, LauncherLanguage.Japanese) returns "はじめる", and the same key with
        // any other language returns "PLAY". Get(TextId.RowFontRom, ...) gives "FONT.ROM" for
        // either language because both columns hold the same text.
        return language == LauncherLanguage.Japanese ? Table[key].Japanese : Table[key].English;
    }
}
