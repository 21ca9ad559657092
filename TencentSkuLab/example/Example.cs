/*
 * Loads the four images named on the command line, asks VisualPattern.ProductEntry to find the buy
 * entry in the footer, and prints the match's box and score, or a not-found line when it returns
 * null.
 */
using System;
using System.Drawing;
using TencentSkuLab;

// Example: finds the buy entry in a product page footer from four PNG files.
internal static class Example {
    static int Main(string[] args) {
        if (args.Length != 4) {
            Console.Error.WriteLine("Usage: Example FOOTER.png BUY.png FAVORITE.png SERVICE.png");
            return 1;
        }
        // All four bitmaps are disposed when the block ends, even if ProductEntry throws; a file
        // that cannot be read as an image makes the Bitmap constructor throw before any search
        // runs.
        using (Bitmap footer = new Bitmap(args[0]), buy = new Bitmap(args[1]),
            favorite = new Bitmap(args[2]), service = new Bitmap(args[3])) {
            var match = VisualPattern.ProductEntry(footer, buy, favorite, service);
            Console.WriteLine(match == null ? "No product entry found"
                : "X=" + match.X + " Y=" + match.Y + " Width=" + match.Width + " Height=" + match.Height + " Score=" + match.Score);
        }
        // Finding nothing still returns 0; only a wrong argument count returns 1.
        return 0;
    }
}
