using System.Windows;
using System.Windows.Controls;

namespace IxnoLin.App;

/// <summary>Окно «Что нужно для работы» - проверка ffmpeg / yt-dlp и ссылки для скачивания.</summary>
public partial class DepsWindow : Window
{
    public DepsWindow()
    {
        InitializeComponent();
        // This runs before the window first shows, so it opens listing only what is missing.
        Check();
    }

    /// <summary>Показывает, какие из двух компонентов уже лежат на месте.</summary>
    void Check()
    {
        bool ff = Tools.HasFfmpeg;
        bool yt = Tools.FindYtDlp() != null;

        // Найденный компонент не показываем - он больше не нужен.
        cardFfmpeg.Visibility = ff ? Visibility.Collapsed : Visibility.Visible;
        cardYtdlp.Visibility  = yt ? Visibility.Collapsed : Visibility.Visible;

        bool all = ff && yt;
        // The intro and instructions hide only when both components are found, leaving just the
        // success line.
        txtIntro.Visibility = txtHow.Visibility = all ? Visibility.Collapsed : Visibility.Visible;
        txtOk.Visibility    = all ? Visibility.Visible : Visibility.Collapsed;
    }

    void Recheck_Click(object sender, RoutedEventArgs e) => Check();

    void Link_Click(object sender, RoutedEventArgs e) =>
        Tools.OpenUrl(((Button)sender).Tag as string);

    /// <summary>
    /// Both the ✕ button and the Close button use this, since WindowStyle None leaves the window
    /// without a system close button.
    /// </summary>
    void Close_Click(object sender, RoutedEventArgs e) => Close();
}
