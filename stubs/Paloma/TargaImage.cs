// Replacement for Paloma.TargaImage, a TGA library that no registry serves. It holds the one member
// VEIW32 calls and hands the decoding on to the Pfim package.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Paloma
{
    public class TargaImage
    {
        /// <summary>Reads a TGA file into a bitmap: 24-bit RGB or 32-bit ARGB, as the file is.</summary>
        public static Bitmap LoadTargaImage(string filename)
        {
            using (Pfim.IImage tga = Pfim.Pfim.FromFile(filename))
            {
                PixelFormat format;
                if (tga.Format == Pfim.ImageFormat.Rgb24)
                    format = PixelFormat.Format24bppRgb;
                else if (tga.Format == Pfim.ImageFormat.Rgba32)
                    format = PixelFormat.Format32bppArgb;
                else
                    throw new NotSupportedException("TGA pixel format " + tga.Format + " is not supported.");

                Bitmap bitmap = new Bitmap(tga.Width, tga.Height, format);
                BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, tga.Width, tga.Height), ImageLockMode.WriteOnly, format);
                int rowBytes = tga.Width * (format == PixelFormat.Format24bppRgb ? 3 : 4);
                for (int y = 0; y < tga.Height; y++)
                {
                    Marshal.Copy(tga.Data, y * tga.Stride, bits.Scan0 + y * bits.Stride, rowBytes);
                }
                bitmap.UnlockBits(bits);
                return bitmap;
            }
        }
    }
}
