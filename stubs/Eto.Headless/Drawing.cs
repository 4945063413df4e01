// Stand-in for the Eto platform that Rhino supplies: drawing handlers backed by System.Drawing
// (libgdiplus under Mono), so bitmaps keep real 32-bit ARGB pixels, decode/encode PNG and ICO
// streams, and Graphics really draws into them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Eto.Drawing;
using SD = System.Drawing;
using SDI = System.Drawing.Imaging;

namespace Eto.Headless
{
  /// <summary>
  /// These drawing handlers wrap System.Drawing objects as the Eto widgets' control objects. Every
  /// bitmap is kept as 32-bit ARGB, so BitmapHandler.Lock can hand out ArgbBitmapData, which reads
  /// and writes pixels as ints with no channel reordering. Icons keep a single frame, decoded from
  /// the widest ICO entry. Graphics draws onto a bitmap's System.Drawing object; it supports only
  /// filled rectangles, plain text, clearing and measuring, and most other calls throw.
  /// </summary>
  static class Gdi
  {
    public static SD.Color ToSD(Color c) => SD.Color.FromArgb(c.ToArgb());
    public static Color ToEto(SD.Color c) => Color.FromArgb(c.ToArgb());
    public static SD.Brush ToSD(Brush brush) => (SD.Brush)brush.ControlObject;
    public static SD.Bitmap ToSD(Image image) => (SD.Bitmap)((IControlObjectSource)image.Handler).ControlObject;

    /// <summary>Copies an image into a 32-bit ARGB bitmap, the one layout every handler here uses.</summary>
    public static SD.Bitmap Argb(SD.Image image)
    {
      var bitmap = new SD.Bitmap(image.Width, image.Height, SDI.PixelFormat.Format32bppArgb);
      using (var g = SD.Graphics.FromImage(bitmap))
      {
        g.CompositingMode = SD.Drawing2D.CompositingMode.SourceCopy;
        g.DrawImage(image, new SD.Rectangle(0, 0, image.Width, image.Height));
      }
      return bitmap;
    }
  }

  class BitmapHandler : WidgetHandler<SD.Bitmap, Bitmap>, Bitmap.IHandler
  {
    public void Create(Stream stream)
    {
      using (var image = new SD.Bitmap(stream))
        Control = Gdi.Argb(image);
    }

    public void Create(string fileName)
    {
      using (var stream = File.OpenRead(fileName))
        Create(stream);
    }

    public void Create(int width, int height, PixelFormat pixelFormat)
    {
      Control = new SD.Bitmap(width, height, SDI.PixelFormat.Format32bppArgb);
      // Formats without alpha start opaque black, as a new RGB bitmap does.
      if (pixelFormat != PixelFormat.Format32bppRgba)
        using (var g = SD.Graphics.FromImage(Control))
          g.Clear(SD.Color.Black);
    }

    /// <summary>
    /// The graphics argument is ignored; the bitmap is always ARGB.
    /// </summary>
    public void Create(int width, int height, Graphics graphics) => Control = new SD.Bitmap(width, height, SDI.PixelFormat.Format32bppArgb);

    public void Create(Image image, int width, int height, ImageInterpolation interpolation) => throw new NotSupportedException();

    public Size Size => new Size(Control.Width, Control.Height);

    public Color GetPixel(int x, int y) => Gdi.ToEto(Control.GetPixel(x, y));

    public Bitmap Clone(Rectangle? rectangle) => throw new NotSupportedException();

    public void Save(Stream stream, ImageFormat format) => Control.Save(stream, ToSD(format));

    public void Save(string fileName, ImageFormat format) => Control.Save(fileName, ToSD(format));

    static SDI.ImageFormat ToSD(ImageFormat format)
    {
      switch (format)
      {
        case ImageFormat.Jpeg: return SDI.ImageFormat.Jpeg;
        case ImageFormat.Bitmap: return SDI.ImageFormat.Bmp;
        case ImageFormat.Tiff: return SDI.ImageFormat.Tiff;
        case ImageFormat.Gif: return SDI.ImageFormat.Gif;
        // Png and every format not matched above are saved as PNG.
        default: return SDI.ImageFormat.Png;
      }
    }

