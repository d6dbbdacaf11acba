/*
 * A control that displays remote screen frames and turns local mouse and keyboard input into small
 * JSON messages passed to the send callback. `OnFrame` marshals repaint requests to the UI thread.
 * `OnPaint` draws the current frame with GDI `StretchDIBits` inside `FrameSink.Read`, then fills
 * whatever the frame leaves uncovered. In fit mode the frame is scaled with its aspect ratio kept
 * and centred; otherwise the control is resized to the frame and placed inside a scrollable
 * parent. Mouse positions go through the same `DestRect` as painting to become 0..1 coordinates.
 * Moves are coalesced and rate-limited, keys are sent by scan code from `WndProc`, and losing
 * focus sends a release message.
 */
using System.Runtime.InteropServices;

namespace PelroTec.Operator;

/// <summary>
/// Uzak ekran yüzeyi: gelen en son kareyi çizer ve fare/klavye olaylarını
/// (fare konumları 0..1 oranlarına çevrilmiş) kontrol kanalına gönderir.
/// "Sığdır" kapalıyken 1:1 çizer ve gerektiğinde kaydırır.
/// </summary>
sealed class RemoteView : Control
{
    /// <summary>
    /// These raw message IDs are intercepted in `WndProc` before WinForms turns them into key
    /// events.
    /// </summary>
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_KEYUP = 0x0101;
    private const int WM_SYSKEYDOWN = 0x0104;   // Alt ve F10 bu iletilerle gelir.
    private const int WM_SYSKEYUP = 0x0105;
    private const int WM_CHAR = 0x0102;         // Metin iletileri yok sayılır; tuşlar tarama koduyla gider.
    private const int WM_SYSCHAR = 0x0106;
    private const int WM_MOUSEHWHEEL = 0x020E;  // Yatay tekerlek.

    /// <summary>
    /// Stretch modes for `SetStretchBltMode` and the plain-copy raster operation passed to
    /// `StretchDIBits`.
    /// </summary>
    private const int HALFTONE = 4;
    private const int COLORONCOLOR = 3;
    private const uint SRCCOPY = 0x00CC0020;

    [DllImport("gdi32.dll")]
    private static extern int StretchDIBits(IntPtr hdc, int xDest, int yDest, int destW, int destH,
        int xSrc, int ySrc, int srcW, int srcH, IntPtr bits, ref BITMAPINFOHEADER bmi, uint usage, uint rop);

    [DllImport("gdi32.dll")]
    private static extern int SetStretchBltMode(IntPtr hdc, int mode);

    [DllImport("gdi32.dll")]
    private static extern bool SetBrushOrgEx(IntPtr hdc, int x, int y, IntPtr prev);

    private readonly FrameSink _frame;
    private readonly Action<string> _send;
    /// <summary>
    /// `TickCount64` in milliseconds at the last sent move, compared with 8 ms in `OnMouseMove`.
    /// </summary>
    private long _lastMoveSent;
    /// <summary>
    /// The newest normalised position not yet sent, or null. Only the latest value is kept, so fast
    /// moves inside one window collapse into a single message.
    /// </summary>
    private (double X, double Y)? _pendingMove;
    private readonly System.Windows.Forms.Timer _moveTimer = new() { Interval = 8 };  // ~125 Hz üst sınır.
    private string _message = "Bağlanıyor...";
    private bool _fit = true;

