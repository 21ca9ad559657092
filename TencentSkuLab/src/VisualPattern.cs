/*
 * Finds small icon templates inside a screenshot by reducing both images to binary masks of light
 * or dark pixels. Find masks both images and builds a summed-area table of the image mask. It uses
 * that table to skip windows whose marked-pixel count is far from the template's, then scores the
 * remaining windows in a column range by overlap and keeps the best one. ProductEntry runs Find
 * for three templates over one footer image. It returns the buy match only when all three are
 * found in left-to-right order on roughly one row.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace TencentSkuLab {
    /// <summary>
    /// Window position and size in image pixels, with a score from 0 to 1.
    /// </summary>
    public sealed class PatternMatch {
        public int X;
        public int Y;
        public int Width;
        public int Height;
        public double Score;
    }

    public static class VisualPattern {
        /// <summary>
        /// Returns a row-major 0/1 array sized to the image, and count receives the number of 1s.
        /// Light marks pixels whose blue, green and red are all above 205, dark marks all three
        /// below 165, and alpha is ignored.
        /// </summary>
        private static byte[] Mask(Bitmap image, bool light, out int count) {
            var mask = new byte[image.Width * image.Height];
            count = 0;
            // Redrawing into a 32bpp ARGB copy gives every input the same 4-byte pixel layout, so
            // the offsets below hold whatever the source format.
            using (Bitmap normalized = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb)) {
                using (Graphics graphics = Graphics.FromImage(normalized)) {
                    graphics.DrawImageUnscaled(image, 0, 0);
                }
                BitmapData data = normalized.LockBits(new Rectangle(0, 0, normalized.Width, normalized.Height),
                    ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try {
                    // Stride can exceed Width*4 because of row padding, so byte offsets use Stride
                    // while the mask index uses image.Width.
                    byte[] bytes = new byte[Math.Abs(data.Stride) * data.Height];
                    Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
                    int x;
                    int y;
                    for (y = 0; y < data.Height; y++) for (x = 0; x < data.Width; x++) {
                        int offset = y * data.Stride + x * 4;
                        bool matches = light
                            ? bytes[offset] > 205 && bytes[offset + 1] > 205 && bytes[offset + 2] > 205
                            : bytes[offset] < 165 && bytes[offset + 1] < 165 && bytes[offset + 2] < 165;
                        if (matches) { mask[y * image.Width + x] = 1; count = count + 1; }
                    }
                } finally { normalized.UnlockBits(data); }
            }
            return mask;
        }

        public static PatternMatch Find(Bitmap image, Bitmap template, bool light,
            int minX, int maxX, double minimum) {
            int templateCount, imageCount, stride, row, column;
            int y;
            int x;
            var pattern = Mask(template, light, out templateCount);
            var source = Mask(image, light, out imageCount);
            // Templates with fewer than 15 marked pixels, or larger than the image, yield null.
            if (templateCount < 15 || template.Width > image.Width || template.Height > image.Height) return null;
            stride = image.Width + 1;
            // A zero top row and left column let entry (y+1,x+1) hold the marked count of rows
            // 0..y and columns 0..x.
            var integral = new int[stride * (image.Height + 1)];
            for (y = 0; y < image.Height; y++) {
                var rowSum = 0;
                for (x = 0; x < image.Width; x++) {
                    rowSum += source[y * image.Width + x];
                    integral[(y + 1) * stride + x + 1] = integral[y * stride + x + 1] + rowSum;
                }
            }
            PatternMatch best = null;
            minX = Math.Max(0, minX);
            // This keeps the window inside the image; if minX ends up above maxX, no window is
            // tried and null is returned.
            maxX = Math.Min(image.Width - template.Width, maxX);
            for (y = 0; y <= image.Height - template.Height; y++)
            for (x = minX; x <= maxX; x++) {
                // Four table lookups give the marked count inside the template-sized window at
                // (x,y).
                var sum = integral[(y + template.Height) * stride + x + template.Width]
                    - integral[y * stride + x + template.Width]
                    - integral[(y + template.Height) * stride + x] + integral[y * stride + x];
                // With templateCount 100, only window sums from 80 to 125 go on to the per-pixel
                // check.
                if (sum < templateCount * 0.8 || sum > templateCount * 1.25) continue;
                var overlap = 0;
                for (row = 0; row < template.Height; row++)
                for (column = 0; column < template.Width; column++)
                    if (pattern[row * template.Width + column] != 0 &&
                        source[(y + row) * image.Width + x + column] != 0) overlap += 1;
                // Dice coefficient: overlap 90, template 100 and window 95 give 180/195, about
                // 0.923.
                var score = 2.0 * overlap / (templateCount + sum);
                if (score < minimum) continue;
                // The strict comparison keeps the first of tied windows, scanning top to bottom
                // and then left to right.
                if (best == null || score > best.Score) {
                    best = new PatternMatch { X = x, Y = y, Width = template.Width,
                        Height = template.Height, Score = score };
                }
            }
            return best;
        }

        public static PatternMatch ProductEntry(Bitmap footer, Bitmap buy, Bitmap favorite, Bitmap service) {
            // Buy is matched as light pixels from mid-width to 45 px before the right edge, while
            // favorite and service are dark pixels near the left.
            var buyMatch = Find(footer, buy, true, (int)(footer.Width * 0.5), footer.Width - 45, 0.96);
            var favoriteMatch = Find(footer, favorite, false, 0, (int)(footer.Width * 0.3), 0.96);
            var serviceMatch = Find(footer, service, false, 0, (int)(footer.Width * 0.45), 0.96);
            // Favorite must lie left of service and service left of buy, with both Y values within
            // 18 px of buy's.
            if (buyMatch == null || favoriteMatch == null || serviceMatch == null ||
                favoriteMatch.X >= serviceMatch.X || serviceMatch.X >= buyMatch.X ||
                Math.Abs(buyMatch.Y - favoriteMatch.Y) > 18 || Math.Abs(buyMatch.Y - serviceMatch.Y) > 18) return null;
            return buyMatch;
        }
    }
}

/// <summary>
/// Fixed string constants, one per named template.
/// </summary>
internal static class TemplateHashes {
    public const string Buy = "a1c5f2e55bc94b5c6793c1f200fe522d2578b47133820e03fc98fa980d4b3512";
    public const string Favorite = "aca0fa4636b21e428fa9d85da946021a3c59438e610ae0ebd75187cc51caca02";
    public const string Service = "d2ca64561aed256b67c4077bc8a60632a0df29877affa5bd0e62b8cdf0732084";
    public const string BackChevron = "c66bed52d633b050f2dbf3c310be4ce679f35685c2bc1c64b4c45eb86318606b";
    public const string BackArrow = "647172b49686e5845fee7a9a950f2e772c4848064de6a11ae67cb5c048829b01";
    public const string BackChevronUpper = "250b575d526f2464b72e6ebcf1b0b40db69726df76f0621e95a7bdc9d4a48ed5";
    public const string BackChevronDark = "717916359b9e7097e028499490fc7513679f268518a6acd2adcd25979c10d6ed";
}
