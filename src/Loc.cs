/*
 * Holds a fixed table of interface strings and returns the text for the current language, which is
 * stored in the shared instance I. Each key maps to a Russian and an English text. XAML reaches
 * the table through the indexer and code through T or F, and both paths end in the same lookup. F
 * passes the looked-up text to string.Format, so with Russian active F("Result", 640, 360) yields
 * "Итог: 640×360 px". Setting Lang is the only state change: it raises a change notification for
 * the indexer and then the LanguageChanged event, so both bound text and text set from code can be
 * refreshed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;

namespace IxnoLin.App;

/// <summary>
/// Локализация интерфейса. Два языка: русский и английский.
/// Подстановка в XAML идёт через привязку к индексатору Loc.I - без пакетов WPF-локализации.
/// Для кода - Loc.I["Ключ"] и Loc.T("Ключ").
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    /// <summary>Единственный экземпляр для XAML и кода.</summary>
    public static Loc I { get; } = new Loc();

    // Ключ -> (русский, английский)
    static readonly Dictionary<string, (string ru, string en)> Strings = new()
    {
        // === Общее ===
        ["About"] = ("О программе", "About"),
        ["Minimize"] = ("Свернуть", "Minimize"),
        ["Close"] = ("Закрыть", "Close"),

        // === Источник ===
        ["SourceCaption"] = ("ИСТОЧНИК", "SOURCE"),
        ["Paste"] = ("Вставить", "Paste"),
        ["Browse"] = ("Файл...", "File..."),
        ["Load"] = ("Загрузить", "Load"),
        ["SourceHint"] = ("Файл с компьютера или ссылка YouTube. Файл можно перетащить в окно.",
                          "A file from this computer or a YouTube link. You can drop a file onto the window."),
        ["VideoFiles"] = ("Видео", "Video"),
        ["AllFiles"] = ("Все файлы", "All files"),

        // === Отрезок ===
        ["ClipCaption"] = ("ОТРЕЗОК", "CLIP"),
        ["Start"] = ("Начало", "Start"),
        ["End"] = ("Конец", "End"),
        ["ClipHint"] = ("Секунды или мм:сс, можно с миллисекундами: 1.5 или 0:01.250. "
                        + "Пусто = весь ролик. Конец в отрезок не входит.",
                        "Seconds or mm:ss, milliseconds allowed: 1.5 or 0:01.250. "
                        + "Empty = whole video. The end is not included."),

        // === Формат ===
        ["FormatCaption"] = ("ФОРМАТ", "FORMAT"),
        ["Quality"] = ("Качество", "Quality"),
        ["QLow"] = ("Низкое", "Low"),
        ["QMid"] = ("Среднее", "Medium"),
        ["QHigh"] = ("Высокое", "High"),
        ["QMax"] = ("Максимум", "Max"),
        ["Fps"] = ("Кадров/с", "FPS"),
        ["Auto"] = ("авто", "auto"),
        ["Loop"] = ("Зациклить", "Loop"),

        // === Размер и кадр ===
        ["SizeCaption"] = ("РАЗМЕР И КАДР", "SIZE AND FRAME"),
        ["Frame"] = ("Кадр", "Frame"),
        ["CropNone"] = ("Без обрезки", "No crop"),
        ["CropCustom"] = ("Своя рамка", "Custom"),
        ["CropButton"] = ("✂ Обрезать...", "✂ Crop..."),
        ["Width"] = ("Ширина, px", "Width, px"),
        ["Original"] = ("как в оригинале", "original"),
        ["WidthCustom"] = ("своя...", "custom..."),
        ["Result"] = ("Итог: {0}×{1} px", "Result: {0}×{1} px"),
        ["ResultCrop"] = ("   (кадр {0}×{1})", "   (frame {0}×{1})"),
        ["ResultEmpty"] = ("Итоговый размер появится после загрузки видео",
                           "The final size appears after a video is loaded"),

        // === Куда сохранять ===
        ["SaveCaption"] = ("СОХРАНЯТЬ В", "SAVE TO"),
        ["Folder"] = ("Обзор...", "Browse..."),
        ["OpenFolderTip"] = ("Открыть папку", "Open the folder"),
        ["Create"] = ("Сделать GIF / WebP", "Create GIF / WebP"),
        ["Cancel"] = ("Отменить", "Cancel"),
        ["OpenFile"] = ("Открыть файл", "Open file"),
        ["ShowInFolder"] = ("Показать в папке", "Show in folder"),

        // === Подсказки к состоянию ===
        ["StReady"] = ("Откройте файл или вставьте ссылку", "Open a file or paste a link"),
        ["StDownloading"] = ("Загрузка видео...", "Downloading video..."),
        ["StProbing"] = ("Читаю данные видео...", "Reading video info..."),
        ["StLoaded"] = ("Видео загружено", "Video loaded"),
        ["StConverting"] = ("Конвертация...", "Converting..."),
        ["StDone"] = ("Готово", "Done"),
        ["StCancelled"] = ("Отменено", "Cancelled"),
        ["StError"] = ("Ошибка", "Error"),

        // === Сообщения ===
        ["NoVideo"] = ("Сначала откройте видео", "Open a video first"),
        ["NoFile"] = ("Файл не найден", "File not found"),
        ["BadTime"] = ("Неверное время начала или конца", "Invalid start or end time"),
        ["NoStream"] = ("В файле нет видео", "The file has no video"),
        ["LongGif"] = ("Отрезок длиннее 60 секунд, GIF получится очень тяжелым. Продолжить?",
                       "The clip is longer than 60 seconds, the GIF will be huge. Continue?"),

        // === Окно обрезки ===
        ["CropTitle"] = ("Обрезка кадра", "Crop frame"),
        ["CropFree"] = ("Свободно", "Free"),
        ["CropAll"] = ("Весь кадр", "Whole frame"),
        ["CropCenter"] = ("По центру", "Center"),
        ["CropTime"] = ("Кадр на", "Frame at"),
        ["CropArea"] = ("Область: {0}×{1}  ({2}, {3})", "Area: {0}×{1}  ({2}, {3})"),
        ["CropHelp"] = ("Тяните за углы - размер, внутри рамки - перемещение, "
                        + "вне рамки - новая рамка.",
                        "Drag the corners to resize, drag inside to move, "
                        + "drag outside to draw a new frame."),
        ["Apply"] = ("Применить", "Apply"),
        ["CancelWindow"] = ("Отмена", "Cancel"),

        // === Окно зависимостей ===
        ["DepsTitle"] = ("Не хватает компонентов", "Missing components"),
        ["DepsIntro"] = ("Для работы программе нужны бесплатные компоненты. "
                         + "Скачайте их с официальных страниц:",
                         "The program needs free components to work. Download them from the official pages:"),
        ["DepFfmpeg"] = ("ffmpeg (обязательно)", "ffmpeg (required)"),
        ["DepFfmpegText"] = ("Делает сам GIF / WebP. Нужны два файла: ffmpeg.exe и ffprobe.exe "
                             + "(в архиве - папка bin).",
                             "Makes the GIF / WebP itself. Two files are needed: "
                             + "ffmpeg.exe and ffprobe.exe (in the archive - the bin folder)."),
        ["DepYtdlp"] = ("yt-dlp (для ссылок YouTube)", "yt-dlp (for YouTube links)"),
        ["DepYtdlpText"] = ("Скачивает видео по ссылке. Нужен один файл: yt-dlp.exe. "
                            + "Без него работают только файлы с компьютера.",
                            "Downloads a video from a link. One file is needed: yt-dlp.exe. "
                            + "Without it only files from your computer work."),
        ["DlFfmpeg"] = ("Страница загрузки ffmpeg", "ffmpeg download page"),
        ["DlFfmpegWin"] = ("Сборки для Windows (gyan.dev)", "Windows builds (gyan.dev)"),
        ["DlYtdlp"] = ("Скачать yt-dlp.exe", "Download yt-dlp.exe"),
        ["DepsHow"] = ("Положите скачанные .exe в папку рядом с IxnoLin.exe "
                       + "(или добавьте в PATH) и нажмите \"Проверить снова\".",
                       "Put the downloaded .exe files into the folder next to IxnoLin.exe "
                       + "(or add them to PATH) and press \"Check again\"."),
        ["Recheck"] = ("Проверить снова", "Check again"),
        ["DepsOk"] = ("✓ Все компоненты найдены", "✓ All components found"),

        // === Подвал ===
        ["FootOk"] = ("● ffmpeg и yt-dlp найдены", "● ffmpeg and yt-dlp found"),
        ["FootNoYtdlp"] = ("● нет yt-dlp - ссылки не работают", "● no yt-dlp - links will not work"),
        ["FootNoFfmpeg"] = ("● нет ffmpeg - нажмите, чтобы установить", "● no ffmpeg - click to install"),

        // === Окно "О программе" ===
        ["Version"] = ("Версия {0}", "Version {0}"),
        ["Author"] = ("Автор", "Author"),
        ["Site"] = ("Сайт", "Website"),
        ["Support"] = ("Поддержать", "Support"),
        ["SupportAuthor"] = ("♥ Поддержать автора на Patreon", "♥ Support the author on Patreon"),
        ["SupportLava"] = ("или Lava - для России", "or Lava - for Russia"),
        ["ForRussia"] = (" - для России", " - for Russia"),
        ["QrHide"] = ("скрыть QR", "hide QR"),
        ["UsdtTip"] = ("Нажмите, чтобы скопировать адрес. Только USDT в сети TRON (TRC20)!",
                       "Click to copy the address. USDT on the TRON network (TRC20) only!"),
        ["Free"] = ("Программа распространяется бесплатно", "This program is free"),
        ["Licenses"] = ("Использует FFmpeg и yt-dlp (скачиваются отдельно).",
                        "Uses FFmpeg and yt-dlp (downloaded separately)."),

        ["Copied"] = ("Скопировано", "Copied"),
    };

    /// <summary>Текущий язык</summary>
    string _lang = "ru";
    /// <summary>
    /// Language code, either "ru" or "en", and it starts as "ru". Reading it returns the stored
    /// code; writing it normalises the value and notifies listeners.
    /// </summary>
    public string Lang
    {
        get => _lang;
        // The field is written before either notification goes out, so a handler that calls T or
        // reads the indexer already gets text in the new language.
        set
        {
            // Setting the same code again does nothing and fires no events. The comparison uses
            // the raw value, so a code other than "ru" or "en" passes this check and goes on to
            // normalisation.
            if (_lang == value) return;
            // Anything but exactly "en" becomes "ru", because the check is case-sensitive. For
            // example, "EN", "de" or null all select Russian.
            _lang = value == "en" ? "en" : "ru";
            // WPF data binding treats "Item[]" as the property name of the indexer. This one
            // notification therefore makes every {Binding [Key]} against this instance read its
            // string again, with no need for one event per key.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            // Raised after the binding refresh and carries no arguments. It reaches text that was
            // copied out through T or F, which the indexer notification does not update, so
            // subscribers must fetch those strings again themselves.
            LanguageChanged?.Invoke();
        }
    }

    /// <summary>Индексатор для XAML: {Binding [Key], Source={x:Static loc:Loc.I}}.</summary>
    public string this[string key] => T(key);

    /// <summary>Строка на текущем языке. Неизвестный ключ вернётся как есть.</summary>
    public static string T(string key)
    {
        // An unknown key is returned unchanged, so T("Foo") gives "Foo" and a missing entry shows
        // its key on screen instead of throwing. A null key is not handled here, and
        // Dictionary.TryGetValue throws ArgumentNullException for it.
        if (!Strings.TryGetValue(key, out var s)) return key;
        // The language is read from the shared instance I, not from the instance the indexer was
        // called on. Another Loc created with new therefore has no effect on the text returned.
        return I._lang == "en" ? s.en : s.ru;
    }

    /// <summary>Строка с подстановкой аргументов.</summary>
    public static string F(string key, params object[] args) => string.Format(T(key), args);

    /// <summary>
    /// Raised only from the Lang setter and only with the name "Item[]". The Lang property itself
    /// never reports a change through this event.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// A parameterless Action event raised after PropertyChanged. Its handlers run synchronously on
    /// the thread that set Lang.
    /// </summary>
    public event Action? LanguageChanged;
}
