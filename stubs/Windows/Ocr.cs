// Stand-in for the Windows Runtime's Windows.Media.Ocr, which needs Windows: the recognition is handed
// to Debian's tesseract (tesseract-ocr, tesseract-ocr-chi-sim). Only the called members are here.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;
namespace Windows.Media.Ocr {
 public sealed class OcrWord{
  public string Text{get;internal set;}
  public Rect BoundingRect{get;internal set;}
 }
 public sealed class OcrLine{
  public string Text{get;internal set;}
  public IReadOnlyList<OcrWord> Words{get;internal set;}
 }
 public sealed class OcrResult{
  public IReadOnlyList<OcrLine> Lines{get;internal set;}
 }
 public sealed class OcrEngine{
  // tesseract's language codes with the BCP-47 tags that Windows gives them.
  static readonly Dictionary<string,string> Tags=new Dictionary<string,string>{{"chi_sim","zh-Hans-CN"},{"eng","en-US"}};
  string code;
  public Language RecognizerLanguage{get;private set;}
  static List<Language> available;
  // tesseract is asked once for its languages, which then serve every engine created.
  public static IReadOnlyList<Language> AvailableRecognizerLanguages{get{
   return available??(available=Tesseract("--list-langs").Split('\n').Select(x=>x.Trim()).Where(Tags.ContainsKey).Select(x=>new Language(Tags[x])).ToList());
  }}
  public static OcrEngine TryCreateFromLanguage(Language language){
   if(!AvailableRecognizerLanguages.Any(x=>x.LanguageTag==language.LanguageTag))return null;
   return new OcrEngine{code=Tags.First(x=>x.Value==language.LanguageTag).Key,RecognizerLanguage=language};
  }
  public static OcrEngine TryCreateFromUserProfileLanguages(){
   var user=AvailableRecognizerLanguages.FirstOrDefault(x=>x.LanguageTag.Split('-')[0]==CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
   return user==null?null:TryCreateFromLanguage(user);
  }
  public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap){
   var png=Path.GetTempFileName();
   try{
    bitmap.Image.Save(png,ImageFormat.Png);
    // TSV columns: level page block paragraph line word left top width height confidence text; level 5 is a word.
    var lines=Tesseract("\""+png+"\" stdout -l "+code+" tsv").Split('\n').Select(x=>x.Split('\t'))
     .Where(x=>x.Length==12&&x[0]=="5"&&x[11].Trim()!="").GroupBy(x=>x[2]+"."+x[3]+"."+x[4])
     .Select(g=>g.Select(x=>new OcrWord{Text=x[11].Trim(),BoundingRect=new Rect(int.Parse(x[6]),int.Parse(x[7]),int.Parse(x[8]),int.Parse(x[9]))}).ToList())
     .Select(words=>new OcrLine{Text=string.Join(" ",words.Select(x=>x.Text)),Words=words}).ToList();
    return new CompletedOperation<OcrResult>(new OcrResult{Lines=lines});
   }finally{File.Delete(png);}
  }
  static string Tesseract(string arguments){
   using(var p=Process.Start(new ProcessStartInfo("tesseract",arguments){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=new UTF8Encoding(false)})){
    var error=p.StandardError.ReadToEndAsync();var output=p.StandardOutput.ReadToEnd();p.WaitForExit();
    if(p.ExitCode!=0)throw new Exception("tesseract: "+error.Result.Trim());
    return output;
   }
  }
 }
}
