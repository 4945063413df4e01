/*
 * Draws a ZXing bit matrix into an Eto bitmap, scaling each module to a whole number of pixels
 * and, for one-dimensional formats, writing the content as text along the bottom. Render sizes the
 * image and fills it from the color sequence that CreatePixels yields. When a font is available,
 * it then overlays a background strip with the content text centered on it.
 */
using System;
using System.Collections.Generic;

using ZXing;
using ZXing.OneD;
using ZXing.Rendering;

namespace ZXing.Eto.Forms
{
   public class BitmapRenderer : IBarcodeRenderer<global::Eto.Drawing.Bitmap>
   {
      private static readonly global::Eto.Drawing.Font DefaultTextFont;

      public global::Eto.Drawing.Color Foreground { get; set; }

      public global::Eto.Drawing.Color Background { get; set; }

      public global::Eto.Drawing.Font TextFont { get; set; }

      /// <summary>
      /// If the font cannot be created, the exception is swallowed and DefaultTextFont stays null,
      /// which turns off text drawing.
      /// </summary>
      static BitmapRenderer()
      {
         try
         {
            DefaultTextFont = new global::Eto.Drawing.Font("Arial", 10);
         }
         catch (Exception)
         {
         }
      }

      public BitmapRenderer()
      {
         Foreground = global::Eto.Drawing.Colors.Black;
         Background = global::Eto.Drawing.Colors.White;
         TextFont = DefaultTextFont;
      }

      public global::Eto.Drawing.Bitmap Render(ZXing.Common.BitMatrix matrix, BarcodeFormat format, string content)
      {
         return Render(matrix, format, content, new ZXing.Common.EncodingOptions());
      }

      /// <summary>
      /// Options can enlarge the image beyond the matrix size but never shrink it; for example, a
      /// 95-module matrix with Width 300 gives 3 pixels per module and 15 spare columns on the
      /// right.
      /// </summary>
      public global::Eto.Drawing.Bitmap Render(ZXing.Common.BitMatrix matrix, BarcodeFormat format, string content, ZXing.Common.EncodingOptions options)
      {
         var width = matrix.Width;
         var height = matrix.Height;
         var font = TextFont ?? DefaultTextFont;
         int textHeight = 0;
         // Text is drawn only when a font exists, PureBarcode is off, content is non-empty and the
         // format is one of these linear formats.
         var contentDrawn = font != null && (options == null || !options.PureBarcode) && !string.IsNullOrEmpty(content) && (
          format == BarcodeFormat.CODABAR ||
          format == BarcodeFormat.CODE_128 ||
          format == BarcodeFormat.CODE_39 ||
          format == BarcodeFormat.CODE_93 ||
          format == BarcodeFormat.EAN_13 ||
          format == BarcodeFormat.EAN_8 ||
          format == BarcodeFormat.ITF ||
          format == BarcodeFormat.UPC_A ||
          format == BarcodeFormat.UPC_E ||
          format == BarcodeFormat.MSI ||
          format == BarcodeFormat.PLESSEY);

         if (options != null)
         {
            if (options.Width > width)
            {
               width = options.Width;
            }
            if (options.Height > height)
            {
               height = options.Height;
            }
         }

         var pixelsizeWidth = width / matrix.Width;
         var bitmap = new global::Eto.Drawing.Bitmap(width, height, global::Eto.Drawing.PixelFormat.Format24bppRgb);
         using (var data = bitmap.Lock())
         {
            data.SetPixels(CreatePixels(matrix, width, height));
         }

         if (contentDrawn)
         {
            var textSize = (int)font.LineHeight;
            // The text strip is one line high and is painted over the bottom of the barcode rather
            // than added beneath it.
            textHeight = height + 10 > textSize ? textSize : 0;
         }
         if (textHeight > 0)
         {
            using (var graphics = new global::Eto.Drawing.Graphics(bitmap))
            {
               // Enhance barcode with its content
               switch (format)
               {
                  case ZXing.BarcodeFormat.EAN_13:
                     // Twelve digits get their check digit appended. Inserting at 7 before 1 keeps
                     // that index unshifted, so "5901234123457" becomes "5   901234   123457".
                     if (content.Length < 13)
                        content = OneDimensionalCodeWriter.CalculateChecksumDigitModulo10(content);
                     content = content.Insert(7, "   ");
                     content = content.Insert(1, "   ");
                     break;

                  case ZXing.BarcodeFormat.EAN_8:
                     if (content.Length < 8)
                        content = OneDimensionalCodeWriter.CalculateChecksumDigitModulo10(content);
                     // For example, "96385074" becomes "9638   5074".
                     content = content.Insert(4, "   ");
                     break;
               }
               graphics.FillRectangle(Background,0, height - textHeight, width, textHeight);
               var strFormat = new global::Eto.Drawing.SolidBrush(Foreground);
               // The text is centered over the module area, pixelsizeWidth * matrix.Width, not the
               // full width including the right padding.
               graphics.DrawText(font, strFormat, (pixelsizeWidth * matrix.Width - graphics.MeasureString(font, content).Width) / 2, height - textHeight, content);
            }
         }
         return bitmap;
      }

      /// <summary>
      /// Yields width * height colors in row-major order. Each matrix row is repeated
      /// pixelsizeHeight times and each module pixelsizeWidth times. Background then pads the right
      /// side of each row and fills the leftover rows at the bottom.
      /// </summary>
      private IEnumerable<global::Eto.Drawing.Color> CreatePixels(ZXing.Common.BitMatrix matrix, int width, int height)
      {
         var color = Background;
         var pixelsizeWidth = width / matrix.Width;
         var pixelsizeHeight = height / matrix.Height;
         for (int y = 0; y < matrix.Height; y++)
         {
            for (int pixelsizeHeightProcessed = 0; pixelsizeHeightProcessed < pixelsizeHeight; pixelsizeHeightProcessed++)
            {
               for (int x = 0; x < matrix.Width; x++)
               {
                  color = matrix[x, y] ? Foreground : Background;
                  for (int pixelsizeWidthProcessed = 0; pixelsizeWidthProcessed < pixelsizeWidth; pixelsizeWidthProcessed++)
                  {
                     yield return color;
                  }
               }
               for (int x = pixelsizeWidth * matrix.Width; x < width; x++)
               {
                  yield return Background;
               }
            }
         }
         // These are the rows left over from integer division, for example 10 rows when height is
         // 300 and the matrix is 29 high.
         for (int y = pixelsizeHeight * matrix.Height; y < height; y++)
         {
            for (int pixelsizeHeightProcessed = 0; pixelsizeHeightProcessed < width; pixelsizeHeightProcessed++)
            {
               yield return Background;
            }
         }
      }
   }
}
