/*
 * Tests VisualPattern.Find and ProductEntry on a synthetic footer drawn with GDI+. Templates are
 * cut from that same bitmap, so the exact place of each match is known in advance. Footer draws
 * the three shapes at given places and Templates cuts them out with a margin. The tests then check
 * positions, scores, minimum scores, search windows and the row order ProductEntry requires.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using TencentSkuLab;
using Xunit;

public class VisualPatternTests {
  // A 400x100 white footer: a dark square (favorite), a dark ring (service), a dark button with a light label (buy).
  static Bitmap Footer(int favoriteX,int serviceX,int buyY){
    var b=new Bitmap(400,100);
    using(var g=Graphics.FromImage(b))using(var pen=new Pen(Color.Black,4)){
      // The 4-pixel pen is centred on a 20-pixel square at serviceX+2,22, so the ring spans
      // serviceX to serviceX+24 and y 20 to 44, inside the 28x28 cut at serviceX-2,18.
      g.Clear(Color.White);g.FillRectangle(Brushes.Black,favoriteX,20,20,20);g.DrawRectangle(pen,serviceX+2,22,20,20);
      // The light label is drawn 15 pixels inside the button, so the 90x40 buy template holds both
      // the dark button and its label.
      g.FillRectangle(Brushes.DimGray,280,buyY,90,40);g.FillRectangle(Brushes.White,295,buyY+15,60,10);
    }
    return b;
  }
  /// <summary>
  /// Clone keeps the footer's pixel format, so the template pixels are identical to the region they
  /// were cut from.
  /// </summary>
  static Bitmap Cut(Bitmap b,int x,int y,int w,int h){return b.Clone(new Rectangle(x,y,w,h),b.PixelFormat);}
  // The buy, favorite and service templates, cut from the footer where Footer draws them.
  static Bitmap[] Templates(Bitmap footer,int favoriteX,int serviceX,int buyY){return new[]{Cut(footer,280,buyY,90,40),Cut(footer,favoriteX-2,18,24,24),Cut(footer,serviceX-2,18,28,28)};}
  [Fact] public void FindsDarkAndLightTemplatesWhereTheyAreDrawn(){
    using(var footer=Footer(20,100,18)){
      var t=Templates(footer,20,100,18);
      // The service ring's cut is expected back at 98,18, its own cut position, with a perfect
      // score.
      var dark=VisualPattern.Find(footer,t[2],false,0,400,0.96);
      Assert.Equal(new[]{98,18,28,28},new[]{dark.X,dark.Y,dark.Width,dark.Height});Assert.Equal(1.0,dark.Score);
      // The buy button is searched with the flag set to true and is expected at its drawn corner
      // 280,18.
      var light=VisualPattern.Find(footer,t[0],true,0,400,0.96);
      Assert.Equal(new[]{280,18},new[]{light.X,light.Y});
    }
  }
  [Fact] public void FindReturnsNullForASmallTemplateOutsideTheWindowOrUnderTheMinimum(){
    using(var footer=Footer(20,100,18)){
      // A 3x4 cut from the favorite's corner is expected to be refused even at a 0.5 minimum.
      Assert.Null(VisualPattern.Find(footer,Cut(footer,18,18,3,4),false,0,400,0.5));
      var favorite=Templates(footer,20,100,18)[1];
      // Starting the window at 40 leaves out the favorite, whose cut starts at x 18, so no match
      // comes back even though the pixels are identical.
      Assert.Null(VisualPattern.Find(footer,favorite,false,40,400,0.96));
      // Sixteen extra dark pixels bring the best score to 800/816.
      using(var g=Graphics.FromImage(favorite))g.FillRectangle(Brushes.Black,0,0,4,4);
      // 800/816 is about 0.980, which falls below 0.99 but clears 0.97 on the next line.
      Assert.Null(VisualPattern.Find(footer,favorite,false,0,400,0.99));
      Assert.NotNull(VisualPattern.Find(footer,favorite,false,0,400,0.97));
    }
  }
  // Through the example program, as a caller of the library runs it.
  [Fact] public void ExampleFindsTheBuyEntry(){
    // The footer and the three templates are saved in the order Example reads them: footer, buy,
    // favorite, service.
    var folder=Programs.TempFolder();var files=new[]{"footer","buy","favorite","service"}.Select(n=>Path.Combine(folder,n+".png")).ToArray();
    using(var footer=Footer(20,100,18)){footer.Save(files[0]);var t=Templates(footer,20,100,18);for(int i=0;i<3;i++)t[i].Save(files[i+1]);}
    var r=Programs.Run("Example.exe",string.Join(" ",files));Directory.Delete(folder,true);
    // Score prints as 1 because a double of 1.0 formats with no decimals.
    Assert.Equal(0,r.code);Assert.Equal("X=280 Y=18 Width=90 Height=40 Score=1",r.output.Trim());
  }
  [Fact] public void ProductEntryNeedsFavoriteServiceBuyOnOneRow(){
    // Swapping the x positions puts the ring left of the square. With buyY 50 the button covers y
    // 50 to 90, clear of the icons at 18 to 46. With buyY 36 it overlaps them and is returned at
    // its own Y.
    using(var wrongOrder=Footer(100,20,18))Assert.Null(Entry(wrongOrder,100,20,18));
    using(var rowsApart=Footer(20,100,50))Assert.Null(Entry(rowsApart,20,100,50));
    using(var right=Footer(20,100,36))Assert.Equal(36,Entry(right,20,100,36).Y);
  }
  /// <summary>
  /// Templates are cut at the drawn places and passed to ProductEntry as buy, favorite, service.
  /// </summary>
  static PatternMatch Entry(Bitmap footer,int favoriteX,int serviceX,int buyY){var t=Templates(footer,favoriteX,serviceX,buyY);return VisualPattern.ProductEntry(footer,t[0],t[1],t[2]);}
}
