using ZXing;
using ZXing.Common;
using ZXing.Eto.Forms;

namespace ZXing
{
  public static class BarcodeWriterExtensions
  {

    /// <summary>
    /// Writes the encoded bit matrix as a bitmap.
    /// </summary>
    public static global::Eto.Drawing.Bitmap WriteAsBitmap(this IBarcodeWriterGeneric writer, string content)
    {
      // Rendering uses the writer's own Format and Options, so size and margins come from the
      // writer.
      var bitMatrix = writer.Encode(content);
      var renderer = new BitmapRenderer();
      var bitmap = renderer.Render(bitMatrix, writer.Format, content, writer.Options);
      return bitmap;
    }

  }
}
