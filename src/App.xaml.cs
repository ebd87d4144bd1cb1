/*
 * Loads settings.json from the executable's folder at startup and falls back to defaults when the
 * file is missing or unreadable. It fills in a default output folder under the user's Videos
 * folder and applies the saved language to Loc. It also turns unhandled UI-thread exceptions into
 * message boxes. SaveSettings writes the shared static Settings back as indented JSON and silently
 * ignores write failures.
 */
using System.IO;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Windows;
using System.Windows.Threading;

namespace IxnoLin.App;

/// <summary>
/// The JSON keys must match these lowercase property names exactly, because both reading and
/// writing use the serializer's default naming.
/// </summary>
public class AppSettings
{
    public string lang { get; set; } = "ru";
    public string src { get; set; } = "";
    public string fmt { get; set; } = "gif";
    public string quality { get; set; } = "mid";
    public string fps { get; set; } = "auto";
    public bool loop { get; set; } = true;
    public string width { get; set; } = "480";
    public string @out { get; set; } = "";
}

public partial class App : Application
{
    /// <summary>Directory of the running executable.</summary>
    public static string ExeDir { get; } =
        Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;

    public static AppSettings Settings { get; private set; } = new();
    private static string SettingsPath => Path.Combine(ExeDir, "settings.json");

    protected override void OnStartup(StartupEventArgs e)
    {
        try
        {
            // A file that holds only the JSON literal null deserializes to null, which also falls
            // back to defaults.
            Settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings();
        }
        catch { Settings = new AppSettings(); }
        if (string.IsNullOrWhiteSpace(Settings.@out))
            Settings.@out = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "IxnoLin");

        Loc.I.Lang = Settings.lang;

        DispatcherUnhandledException += (_, ex) =>
        {
            MessageBox.Show(ex.Exception.Message, "IxnoLin");
            // Marking the exception handled keeps the application running after the message is
            // dismissed.
            ex.Handled = true;
        };

        base.OnStartup(e);
    }

    public static void SaveSettings()
    {
        try
        {
            var opts = new JsonSerializerOptions
            {
                WriteIndented = true,
                // non-ASCII output paths must be written as-is: the file lives on the user's disk
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            };
            // Any I/O or serialization failure is swallowed, so a failed save leaves the old file
            // in place without notice.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(Settings, opts));
        }
        catch { }
    }
}
