using System.Diagnostics;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Threading;

namespace IxnoLin.App;

public partial class AboutWindow : Window
{
    /// <summary>Contact handle; copied to the clipboard on click.</summary>
    private const string Discord = "@gifmaker_contact";

    /// <summary>TRC-20 address for the donation (USDT).</summary>
    private const string UsdtTrc20 = "TExampleWalletAddr0000000000000000";

    /// <summary>
    /// Needs an address of at least six characters, or the range slices throw.
    /// </summary>
    private static string UsdtShort => UsdtTrc20[..6] + "…" + UsdtTrc20[^6..] + "  ⧉";

    /// <summary>One timer per label puts its text back; each click restarts it.</summary>
    private readonly DispatcherTimer _usdtTimer = new() { Interval = TimeSpan.FromSeconds(1.5) };
    private readonly DispatcherTimer _discordTimer = new() { Interval = TimeSpan.FromSeconds(1.5) };

    public AboutWindow()
    {
        InitializeComponent();
        txtVersion.Text = Loc.F("Version", typeof(App).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");
        runUsdt.Text = UsdtShort;
        runDiscord.Text = Discord;
        lnkUsdt.ToolTip = UsdtTrc20 + "\n" + Loc.T("UsdtTip");
        _usdtTimer.Tick += (_, _) => { runUsdt.Text = UsdtShort; _usdtTimer.Stop(); };
        _discordTimer.Tick += (_, _) => { runDiscord.Text = Discord; _discordTimer.Stop(); };
    }

    /// <summary>Shows/hides the QR code.</summary>
    private void Qr_Click(object sender, RoutedEventArgs e)
    {
        var show = panelQr.Visibility != Visibility.Visible;
        panelQr.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        runQr.Text = show ? Loc.T("QrHide") : "QR";
    }

    /// <summary>Copies the address and shows confirmation inside the button itself.</summary>
    private void Usdt_Click(object sender, RoutedEventArgs e)
    {
        // If the clipboard cannot be set, return before the label claims the copy.
        try { Clipboard.SetText(UsdtTrc20); } catch { return; }
        runUsdt.Text = UsdtShort + "  ✓ " + Loc.T("Copied");
        _usdtTimer.Stop();
        _usdtTimer.Start();
    }

    private void Link_Click(object sender, RoutedEventArgs e)
    {
        var uri = ((Hyperlink)sender).NavigateUri;
        // UseShellExecute hands the URI to the system's default handler; a failure to launch is
        // ignored.
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>Copies Discord and shows confirmation inside the link itself.</summary>
    private void Discord_Click(object sender, RoutedEventArgs e)
    {
        try { Clipboard.SetText(Discord); } catch { return; }
        runDiscord.Text = Discord + "  ✓ " + Loc.T("Copied");
        _discordTimer.Stop();
        _discordTimer.Start();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
