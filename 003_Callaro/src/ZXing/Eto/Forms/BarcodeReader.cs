/*
 * ZXing barcode reader for Eto bitmaps, which supplies BitmapLuminanceSource as the default way to
 * turn a bitmap into luminance data.
 */
using System;
using ZXing;

namespace ZXing.Eto.Forms
{
   public class BarcodeReader : BarcodeReader<global::Eto.Drawing.Bitmap>
   {
      private static readonly Func<global::Eto.Drawing.Bitmap, LuminanceSource> defaultCreateLuminanceSource =
         (bitmap) => new BitmapLuminanceSource(bitmap);

      public BarcodeReader()
         : this((Reader)null, defaultCreateLuminanceSource, null)
      { }

      /// <summary>
      /// A null luminance factory is replaced by the default one; the reader and binarizer
      /// arguments, null from the parameterless constructor, go to the base class unchanged.
      /// </summary>
      public BarcodeReader(Reader reader, Func<global::Eto.Drawing.Bitmap, LuminanceSource> createLuminanceSource, Func<LuminanceSource, Binarizer> createBinarizer)
         : base(reader, createLuminanceSource ?? defaultCreateLuminanceSource, createBinarizer)
      {
      }

      public BarcodeReader(Reader reader, Func<global::Eto.Drawing.Bitmap, LuminanceSource> createLuminanceSource, Func<LuminanceSource, Binarizer> createBinarizer,
         Func<byte[], int, int, RGBLuminanceSource.BitmapFormat, LuminanceSource> createRGBLuminanceSource)
         : base(reader, createLuminanceSource ?? defaultCreateLuminanceSource, createBinarizer, createRGBLuminanceSource)
      {
      }
   }
}