    public BitmapData Lock()
    {
      // Always locks the whole bitmap as ARGB, so Unlock must be passed the BitmapData returned
      // here.
      var data = Control.LockBits(new SD.Rectangle(0, 0, Control.Width, Control.Height), SDI.ImageLockMode.ReadWrite, SDI.PixelFormat.Format32bppArgb);
      return new ArgbBitmapData(Widget, data);
    }

    public void Unlock(BitmapData bitmapData) => Control.UnlockBits((SDI.BitmapData)bitmapData.ControlObject);
  }

  /// <summary>Locked 32-bit pixels; each is one little-endian int in ARGB order, as Eto's colours are.</summary>
  class ArgbBitmapData : BitmapData
  {
    public ArgbBitmapData(Image image, SDI.BitmapData data)
      : base(image, data.Scan0, data.Stride, 32, data, false)
    {
    }

    public override int TranslateArgbToData(int argb) => argb;
    public override int TranslateDataToArgb(int bitmapData) => bitmapData;
    /// <summary>
    /// Byte offset is row times stride plus four per pixel; for example, with a stride of 40, pixel
    /// (3, 2) is read at 2*40 + 3*4 = 92.
    /// </summary>
    public override Color GetPixel(int x, int y) => Color.FromArgb(Marshal.ReadInt32(Data, y * ScanWidth + x * 4));
    public override void SetPixel(int x, int y, Color color) => Marshal.WriteInt32(Data, y * ScanWidth + x * 4, color.ToArgb());
  }

  class IconHandler : WidgetHandler<Icon>, Icon.IHandler
  {
    List<IconFrame> frames = new List<IconFrame>();

    public void Create(Stream stream)
    {
      var data = new MemoryStream();
      stream.CopyTo(data);
      var bitmap = new Bitmap(new BitmapHandler { Control = Decode(data.ToArray()) });
      // Only one frame is kept, at scale 1, whatever sizes the icon holds.
      frames = new List<IconFrame> { new IconFrame(1, bitmap) };
    }

    public void Create(string fileName)
    {
      using (var stream = File.OpenRead(fileName))
        Create(stream);
    }

    /// <summary>
    /// Decodes the largest image of an .ico file. PNG-compressed entries are read as PNG, since
    /// Mono's Icon class cannot read them; data that is not an .ico is read as a plain image.
    /// </summary>
    static SD.Bitmap Decode(byte[] ico)
    {
      if (ico.Length < 6 || ico[0] != 0 || ico[1] != 0 || ico[2] != 1 || ico[3] != 0)
        using (var image = new SD.Bitmap(new MemoryStream(ico)))
          return Gdi.Argb(image);
      int count = BitConverter.ToUInt16(ico, 4), best = 0, bestSize = 0;
      for (int i = 0; i < count; i++)
      {
        // In an ICO directory a width byte of 0 means 256, so with entry widths 16, 32 and 0 the
        // third entry is chosen.
        var width = ico[6 + i * 16] == 0 ? 256 : ico[6 + i * 16];
        if (width > bestSize) { bestSize = width; best = i; }
      }
      var length = BitConverter.ToInt32(ico, 6 + best * 16 + 8);
      var offset = BitConverter.ToInt32(ico, 6 + best * 16 + 12);
      // 0x89 followed by 'P' opens the PNG signature.
      if (ico[offset] == 0x89 && ico[offset + 1] == (byte)'P')
        using (var image = new SD.Bitmap(new MemoryStream(ico, offset, length)))
          return Gdi.Argb(image);
      using (var icon = new SD.Icon(new MemoryStream(ico), bestSize, bestSize))
      using (var image = icon.ToBitmap())
        return Gdi.Argb(image);
    }

    public void Create(IEnumerable<IconFrame> frames) => this.frames = frames.ToList();
    public IEnumerable<IconFrame> Frames => frames;
    public Size Size => frames.Count == 0 ? Size.Empty : frames[0].Size;
  }

