/*
 * Converts an Eto bitmap into the one-byte-per-pixel grayscale buffer that ZXing decoders read.
 */
using ZXing;

namespace ZXing.Eto.Forms
{
   public class BitmapLuminanceSource : BaseLuminanceSource
   {
      protected BitmapLuminanceSource(int width, int height)
         : base(width, height)
      {
      }

      public BitmapLuminanceSource(global::Eto.Drawing.Bitmap bitmap)
         : base(bitmap.Width, bitmap.Height)
      {
         int height = bitmap.Height;
         int width = bitmap.Width;
         int x = 0;

         // Pixels are written in row-major order, with x as the running index across all rows.
         using (var data = bitmap.Lock())
         {
            for (int y = 0; y < height; y++)
            {
               for (int x0 = 0; x0 < width; x0++)
               {
                  var color = data.GetPixel(x0, y);

                  // The weights sum to 65536, so shifting right by 16 gives a weighted average of
                  // blue, green and red in the range 0 to 255.
                  byte luminance = (byte)((7424 * color.Bb + 38550 * color.Gb + 19562 * color.Rb) >> 16);

                  int alpha = color.Ab;
                  // Transparency blends toward white: alpha 0 gives 0 + (65025 >> 8 = 254) + 1 =
                  // 255.
                  luminance = (byte)((luminance * alpha >> 8) + (255 * (255 - alpha) >> 8) + 1);

                  luminances[x] = luminance;
                  x++;
               }
            }
         }
      }

      protected override LuminanceSource CreateLuminanceSource(byte[] newLuminances, int width, int height)
      {
         return new BitmapLuminanceSource(width, height) { luminances = newLuminances };
      }
   }
}
