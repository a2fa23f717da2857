/*
 * Produces the application icon once and caches it. It tries, in order, the icon of the running
 * executable, an .ico file in Assets, a PNG scaled to 32x32, and finally a brand-colored circle
 * drawn on the header color. A source that fails is silently skipped in favor of the next.
 */
using System.Drawing;
using System.IO;

namespace PdvPrintBridge;

internal static class AppIconFactory
{
    private static Icon? _cached;

    public static Icon Create()
    {
      if (_cached is not null)
      {
          return _cached;
      }

      var processPath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
      // Skipped when the process runs under the dotnet host, whose associated icon would be the
      // host's rather than this app's.
      if (!string.IsNullOrWhiteSpace(processPath)
          && !string.Equals(Path.GetFileName(processPath), "dotnet.exe", StringComparison.OrdinalIgnoreCase))
      {
          try
          {
              var extracted = Icon.ExtractAssociatedIcon(processPath);
              if (extracted is not null)
              {
                  // The clone gives the cache its own copy, so the extracted icon can be disposed.
                  _cached = (Icon)extracted.Clone();
                  extracted.Dispose();
                  return _cached;
              }
          }
          catch
          {
          }
      }

      var icoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "DiinPrint.ico");
      if (File.Exists(icoPath))
      {
          try
          {
              _cached = new Icon(icoPath);
              return _cached;
          }
          catch
          {
          }
      }

      if (File.Exists(AssetPaths.AppIcon))
      {
          try
          {
              using var png = Image.FromFile(AssetPaths.AppIcon);
              using var bitmap = new Bitmap(32, 32);
              using var graphics = Graphics.FromImage(bitmap);
              graphics.Clear(Color.Transparent);
              graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
              graphics.DrawImage(png, new Rectangle(0, 0, 32, 32));
              // The bitmap is converted through an HICON handle, and the clone is what gets
              // cached, because the bitmap and graphics are disposed when the block exits.
              _cached = (Icon)Icon.FromHandle(bitmap.GetHicon()).Clone();
              return _cached;
          }
          catch
          {
          }
      }

      using var fallback = new Bitmap(32, 32);
      using var fallbackGraphics = Graphics.FromImage(fallback);
      fallbackGraphics.Clear(UiTheme.Header);
      using var brush = new SolidBrush(UiTheme.Brand);
      fallbackGraphics.FillEllipse(brush, 6, 6, 20, 20);
      _cached = (Icon)Icon.FromHandle(fallback.GetHicon()).Clone();
      return _cached;
    }
}