  /// <summary>An icon frame's control object is its Eto bitmap.</summary>
  class IconFrameHandler : IconFrame.IHandler
  {
    public object Create(IconFrame frame, Stream stream) => new Bitmap(stream);
    public object Create(IconFrame frame, Func<Stream> load)
    {
      using (var stream = load())
        return new Bitmap(stream);
    }
    public object Create(IconFrame frame, Bitmap bitmap) => bitmap;
    public Bitmap GetBitmap(IconFrame frame) => (Bitmap)frame.ControlObject;
    public Size GetPixelSize(IconFrame frame) => GetBitmap(frame).Size;
  }

  class GraphicsHandler : WidgetHandler<SD.Graphics, Graphics>, Graphics.IHandler
  {
    public void CreateFromImage(Bitmap image) => Control = SD.Graphics.FromImage(Gdi.ToSD(image));

    public void FillRectangle(Brush brush, float x, float y, float width, float height) => Control.FillRectangle(Gdi.ToSD(brush), x, y, width, height);

    public void DrawText(Font font, Brush brush, float x, float y, string text) => Control.DrawString(text, (SD.Font)font.ControlObject, Gdi.ToSD(brush), x, y);

    public SizeF MeasureString(Font font, string text)
    {
      var size = Control.MeasureString(text, (SD.Font)font.ControlObject);
      return new SizeF(size.Width, size.Height);
    }

    public void Clear(SolidBrush brush) => Control.Clear(brush == null ? SD.Color.Transparent : Gdi.ToSD(brush.Color));

    public void Flush() => Control.Flush();

    public bool AntiAlias
    {
      get => Control.SmoothingMode == SD.Drawing2D.SmoothingMode.AntiAlias;
      set => Control.SmoothingMode = value ? SD.Drawing2D.SmoothingMode.AntiAlias : SD.Drawing2D.SmoothingMode.None;
    }
    /// <summary>
    /// Stored but never applied to drawing.
    /// </summary>
    public ImageInterpolation ImageInterpolation { get; set; }
    public PixelOffsetMode PixelOffsetMode { get; set; }
    /// <summary>
    /// At 96 dpi this gives 72/96 = 0.75.
    /// </summary>
    public float PointsPerPixel => 72f / Control.DpiX;
    public bool IsRetained => false;

    public void DrawLine(Pen pen, float startx, float starty, float endx, float endy) => throw new NotSupportedException();
    public void DrawLines(Pen pen, IEnumerable<PointF> points) => throw new NotSupportedException();
    public void DrawPolygon(Pen pen, IEnumerable<PointF> points) => throw new NotSupportedException();
    public void DrawRectangle(Pen pen, float x, float y, float width, float height) => throw new NotSupportedException();
    public void FillEllipse(Brush brush, float x, float y, float width, float height) => throw new NotSupportedException();
    public void DrawEllipse(Pen pen, float x, float y, float width, float height) => throw new NotSupportedException();
    public void DrawArc(Pen pen, float x, float y, float width, float height, float startAngle, float sweepAngle) => throw new NotSupportedException();
    public void FillPie(Brush brush, float x, float y, float width, float height, float startAngle, float sweepAngle) => throw new NotSupportedException();
    public void FillPath(Brush brush, IGraphicsPath path) => throw new NotSupportedException();
    public void DrawPath(Pen pen, IGraphicsPath path) => throw new NotSupportedException();
    public void DrawImage(Image image, float x, float y) => throw new NotSupportedException();
    public void DrawImage(Image image, float x, float y, float width, float height) => throw new NotSupportedException();
    public void DrawImage(Image image, RectangleF source, RectangleF destination) => throw new NotSupportedException();
    public void DrawText(FormattedText formattedText, PointF location) => throw new NotSupportedException();
    public void TranslateTransform(float offsetX, float offsetY) => throw new NotSupportedException();
    public void RotateTransform(float angle) => throw new NotSupportedException();
    public void ScaleTransform(float scaleX, float scaleY) => throw new NotSupportedException();
    public void MultiplyTransform(IMatrix matrix) => throw new NotSupportedException();
    public void SaveTransform() => throw new NotSupportedException();
    public void RestoreTransform() => throw new NotSupportedException();
    public IMatrix CurrentTransform => throw new NotSupportedException();
    public void SetClip(RectangleF rectangle) => throw new NotSupportedException();
    public void SetClip(IGraphicsPath path) => throw new NotSupportedException();
    /// <summary>
    /// ResetClip works even though both SetClip overloads throw.
    /// </summary>
    public void ResetClip() => Control.ResetClip();
    public RectangleF ClipBounds => throw new NotSupportedException();
  }

