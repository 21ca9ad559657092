/*
 * Runs Windows OCR on PNG frames stored under probe/results beside the executable and prints JSON
 * results. Main picks one engine, a recognizer whose tag starts with "zh" or else the user-profile
 * languages, and shares it across all requests. Read loads, decodes and recognizes one frame,
 * returning line texts, word boxes and timings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
internal class WindowsPublicOcr {
 static JavaScriptSerializer json=new JavaScriptSerializer();
 /// <summary>
 /// Turns a WinRT async call synchronous by polling its status every 2 ms, throwing after 15
 /// seconds still running.
 /// </summary>
 static T Wait<T>(IAsyncOperation<T> op){var sw=Stopwatch.StartNew();while(op.Status==AsyncStatus.Started){if(sw.ElapsedMilliseconds>15000)throw new TimeoutException("Windows OCR timeout");Thread.Sleep(2);}return op.GetResults();}
 static object Read(OcrEngine engine,string id){
  // The id must be exactly 32 lowercase hex characters, so null is rejected and the id cannot add
  // path separators.
  if(!Regex.IsMatch(id??"","^[a-f0-9]{32}$"))throw new Exception("Invalid frame identifier");
  var probe=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"probe","results");
  var png=Path.Combine(probe,id+"-native.png");
  // Prefers the "-native.png" file; if neither name exists, ReadAllBytes throws.
  if(!File.Exists(png))png=Path.Combine(probe,id+".png");
  var bytes=File.ReadAllBytes(png);
  if(bytes.Length>8*1024*1024)throw new Exception("Invalid crop size");
  var total=Stopwatch.StartNew();
  using(var stream=new InMemoryRandomAccessStream()){
    // Detaching keeps the stream open when the writer is disposed; the seek then rewinds it for
    // the decoder.
    using(var writer=new DataWriter(stream)){writer.WriteBytes(bytes);Wait(writer.StoreAsync());writer.DetachStream();}
    stream.Seek(0);
    var decoder=Wait(BitmapDecoder.CreateAsync(stream));
    using(var image=Wait(decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8,BitmapAlphaMode.Premultiplied))){
      // Checked after decoding, so a file under 8 MB can still be rejected here.
      if(image.PixelWidth>1000||image.PixelHeight>1120)throw new Exception("Invalid public crop dimensions");
      var ocrStart=Stopwatch.StartNew();
      var result=Wait(engine.RecognizeAsync(image));
      var ocrMs=ocrStart.ElapsedMilliseconds;
      var lines=new List<object>();
      foreach(var line in result.Lines){
        var words=new List<object>();
        foreach(var word in line.Words){var r=word.BoundingRect;words.Add(new {text=word.Text,x=r.X,y=r.Y,width=r.Width,height=r.Height});}
        lines.Add(new {text=line.Text, words=words});
      }
      return new {language=engine.RecognizerLanguage.LanguageTag,ocrMs=ocrMs,totalMs=total.ElapsedMilliseconds,width=image.PixelWidth,height=image.PixelHeight,lines=lines};
    }
  }
 }
 static void Main(string[] args){
  Console.OutputEncoding=new UTF8Encoding(false);
  Console.InputEncoding=new UTF8Encoding(false);
  try{
    var chinese=OcrEngine.AvailableRecognizerLanguages.FirstOrDefault(x=>x.LanguageTag.StartsWith("zh"));
    var engine=chinese!=null?OcrEngine.TryCreateFromLanguage(chinese):OcrEngine.TryCreateFromUserProfileLanguages();
    if(engine==null)throw new Exception("No supported OCR language installed");
    // A failed request prints an error object with its id, null if parsing failed first, and the
    // loop continues.
    if(args.Length==1&&args[0]=="--server"){
      string line;
      while((line=Console.ReadLine())!=null){
        string id=null;
        try{
          if(line.Length>200)throw new Exception("Invalid request");
          var request=json.Deserialize<Dictionary<string,object>>(line);
          id=Convert.ToString(request["id"]);
          Console.WriteLine(json.Serialize(new {id=id,ok=true,result=Read(engine,id)}));
        }catch(Exception e){Console.WriteLine(json.Serialize(new {id=id,ok=false,error=e.Message}));}
      }
      return;
    }
    // Here the first failing id ends the run, with its message on stderr and exit code 1.
    foreach(var id in args)Console.WriteLine(json.Serialize(new {id=id,ok=true,result=Read(engine,id)}));
  }catch(Exception e){Console.Error.WriteLine(e.Message);Environment.ExitCode=1;}
 }
}
