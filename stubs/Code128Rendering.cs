// Stand-in for the GenCode128 library, which no package registry here serves. It keeps only
// the member that Form1 calls and hands the Code 128 encoding on to ZXing.Net.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using ZXing;
using ZXing.Common;
using ZXing.OneD;

namespace GenCode128
{
    public static class Code128Rendering
    {
        /// <summary>
        /// Draws the Code 128 barcode of the text as a 32-bit image 30 px high, as Form1's
        /// PictureBox. barWeight is the width in pixels of the narrowest bar, and addQuietZone
        /// adds ten such modules of white on both sides.
        /// </summary>
        public static Image MakeBarcodeImage(string inputData, int barWeight, bool addQuietZone)
        {
            Dictionary<EncodeHintType, object> hints = new Dictionary<EncodeHintType, object>();
            hints[EncodeHintType.MARGIN] = addQuietZone ? 20 : 0;
            BitMatrix matrix = new Code128Writer().encode(inputData, BarcodeFormat.CODE_128, 0, 1, hints);
            Bitmap bitmap = new Bitmap(matrix.Width * barWeight, 30, PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                for (int x = 0; x < matrix.Width; ++x)
                {
                    if (matrix[x, 0])
                        graphics.FillRectangle(Brushes.Black, x * barWeight, 0, barWeight, bitmap.Height);
                }
            }
            return bitmap;
        }
    }
}
