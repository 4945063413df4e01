/*
 * ZXing barcode writer whose output is an Eto bitmap drawn by BitmapRenderer.
 */
using ZXing;
using ZXing.Eto.Forms;

namespace ZXing.Eto.Forms
{
  public class BarcodeWriter : ZXing.BarcodeWriter<global::Eto.Drawing.Bitmap>
   {
      public BarcodeWriter()
      {
         Renderer = new BitmapRenderer();
      }
   }
}
