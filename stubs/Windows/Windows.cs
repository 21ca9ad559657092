// Stand-in for the Windows Runtime types that WindowsPublicOcr calls from Windows.Foundation,
// Windows.Globalization, Windows.Storage.Streams and Windows.Graphics.Imaging, which need Windows.
// Only the called members are here; images are decoded for real with System.Drawing.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Windows.Foundation;
using Windows.Storage.Streams;
namespace Windows.Foundation {
 public enum AsyncStatus{Started,Completed,Canceled,Error}
 public interface IAsyncOperation<T>{AsyncStatus Status{get;}T GetResults();}
 // The work is done before the operation is returned, so it is complete at once.
 internal sealed class CompletedOperation<T>:IAsyncOperation<T>{
  readonly T result;
  public CompletedOperation(T result){this.result=result;}
  public AsyncStatus Status{get{return AsyncStatus.Completed;}}
  public T GetResults(){return result;}
 }
 public struct Rect{
  public Rect(double x,double y,double width,double height){X=x;Y=y;Width=width;Height=height;}
  public double X{get;}
  public double Y{get;}
  public double Width{get;}
  public double Height{get;}
 }
}
namespace Windows.Globalization {
 public sealed class Language{
  public Language(string languageTag){LanguageTag=languageTag;}
  public string LanguageTag{get;}
 }
}
namespace Windows.Storage.Streams {
 public sealed class InMemoryRandomAccessStream:IDisposable{
  internal readonly MemoryStream Data=new MemoryStream();
  public void Seek(ulong position){Data.Position=(long)position;}
  public void Dispose(){Data.Dispose();}
 }
 // Bytes are held until StoreAsync; the stream is closed with the writer unless it was detached.
 public sealed class DataWriter:IDisposable{
  InMemoryRandomAccessStream stream;
  readonly MemoryStream pending=new MemoryStream();
  public DataWriter(InMemoryRandomAccessStream stream){this.stream=stream;}
  public void WriteBytes(byte[] value){pending.Write(value,0,value.Length);}
  public IAsyncOperation<uint> StoreAsync(){var n=(uint)pending.Length;pending.WriteTo(stream.Data);pending.SetLength(0);return new CompletedOperation<uint>(n);}
  public InMemoryRandomAccessStream DetachStream(){var s=stream;stream=null;return s;}
  public void Dispose(){if(stream!=null)stream.Dispose();}
 }
}
namespace Windows.Graphics.Imaging {
 public enum BitmapPixelFormat{Bgra8=87}
 public enum BitmapAlphaMode{Premultiplied=0}
 public sealed class BitmapDecoder{
  readonly Bitmap frame;
  BitmapDecoder(Bitmap frame){this.frame=frame;}
  public static IAsyncOperation<BitmapDecoder> CreateAsync(InMemoryRandomAccessStream stream){
   // GDI+ reads a bitmap's stream for as long as the bitmap lives, so the frame is copied off it.
   using(var image=new Bitmap(stream.Data))return new CompletedOperation<BitmapDecoder>(new BitmapDecoder(new Bitmap(image)));
  }
  public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat format,BitmapAlphaMode alpha){
   return new CompletedOperation<SoftwareBitmap>(new SoftwareBitmap(frame.Clone(new Rectangle(0,0,frame.Width,frame.Height),PixelFormat.Format32bppPArgb)));
  }
 }
 public sealed class SoftwareBitmap:IDisposable{
  internal readonly Bitmap Image;
  internal SoftwareBitmap(Bitmap image){Image=image;}
  public int PixelWidth{get{return Image.Width;}}
  public int PixelHeight{get{return Image.Height;}}
  public void Dispose(){Image.Dispose();}
 }
}
