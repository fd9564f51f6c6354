using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Soldetix.EndUserInstaller;

/// <summary>
/// Gives a native window its big and small icon, drawn from an image at the sizes Windows asks
/// for, once the window's handle exists.
/// </summary>
static class IconImage
{
    const int SetIcon = 0x80, SmallIcon = 0, BigIcon = 1, BigIconWidth = 11, SmallIconWidth = 49;

    [StructLayout(LayoutKind.Sequential)]
    struct IconInfo { public int IsIcon, HotspotX, HotspotY; public nint Mask, Color; }

    [DllImport("user32.dll")] static extern nint SendMessage(nint hwnd, int message, nint wParam, nint lParam);
    [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] static extern nint CreateIconIndirect(ref IconInfo info);
    [DllImport("user32.dll")] static extern bool DestroyIcon(nint icon);
    [DllImport("gdi32.dll")] static extern nint CreateBitmap(int width, int height, uint planes, uint bitsPerPixel, byte[] bits);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint handle);

    internal static void ApplyWindowIcon(Window window, ImageSource image)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == 0 || image is not BitmapSource bitmap) return;
        foreach (var (kind, size) in new[] { (BigIcon, GetSystemMetrics(BigIconWidth)), (SmallIcon, GetSystemMetrics(SmallIconWidth)) })
        {
            var icon = CreateIcon(bitmap, size > 0 ? size : kind == BigIcon ? 32 : 16);
            if (icon == 0) continue;
            SendMessage(handle, SetIcon, kind, icon);
            window.Closed += (_, _) => DestroyIcon(icon);
        }
    }

    static nint CreateIcon(BitmapSource source, int size)
    {
        var scaled = new FormatConvertedBitmap(new TransformedBitmap(source, new ScaleTransform((double)size / source.PixelWidth, (double)size / source.PixelHeight)), PixelFormats.Bgra32, null, 0);
        int width = scaled.PixelWidth, height = scaled.PixelHeight;
        var pixels = new byte[width * height * 4];
        scaled.CopyPixels(pixels, width * 4, 0);
        // The colour bitmap carries the alpha channel; an all-zero mask keeps every pixel.
        var info = new IconInfo { IsIcon = 1, Color = CreateBitmap(width, height, 1, 32, pixels), Mask = CreateBitmap(width, height, 1, 1, new byte[(width + 15) / 16 * 2 * height]) };
        try { return CreateIconIndirect(ref info); }
        finally { DeleteObject(info.Color); DeleteObject(info.Mask); }
    }
}