  class SolidBrushHandler : SolidBrush.IHandler
  {
    public object Create(Color color) => new SD.SolidBrush(Gdi.ToSD(color));
    public Color GetColor(SolidBrush widget) => Gdi.ToEto(((SD.SolidBrush)widget.ControlObject).Color);
    public void SetColor(SolidBrush widget, Color color) => ((SD.SolidBrush)widget.ControlObject).Color = Gdi.ToSD(color);
  }

  class FontHandler : WidgetHandler<SD.Font, Font>, Font.IHandler
  {
    public void Create(FontFamily family, float size, FontStyle style, FontDecoration decoration)
      => Control = new SD.Font(family.Name, size, ToSD(style, decoration), SD.GraphicsUnit.Point);

    public void Create(SystemFont systemFont, float? size, FontDecoration decoration)
    {
      var font = SD.SystemFonts.DefaultFont;
      var style = systemFont == SystemFont.Bold ? FontStyle.Bold : FontStyle.None;
      Control = new SD.Font(font.FontFamily, size ?? font.SizeInPoints, ToSD(style, decoration), SD.GraphicsUnit.Point);
    }

    public void Create(FontTypeface typeface, float size, FontDecoration decoration) => throw new NotSupportedException();

    static SD.FontStyle ToSD(FontStyle style, FontDecoration decoration)
    {
      var s = SD.FontStyle.Regular;
      if (style.HasFlag(FontStyle.Bold)) s |= SD.FontStyle.Bold;
      if (style.HasFlag(FontStyle.Italic)) s |= SD.FontStyle.Italic;
      if (decoration.HasFlag(FontDecoration.Underline)) s |= SD.FontStyle.Underline;
      if (decoration.HasFlag(FontDecoration.Strikethrough)) s |= SD.FontStyle.Strikeout;
      return s;
    }

    public float Size => Control.SizeInPoints;
    public string FamilyName => Control.FontFamily.Name;
    public FontFamily Family => new FontFamily(FamilyName);
    public FontStyle FontStyle => (Control.Bold ? FontStyle.Bold : FontStyle.None) | (Control.Italic ? FontStyle.Italic : FontStyle.None);
    public FontDecoration FontDecoration => (Control.Underline ? FontDecoration.Underline : FontDecoration.None) | (Control.Strikeout ? FontDecoration.Strikethrough : FontDecoration.None);

    // Metrics in pixels at 96 dpi, from the family's design units.
    float Pixels(int designUnits) => Control.SizeInPoints * 96f / 72f * designUnits / Control.FontFamily.GetEmHeight(Control.Style);
    public float Ascent => Pixels(Control.FontFamily.GetCellAscent(Control.Style));
    public float Descent => Pixels(Control.FontFamily.GetCellDescent(Control.Style));
    public float LineHeight => Pixels(Control.FontFamily.GetLineSpacing(Control.Style));
    public float Leading => LineHeight - Ascent - Descent;
    public float Baseline => Ascent;

    public SizeF MeasureString(string text)
    {
      using (var bitmap = new SD.Bitmap(1, 1))
      using (var g = SD.Graphics.FromImage(bitmap))
      {
        var size = g.MeasureString(text, Control);
        return new SizeF(size.Width, size.Height);
      }
    }

    public float XHeight => throw new NotSupportedException();
    public float UnderlinePosition => throw new NotSupportedException();
    public float UnderlineThickness => throw new NotSupportedException();
    public FontTypeface Typeface => throw new NotSupportedException();
  }

  class FontFamilyHandler : WidgetHandler<FontFamily>, FontFamily.IHandler
  {
    public string Name { get; private set; }
    public string LocalizedName => Name;
    public void Create(string familyName) => Name = familyName;
    public IEnumerable<FontTypeface> Typefaces => throw new NotSupportedException();
    public void CreateFromFiles(IEnumerable<string> fileNames) => throw new NotSupportedException();
    public void CreateFromStreams(IEnumerable<Stream> streams) => throw new NotSupportedException();
  }
}