    public RemoteView(FrameSink frame, Action<string> send)
    {
        _frame = frame;
        _send = send;
        // With `Opaque` set, no background is erased before painting. `OnPaint` must therefore
        // cover the whole client area itself, which avoids flicker under frequent repaints.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
            ControlStyles.Selectable | ControlStyles.Opaque, true);
        TabStop = true;
        BackColor = Color.FromArgb(13, 17, 23);
        _moveTimer.Tick += (_, _) => FlushMove();
    }

    // Çalışma zamanı durumu; tasarımcıya serileştirilmez.
    [System.ComponentModel.Browsable(false),
     System.ComponentModel.DesignerSerializationVisibility(
         System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public bool Fit
    {
        get => _fit;
        // Switching modes re-docks or resizes the control immediately instead of waiting for the
        // next frame.
        set { _fit = value; UpdateSizeForMode(); Invalidate(); }
    }

    [System.ComponentModel.Browsable(false),
     System.ComponentModel.DesignerSerializationVisibility(
         System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public string StatusText { get => _message; set { _message = value ?? ""; Invalidate(); } }

    /// <summary>
    /// Yeni kare geldiğinde çağrılır; UI iş parçacığında yeniden çizim ister.
    /// </summary>
    public void OnFrame()
    {
        // `BeginInvoke` needs a window handle, so frames that arrive before the handle exists or
        // after disposal are dropped.
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke(() =>
        {
            // In 1:1 mode a change in remote resolution resizes and re-centres the control before
            // the repaint.
            if (!_fit) UpdateSizeForMode();
            Invalidate();
        });
    }

    private void UpdateSizeForMode()
    {
        if (_fit)
        {
            Dock = DockStyle.Fill;
            return;
        }
        Dock = DockStyle.None;    // 1:1: boyut = ekran çözünürlüğü, kaydırma gerekebilir.
        if (_frame.HasFrame)
        {
            var size = new Size(_frame.Width, _frame.Height);
            if (Size != size) Size = size;
            if (Parent is ScrollableControl sc)
            {
                // Kare alandan küçükse ortalanır, değilse kaydırma konumu korunur.
                var client = sc.ClientSize;
                // Example: an 800-pixel-wide frame in a 1000-pixel client gets x = 100. A
                // 1920-pixel frame in a 1280-pixel client keeps `AutoScrollPosition.X`, which is
                // negative when scrolled, so the current scroll offset is kept.
                int x = size.Width < client.Width ? (client.Width - size.Width) / 2 : sc.AutoScrollPosition.X;
                int y = size.Height < client.Height ? (client.Height - size.Height) / 2 : sc.AutoScrollPosition.Y;
                var point = new Point(x, y);
                if (Location != point) Location = point;
            }
            else
            {
                Location = Point.Empty;
            }
        }
    }

    protected override void OnParentChanged(EventArgs e)
    {
        base.OnParentChanged(e);
        if (Parent != null)
        {
            // Üst öğe boyut değiştirince 1:1 modda ortalamayı yeniden hesapla.
            Parent.Resize += (_, _) => { if (!_fit) UpdateSizeForMode(); };
        }
    }

    private Rectangle DestRect(int fw, int fh)
    {
        // In 1:1 mode the control itself has the frame's size and position, so the frame starts at
        // the control's own origin.
        if (!_fit) return new Rectangle(0, 0, fw, fh);
        // Example: a 960×600 client and a 1920×1080 frame give scale = min(0.5, 0.556) = 0.5. The
        // frame is drawn at 960×540 with an offset of (0, 30).
        double scale = Math.Min((double)ClientSize.Width / fw, (double)ClientSize.Height / fh);
        int width = (int)Math.Round(fw * scale);
        int height = (int)Math.Round(fh * scale);
        return new Rectangle((ClientSize.Width - width) / 2, (ClientSize.Height - height) / 2, width, height);
    }

    protected override unsafe void OnPaint(PaintEventArgs e)
    {
        bool drawn = false;
        Rectangle dest = Rectangle.Empty;
        // The raw HDC is held only while GDI draws the frame. It is released in `finally` before
        // any `Graphics` calls below, which cannot be made while it is held.
        IntPtr hdc = e.Graphics.GetHdc();
        try
        {
            // If the callback does not run, `drawn` stays false and the code below fills the whole
            // client area.
            _frame.Read((bgra, fw, fh) =>
            {
                dest = DestRect(fw, fh);
                // Ölçekleniyorsa HALFTONE, 1:1'de hızlı COLORONCOLOR.
                bool scaling = dest.Width != fw || dest.Height != fh;
                SetStretchBltMode(hdc, scaling ? HALFTONE : COLORONCOLOR);
                // After switching to HALFTONE, GDI needs the brush origin reset, or the stretched
                // output can be misaligned.
                if (scaling) SetBrushOrgEx(hdc, 0, 0, IntPtr.Zero);
                // The negative height marks the rows as stored top-down, and 32-bit BI_RGB reads
                // the buffer as 4 bytes per pixel in BGRA order.
                var bmi = new BITMAPINFOHEADER
                {
                    biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(),
                    biWidth = fw,
                    biHeight = -fh,   // DIB üstten alta
                    biPlanes = 1,
                    biBitCount = 32,
                    biCompression = 0, // BI_RGB
                };
                // Pinning stops the garbage collector from moving the pixel array while GDI reads
                // it through the raw pointer.
                fixed (byte* p = bgra)
                {
                    StretchDIBits(hdc,
                        dest.X, dest.Y, dest.Width, dest.Height,
                        0, 0, fw, fh, (IntPtr)p, ref bmi, 0, SRCCOPY);
                }
                drawn = true;
            });
        }
        finally
        {
            e.Graphics.ReleaseHdc(hdc);
        }
        // Karenin kapsamadığı alan arka plan rengiyle doldurulur.
        using var background = new SolidBrush(BackColor);
        if (drawn)
        {
            using var gap = new Region(ClientRectangle);
            // Only the letterbox area outside the frame is filled, so the frame pixels just drawn
            // are not painted over.
            gap.Exclude(dest);
            e.Graphics.FillRegion(background, gap);
        }
        else
        {
            e.Graphics.FillRectangle(background, ClientRectangle);
        }
        if (!string.IsNullOrEmpty(_message))
        {
            using var font = new Font("Segoe UI", 11f);
            var message = _message;
            // Text wraps at the client width minus 80, but never narrower than 200 pixels.
            var size = e.Graphics.MeasureString(message, font, Math.Max(200, ClientSize.Width - 80));
            // The box is centred and pads the measured text by 16 pixels on each side and 12 above
            // and below.
            var box = new RectangleF(
                (ClientSize.Width - size.Width) / 2f - 16,
                (ClientSize.Height - size.Height) / 2f - 12,
                size.Width + 32, size.Height + 24);
            using var boxBrush = new SolidBrush(Color.FromArgb(
                drawn ? 200 : 255, 30, 36, 46));   // Kare varsa yarı saydam.
            e.Graphics.FillRectangle(boxBrush, box);
            using var format = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center,
            };
            e.Graphics.DrawString(message, font, Brushes.White, box, format);
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Invalidate();
    }

    /// <summary>
    /// Noktayı karenin 0..1 oranlarına çevirir; kare dışındaysa null.
    /// </summary>
    private (double X, double Y)? Normalize(Point p)
    {
        // Uses the same `DestRect` as painting, so a click maps to the pixel shown under it.
        // Example: with dest (0, 30, 960, 540), the point (480, 300) maps to (0.5, 0.5).
        if (!_frame.HasFrame) return null;
        var rect = DestRect(_frame.Width, _frame.Height);
        if (rect.Width <= 0 || rect.Height <= 0) return null;
        double x = (double)(p.X - rect.X) / rect.Width;
        double y = (double)(p.Y - rect.Y) / rect.Height;
        if (x < 0 || y < 0 || x > 1 || y > 1) return null;
        // Values are rounded to five decimals; `F` prints them in invariant culture so the decimal
        // separator is a dot in every locale.
        return (Math.Round(x, 5), Math.Round(y, 5));
    }

    private static string F(double v) => v.ToString("0.#####",
        System.Globalization.CultureInfo.InvariantCulture);

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var coordinates = Normalize(e.Location);
        if (coordinates == null) return;
        _pendingMove = coordinates;
        // Üst sınır ~125 Hz; beklemede kalan son konum zamanlayıcıyla yine de gider.
        if (Environment.TickCount64 - _lastMoveSent >= 8)
            FlushMove();
        else
            _moveTimer.Start();
    }

    private void FlushMove()
    {
        _moveTimer.Stop();
        // A tick with nothing pending just stops the timer.
        if (_pendingMove is not { } move) return;
        _pendingMove = null;
        _lastMoveSent = Environment.TickCount64;
        _send($"{{\"t\":\"mm\",\"x\":{F(move.X)},\"y\":{F(move.Y)}}}");
    }

    private static int ButtonIndex(MouseButtons b) => b switch
    {
        MouseButtons.Left => 0,
        MouseButtons.Middle => 1,
        MouseButtons.Right => 2,
        _ => -1,
    };

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Clicking takes keyboard focus so that the keys that follow are captured here.
        Focus();
        int button = ButtonIndex(e.Button);
        var coordinates = Normalize(e.Location);
        if (button < 0 || coordinates == null) return;
        // The pending move is sent before the button event so the remote pointer reaches the
        // latest position first.
        FlushMove();
        _send($"{{\"t\":\"mb\",\"b\":{button},\"d\":true,\"x\":{F(coordinates.Value.X)},\"y\":{F(coordinates.Value.Y)}}}");
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        int button = ButtonIndex(e.Button);
        if (button < 0) return;
        // A release outside the frame is still sent with (-1, -1) so the remote button is not left
        // held down. A press outside the frame is dropped.
        var coordinates = Normalize(e.Location) ?? (-1, -1);  // kare dışında bırakıldı
        FlushMove();
        _send($"{{\"t\":\"mb\",\"b\":{button},\"d\":false,\"x\":{F(coordinates.Item1)},\"y\":{F(coordinates.Item2)}}}");
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // The vertical delta is sent as the raw wheel value with no scaling.
        if (e.Delta != 0)
            _send($"{{\"t\":\"mw\",\"dy\":{e.Delta},\"dx\":0}}");
    }

    // Tüm tuşlar uzak tarafa gider.
    protected override bool IsInputKey(Keys keyData) => true;

    /// <summary>
    /// Tuşlar tarama koduyla gönderilir; Alt ve F10 gibi sistem tuşları da yakalanır.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        switch (m.Msg)
        {
            case WM_KEYDOWN:
            case WM_KEYUP:
            case WM_SYSKEYDOWN:
            case WM_SYSKEYUP:
                {
                    // Bits 16–23 of lParam hold the scan code and bit 24 marks an extended key.
                    // Example: lParam 0x011C0001 gives scan 0x1C with extended = true.
                    int flags = unchecked((int)(long)m.LParam);
                    var scanCode = (ushort)((flags >> 16) & 0xFF);
                    bool extended = (flags & (1 << 24)) != 0;
                    if (Compat.IsMono) (scanCode, extended) = Compat.ScanFromXKeyCode(scanCode);
                    bool down = m.Msg is WM_KEYDOWN or WM_SYSKEYDOWN;
                    // Keys with no mapped code are silently dropped. In every key case the method
                    // returns without calling the base, so WinForms never processes them locally,
                    // and Alt or F10 cannot trigger local menu handling.
                    if (InputHelper.ScanCodes.TryGetCode(scanCode, extended, out var code))
                        _send($"{{\"t\":\"k\",\"code\":\"{code}\",\"d\":{(down ? "true" : "false")}}}");
                    return;
                }
            // Character messages are swallowed because the key-down and key-up scan codes already
            // carry the input, and text would be sent twice otherwise.
            case WM_CHAR:
            case WM_SYSCHAR:
                return;

            case WM_MOUSEHWHEEL:
                {
                    // WParam'ın üst sözcüğü yatay adım.
                    short delta = (short)(unchecked((long)m.WParam >> 16) & 0xFFFF);
                    if (delta != 0)
                        _send($"{{\"t\":\"mw\",\"dy\":0,\"dx\":{delta}}}");
                    return;
                }
        }
        base.WndProc(ref m);
    }

    // Odak kaybında uzak tarafta basılı kalan tuşlar bırakılsın.
    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        // This is sent on every focus loss, whether or not any key is currently held.
        _send("{\"t\":\"release\"}");
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _moveTimer.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The field order and sizes must match the Win32 header that `StretchDIBits` reads. The fields
    /// left at zero here are acceptable for uncompressed 32-bit data.
    /// </summary>
    private struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }
}
