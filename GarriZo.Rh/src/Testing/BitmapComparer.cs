/*
 * Compares an in-memory bitmap with a PNG file pixel by pixel. It fails on a size difference, or
 * on the first pixel whose red, green, blue or alpha value differs by more than the tolerance.
 */
using Rhino.UI;
using System;
using System.Drawing;

namespace GarriZo.Testing
{
    public static class BitmapComparer
    {
        public static bool ComparePngs(Bitmap bmpA, string pathB, int tolerance)
        {
            using (Bitmap bmpB = (Bitmap)Image.FromFile(pathB))
            {
                if (bmpA.Width != bmpB.Width || bmpB.Height != bmpA.Height)
                    return false;
                for (int y = 0; y < bmpA.Height; y++)
                {
                    for (int x = 0; x < bmpA.Width; x++)
                    {
                        Color a = bmpA.GetPixel(x, y);
                        Color b = bmpB.GetPixel(x, y);
                        if (!WithinTolerance(a.R, b.R, tolerance)) return false;
                        if (!WithinTolerance(a.B, b.B, tolerance)) return false;
                        if (!WithinTolerance(a.G, b.G, tolerance)) return false;
                        if (!WithinTolerance(a.A, b.A, tolerance)) return false;
                    }
                }

                return true;
            }
        }
        private static bool WithinTolerance(int a, int b, int tolerance)
        {
            // The bound is inclusive: with tolerance 50, values 100 and 150 match but 100 and 151
            // do not, and a negative tolerance matches no pixel.
            return Math.Abs(a - b) <= tolerance;
        }
    }
}
