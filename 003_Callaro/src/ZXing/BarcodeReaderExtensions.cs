using System.Drawing;
using ZXing;
using ZXing.Eto.Forms;

namespace ZXing
{
  /// <summary>
  /// Extension overloads that let a generic barcode reader take an Eto bitmap directly. The bitmap
  /// is first copied into grey levels through a BitmapLuminanceSource.
  /// </summary>
  public static class BarcodeReaderExtensions
  {

    /// <summary>
    /// Decodes a barcode from the specified bitmap.
    /// </summary>
    /// <param name="reader">The barcode reader.</param>
    /// <param name="image">The image.</param>
    /// <returns></returns>
    public static Result Decode(this IBarcodeReaderGeneric reader, global::Eto.Drawing.Bitmap image)
    {
      var luminanceSource = new ZXing.Eto.Forms.BitmapLuminanceSource(image);
      return reader.Decode(luminanceSource);
    }

    /// <summary>
    /// Decodes all the barcodes on the specified image.
    /// </summary>
    /// <param name="reader">The barcode reader.</param>
    /// <param name="image">The image.</param>
    /// <returns></returns>
    public static Result[] DecodeMultiple(this IBarcodeReaderGeneric reader, global::Eto.Drawing.Bitmap image)
    {
      var luminanceSource = new ZXing.Eto.Forms.BitmapLuminanceSource(image);
      return reader.DecodeMultiple(luminanceSource);
    }
  }
}
