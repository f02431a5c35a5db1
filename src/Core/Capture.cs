/*
 * The constructor selects monitor 0, and the caller then calls Grab repeatedly. Each call copies
 * the screen into cur, compares each tile against prev, swaps the two buffers and encodes the
 * changed tiles in parallel. Setup, reached through Select or through CheckLayout when the layout
 * changed, rebuilds the bitmap and buffers and sets full, so the next Grab returns every tile;
 * ForceFull sets full without resizing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace GallaNex.Core;

// Captures the selected monitor region and yields only the 128px tiles whose
// pixels changed, JPEG-encoded.
public sealed class Capture : IDisposable
{
    public const int Tile = 128;
    // All monitors, primary first, then left to right.
    public static Rectangle[] Monitors() =>
        Screen.AllScreens.OrderByDescending(s => s.Primary).ThenBy(s => s.Bounds.X).Select(s => s.Bounds).ToArray();

    public int Quality { get; set; } = 65;

    private static readonly ImageCodecInfo Jpeg =
        ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

    private Bitmap bmp;
    private Graphics g;
    private byte[] cur, prev;
    private int stride;
    /// <summary>
    /// When true, Grab treats every tile as changed; it is cleared after each Grab.
    /// </summary>
    private bool full = true;
    public Rectangle Bounds { get; private set; }
    public int MonitorIndex { get; private set; }

    public Capture() => Select(0);

    public void Select(int index)
    {
        var bounds = Monitors();
        // Out-of-range indices are clamped, so Select(5) with two monitors picks index 1.
        MonitorIndex = Math.Clamp(index, 0, bounds.Length - 1);
        Setup(bounds[MonitorIndex]);
    }

    private void Setup(Rectangle b)
    {
        g?.Dispose();
        bmp?.Dispose();
        Bounds = b;
        bmp = new Bitmap(b.Width, b.Height, PixelFormat.Format32bppPArgb);
        g = Graphics.FromImage(bmp);
        // Four bytes per pixel with no padding, so a 1920-wide monitor gives 7680 bytes per row in
        // cur and prev.
        stride = b.Width * 4;
        cur = new byte[stride * b.Height];
        prev = new byte[cur.Length];
        full = true;
    }

    public void ForceFull() => full = true;

    // Re-checks the monitor layout. If the captured monitor was removed or moved,
    // switches to the nearest remaining one and returns true.
    public bool CheckLayout()
    {
        var bounds = Monitors();
        // If monitors were removed, the index drops to the last remaining one; for example, index
        // 2 with only two monitors left becomes 1.
        int i = Math.Min(MonitorIndex, bounds.Length - 1);
        if (i == MonitorIndex && bounds[i] == Bounds) return false;
        MonitorIndex = i;
        Setup(bounds[i]);
        return true;
    }

    // (rect, jpeg) for every tile that changed since the last call.
    public List<(Rectangle, byte[])> Grab()
    {
        g.CopyFromScreen(Bounds.X, Bounds.Y, 0, 0, Bounds.Size);
        var data = bmp.LockBits(new Rectangle(0, 0, Bounds.Width, Bounds.Height),
            ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        try
        {
            // Rows may be padded; copy row by row when the stride differs.
            if (data.Stride == stride)
                Marshal.Copy(data.Scan0, cur, 0, cur.Length);
            else
                for (int y = 0; y < Bounds.Height; y++)
                    Marshal.Copy(data.Scan0 + y * data.Stride, cur, y * stride, stride);
        }
        finally { bmp.UnlockBits(data); }

        var changed = new List<Rectangle>();
        for (int y = 0; y < Bounds.Height; y += Tile)
            for (int x = 0; x < Bounds.Width; x += Tile)
            {
                // Edge tiles are clipped: on a 1920x1080 monitor the grid is 15 by 9, and the
                // bottom row of tiles is 56 pixels tall.
                int w = Math.Min(Tile, Bounds.Width - x), h = Math.Min(Tile, Bounds.Height - y);
                if (full || !Same(x, y, w, h)) changed.Add(new Rectangle(x, y, w, h));
            }
        // After the swap, prev holds the frame just captured, so the next Grab compares against it
        // and overwrites the older buffer.
        full = false;
        (prev, cur) = (cur, prev);

        if (changed.Count == 0) return new();

        // Encode the changed tiles in parallel, leaving one core free.
        byte[] frame = prev;
        // frame is prev, the freshly captured pixels; quality is kept within 20 to 95, so a
        // Quality of 100 encodes at 95.
        long q = Math.Clamp(Quality, 20, 95);
        var output = new byte[changed.Count][];
        // On an 8-core machine this gives 7 workers, and never fewer than 1.
        var options = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) };
        Parallel.For(0, changed.Count, options,
            i => output[i] = EncodeTile(frame, stride, changed[i], q));
        var frames = new List<(Rectangle, byte[])>(changed.Count);
        // Tiles whose encoding failed come back as null and are left out of the result.
        for (int i = 0; i < changed.Count; i++)
            if (output[i] != null) frames.Add((changed[i], output[i]));
        return frames;
    }

    static byte[] EncodeTile(byte[] frame, int frameStride, Rectangle r, long quality)
    {
        int stride = r.Width * 4;
        var pixels = new byte[stride * r.Height];
        for (int y = 0; y < r.Height; y++)
            Buffer.BlockCopy(frame, (r.Y + y) * frameStride + r.X * 4, pixels, y * stride, stride);
        // The tile's bytes are pinned so the Bitmap can use their address; the pin is released
        // only after Save has finished.
        var pinned = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            using var tile = new Bitmap(r.Width, r.Height, stride,
                PixelFormat.Format32bppPArgb, pinned.AddrOfPinnedObject());
            using var parms = new EncoderParameters(1);
            parms.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
            using var ms = new MemoryStream();
            tile.Save(ms, Jpeg, parms);
            return ms.ToArray();
        }
        catch { return null; }
        finally { pinned.Free(); }
    }

    private bool Same(int x, int y, int w, int h)
    {
        int rowBytes = w * 4;
        for (int yy = y; yy < y + h; yy++)
        {
            int i = yy * stride + x * 4;
            // Returns at the first differing row, so a change near a tile's top ends the
            // comparison early.
            if (!cur.AsSpan(i, rowBytes).SequenceEqual(prev.AsSpan(i, rowBytes))) return false;
        }
        return true;
    }

    public void Dispose() { g?.Dispose(); bmp?.Dispose(); }
}
