/*
 * Lets the user draw a crop rectangle over a preview frame of the video. The box is kept in scaled
 * display pixels and converted to source pixels for the label and the result. Mouse handlers drive
 * a small state (none, move, resize) that rewrites _box, and Redraw repaints the shade, outline,
 * handles and source-size text after each change. A ratio picked in the combo constrains the box
 * through FitRatio and the resize math. Moving the time slider re-extracts a frame with ffmpeg
 * after a 250 ms pause, cancelling any extraction still running. Result and ResultKey are set only
 * by Apply.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace IxnoLin.App;

public partial class CropWindow : Window
{
    /// <summary>
    /// Hit-test distance in display pixels, on each axis, around a corner for grabbing a resize
    /// handle.
    /// </summary>
    private const double Handle = 10;

    private readonly string _video;
    private readonly VideoInfo _info;
    /// <summary>
    /// Preview size; source width divided by _dw (and height by _dh) converts display coordinates
    /// to source pixels.
    /// </summary>
    private readonly double _dw, _dh;
    private readonly string[] _ratioKeys;
    private readonly DispatcherTimer _delay = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Token of the frame extraction in flight; each LoadFrame cancels it and installs a new one.
    /// </summary>
    private CancellationTokenSource? _frameCts;

    private Rect _box;                 // display px, always inside [0,0,dw,dh]
    private double _ratio;             // 0 = free
    /// <summary>
    /// Fixed corner while resizing; the pointer position gives the opposite corner.
    /// </summary>
    private Point _anchor;
    /// <summary>
    /// Pointer position and box at the start of a move; the offset is always measured from these,
    /// so the error does not build up.
    /// </summary>
    private Point _grab;
    private Rect _grabBox;
    private Drag _drag = Drag.None;
    private enum Drag { None, Move, Resize }

    /// <summary>The result in SOURCE video px — what ffmpeg's crop filter takes.</summary>
    public CropRect Result { get; private set; }
    public string ResultKey { get; private set; } = "custom";

    public CropWindow(string video, VideoInfo info, double start, double end, CropRect? crop, string ratioKey)
    {
        InitializeComponent();
        _video = video;
        _info = info;

        // display size so the whole window fits on the screen; aspect ratio is preserved,
        // that's what exact cropping in pixels rides on
        const double maxW = 800, maxH = 450;
        var workArea = SystemParameters.WorkArea;
        // Example: a 1920×1080 video on a large screen gives min(800/1920, 450/1080) ≈ 0.4167, so
        // the preview is 800×450. The cap at 1.0 means small videos are never enlarged.
        var scale = Math.Min(Math.Min(Math.Min(maxW, workArea.Width - 80) / info.Width, Math.Min(maxH, workArea.Height - 260) / info.Height), 1.0);
        _dw = Math.Max(2, Math.Round(info.Width * scale));
        _dh = Math.Max(2, Math.Round(info.Height * scale));

        canvas.Width = frame.Width = _dw;
        canvas.Height = frame.Height = _dh;
        Width = Math.Max(720, _dw + 2) + 34;          // round to padding of the white card

        // Only ratios with a positive value are listed. Combo index 0 is the free entry, so combo
        // index = key index + 1, and an unknown key (IndexOf −1) selects free.
        _ratioKeys = MainWindow.Ratios.Where(r => r.Value > 0).Select(r => r.Key).ToArray();
        cmbRatio.ItemsSource = new[] { Loc.T("CropFree") }.Concat(_ratioKeys).ToList();

        // A previous crop is scaled from source pixels to display pixels; without one the box
        // covers the whole frame.
        _box = crop is { } c
            ? new Rect(c.X * _dw / info.Width, c.Y * _dh / info.Height, c.W * _dw / info.Width, c.H * _dh / info.Height)
            : new Rect(0, 0, _dw, _dh);

        // SelectedIndex BEFORE _ratio is defined: assigning the index fires
        // Ratio_Changed which re-applies existing box with the new ratio
        cmbRatio.SelectedIndex = Array.IndexOf(_ratioKeys, ratioKey) + 1;
        if (crop == null && _ratio > 0) FitRatio();

        sldTime.Minimum = start;
        sldTime.Maximum = end;
        sldTime.Value = start;
        txtTime.Text = Tools.FormatTime(start);

        // Debounced reload: slider moves keep restarting _delay, so only the final position
        // triggers ffmpeg.
        _delay.Tick += async (_, _) => { _delay.Stop(); await LoadFrame(); };
        Loaded += async (_, _) => await LoadFrame();
        // Stops a pending reload and cancels a running ffmpeg, so no frame work starts or finishes
        // after closing.
        Closed += (_, _) => { _delay.Stop(); _frameCts?.Cancel(); };
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };

        Redraw();
    }

    private async Task LoadFrame()
    {
        _frameCts?.Cancel();
        // The local copy keeps passing this run's token even after a newer call replaces
        // _frameCts.
        var cts = _frameCts = new CancellationTokenSource();
        // the frame is rendered at 1.5× the display size
        var png = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"rcgm_frame_{Guid.NewGuid():N}.png");
        try
        {
            // Extracts one frame at the slider time, scaled to 1.5× the display size so the
            // preview stays sharp.
            await Tools.Run(Tools.Find("ffmpeg"), new[]
            {
                "-y", "-v", "error", "-ss", Tools.Inv(sldTime.Value), "-i", _video,
                "-frames:v", "1", "-vf", $"scale={(int)(_dw * 1.5)}:{(int)(_dh * 1.5)}", png,
            }, null, cts.Token);
            if (File.Exists(png))
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad decodes the file fully during EndInit, so the temp PNG can be deleted in
                // finally; IgnoreImageCache forces a fresh decode for each file.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bi.UriSource = new Uri(png);
                bi.EndInit();
                frame.Source = bi;
            }
        }
        catch (OperationCanceledException) { }
        finally { try { File.Delete(png); } catch { } }
    }

    private void Time_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Setting the slider in the constructor raises this before the window loads; the Loaded
        // handler does the first frame load instead.
        if (!IsLoaded) return;
        txtTime.Text = Tools.FormatTime(sldTime.Value);
        _delay.Stop();
        _delay.Start();
    }

    private void FitRatio()
    {
        // shrink to the ratio keeping the centre
        var w = _box.Width;
        var h = _box.Height;
        // Example: box 800×450 with ratio 1: 800/450 > 1, so w = 450, and x = 0 + (800 − 450)/2 =
        // 175, giving (175, 0, 450, 450).
        if (w / h > _ratio) w = h * _ratio;
        else h = w / _ratio;
        // Clamping keeps the shrunken box inside the preview.
        var x = Math.Clamp(_box.X + (_box.Width - w) / 2, 0, Math.Max(0, _dw - w));
        var y = Math.Clamp(_box.Y + (_box.Height - h) / 2, 0, Math.Max(0, _dh - h));
        _box = new Rect(x, y, w, h);
    }

    private CropRect SourceRect()
    {
        int sw = _info.Width, sh = _info.Height;
        var fx = sw / _dw;
        var fy = sh / _dh;
        // never wider/taller than the source video
        int w = Math.Min(Tools.Even(Math.Round(_box.Width * fx)), sw);
        int h = Math.Min(Tools.Even(Math.Round(_box.Height * fy)), sh);
        // With a ratio, height is recomputed from width. If that height exceeds the source, height
        // takes the source height and width is derived from it instead. Boxes under 8 source
        // pixels wide skip this.
        if (_ratio > 0 && w >= 8)
        {
            // even() rounding can push the aspect off — always keep the exact ratio
            int cand = Tools.Even(Math.Round(w / _ratio));
            if (cand <= sh) h = cand;
            else { h = Tools.Even(sh); w = Math.Min(Tools.Even(Math.Round(h * _ratio)), sw); }
        }
        // The origin is clamped so that x + w and y + h stay within the source frame.
        int x = Math.Clamp((int)Math.Round(_box.X * fx), 0, Math.Max(0, sw - w));
        int y = Math.Clamp((int)Math.Round(_box.Y * fy), 0, Math.Max(0, sh - h));
        return new CropRect(x, y, w, h);
    }

    private void Redraw()
    {
        // Exclude leaves the frame minus the box, so only the area outside the crop is shaded.
        shade.Data = new CombinedGeometry(GeometryCombineMode.Exclude,
            new RectangleGeometry(new Rect(0, 0, _dw, _dh)),
            new RectangleGeometry(_box));     // outside area gets dimmed
        Canvas.SetLeft(box, _box.X);
        Canvas.SetTop(box, _box.Y);
        box.Width = _box.Width;
        box.Height = _box.Height;

        var corners = new[] { _box.TopLeft, _box.TopRight, _box.BottomLeft, _box.BottomRight };
        var hs = new[] { h1, h2, h3, h4 };
        for (int i = 0; i < 4; i++)
        {
            // Each handle is offset by 5.5 so it sits over its corner.
            Canvas.SetLeft(hs[i], corners[i].X - 5.5);
            Canvas.SetTop(hs[i], corners[i].Y - 5.5);
        }

        var src = SourceRect();
        // The label shows the same source-pixel rectangle that Apply returns.
        txtArea.Text = Loc.F("CropArea", src.W, src.H, src.X, src.Y);
    }

    /// <summary>Corner under the mouse + the dragging opposite corner (resize anchor).</summary>
    private (Point opposite, Cursor cursor)? CornerAt(Point p)
    {
        (Point corner, Point opposite, Cursor cursor)[] cs =
        {
            (_box.TopLeft, _box.BottomRight, Cursors.SizeNWSE), (_box.BottomRight, _box.TopLeft, Cursors.SizeNWSE),
            (_box.TopRight, _box.BottomLeft, Cursors.SizeNESW), (_box.BottomLeft, _box.TopRight, Cursors.SizeNESW),
        };
        // The first match wins, which matters when a tiny box puts several corners within reach.
        foreach (var c in cs)
            if (Math.Abs(p.X - c.corner.X) <= Handle && Math.Abs(p.Y - c.corner.Y) <= Handle)
                return (c.opposite, c.cursor);
        return null;
    }

    private void Canvas_Down(object sender, MouseButtonEventArgs e)
    {
        var p = e.GetPosition(canvas);
        // Priority is corner handle, then inside the box (move), then outside, where a new box
        // starts anchored at the click.
        if (CornerAt(p) is { } corner)
        {
            _drag = Drag.Resize;
            _anchor = corner.opposite;
        }
        else if (_box.Contains(p))
        {
            _drag = Drag.Move;
            _grab = p;
            _grabBox = _box;
        }
        else
        {
            _drag = Drag.Resize;
            _anchor = p;
        }
        // Capture keeps move and up events coming while the pointer leaves the canvas.
        canvas.CaptureMouse();
    }

    private void Canvas_Move(object sender, MouseEventArgs e)
    {
        var p = e.GetPosition(canvas);
        if (_drag == Drag.None)
        {
            canvas.Cursor = CornerAt(p) is { } c ? c.cursor : (_box.Contains(p) ? Cursors.SizeAll : Cursors.Cross);
            return;
        }

        if (_drag == Drag.Move)
        {
            // The moved box is clamped whole, so it stops at the edges without shrinking.
            var x = Math.Clamp(_grabBox.X + p.X - _grab.X, 0, Math.Max(0, _dw - _grabBox.Width));
            var y = Math.Clamp(_grabBox.Y + p.Y - _grab.Y, 0, Math.Max(0, _dh - _grabBox.Height));
            _box = new Rect(x, y, _grabBox.Width, _grabBox.Height);
        }
        else
        {
            var x = Math.Clamp(p.X, 0, _dw);
            var y = Math.Clamp(p.Y, 0, _dh);
            double dx = x - _anchor.X;
            double dy = y - _anchor.Y;
            // The sign of the drag picks the direction from the anchor, so dragging left or up
            // flips the box.
            int sx = dx >= 0 ? 1 : -1, sy = dy >= 0 ? 1 : -1;
            double w = Math.Abs(dx), h = Math.Abs(dy);
            if (_ratio > 0)
            {
                // ratio wins and never goes past the video; anchor is a corner
                double maxW = sx > 0 ? _dw - _anchor.X : _anchor.X;
                double maxH = sy > 0 ? _dh - _anchor.Y : _anchor.Y;
                // Example: ratio 16/9 on 800×450, anchor (0, 0), pointer (400, 100): max(400, 100
                // × 1.778) = 400, and the limit is min(800, 450 × 1.778 = 800), so w = 400 and h =
                // 225.
                w = Math.Max(0, Math.Min(Math.Max(w, h * _ratio), Math.Min(maxW, maxH * _ratio)));
                h = w / _ratio;
            }
            // Rect built from two points normalises negative extents into a positive size.
            _box = new Rect(_anchor, new Point(_anchor.X + sx * w, _anchor.Y + sy * h));
        }
        Redraw();
    }

    private void Canvas_Up(object sender, MouseButtonEventArgs e)
    {
        _drag = Drag.None;
        canvas.ReleaseMouseCapture();
        // a single click without a drag = back to whole frame
        if (_box.Width < 8 || _box.Height < 8)
        {
            _box = new Rect(0, 0, _dw, _dh);
            if (_ratio > 0) FitRatio();
            Redraw();
        }
    }

    private void Ratio_Changed(object sender, SelectionChangedEventArgs e)
    {
        int i = cmbRatio.SelectedIndex - 1;
        // The ratio value is looked up by its key in MainWindow.Ratios; free gives 0.
        _ratio = i >= 0 ? MainWindow.Ratios.First(r => r.Key == _ratioKeys[i]).Value : 0;
        if (_ratio > 0) FitRatio();
        Redraw();
    }

    private void Full_Click(object sender, RoutedEventArgs e)
    {
        _box = new Rect(0, 0, _dw, _dh);
        if (_ratio > 0) FitRatio();
        Redraw();
    }

    private void Center_Click(object sender, RoutedEventArgs e)
    {
        // Centres the box while keeping its size; a box from Full already fits, so it stays inside
        // the frame.
        _box = new Rect((_dw - _box.Width) / 2, (_dh - _box.Height) / 2, _box.Width, _box.Height);
        Redraw();
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        Result = SourceRect();
        int i = cmbRatio.SelectedIndex - 1;
        // With the free entry selected the key is "custom".
        ResultKey = i >= 0 ? _ratioKeys[i] : "custom";
        // Setting DialogResult closes the window and makes ShowDialog return true; Cancel only
        // closes it, so Result stays unset.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
