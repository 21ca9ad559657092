/*
 * Runs WindowsPublicOcr.exe on a frame that the constructor draws and saves beside the exe. It is
 * run once with the identifier on the command line, and once in --server mode with request lines
 * fed on standard input. Each test checks the JSON text it prints.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class WindowsPublicOcrTests {
  /// <summary>
  /// A 32-character hex identifier; it is both the PNG's file name and the id sent in requests.
  /// </summary>
  const string Id="0123456789abcdef0123456789abcdef";
  // A saved frame with one printed line, where WindowsPublicOcr looks for it beside its exe.
  public WindowsPublicOcrTests(){
    var results=Path.Combine(Programs.Folder,"probe","results");Directory.CreateDirectory(results);
    using(var b=new Bitmap(400,80)){
      using(var g=Graphics.FromImage(b))using(var font=new Font(FontFamily.GenericSansSerif,28)){g.Clear(Color.White);g.DrawString("Price 59.90",font,Brushes.Black,10,15);}
      b.Save(Path.Combine(results,Id+".png"));
    }
  }
  [Fact] public void RecognisesASavedFrame(){
    var r=Programs.Run("WindowsPublicOcr.exe",Id);
    Assert.Equal(0,r.code);
    // The check is on the raw text, so id, ok and language must appear first and in this order.
    Assert.StartsWith("{\"id\":\""+Id+"\",\"ok\":true,\"result\":{\"language\":\"zh-Hans-CN\"",r.output);
    Assert.Contains("{\"text\":\"59.90\",",r.output);
    var boxes=Regex.Matches(r.output,"\"x\":(\\d+),\"y\":(\\d+),\"width\":(\\d+),\"height\":(\\d+)").Cast<Match>().Select(m=>Enumerable.Range(1,4).Select(i=>int.Parse(m.Groups[i].Value)).ToArray()).ToList();
    // Every box must lie within the 400x80 frame.
    Assert.NotEmpty(boxes);Assert.All(boxes,b=>Assert.True(b[0]+b[2]<=400&&b[1]+b[3]<=80));
  }
  [Fact] public void ServerAnswersMistakesAndGoesOn(){
    var missing=new string('0',32);
    // Four requests: a path-like id, a well-formed id with no saved frame, a line of 201 spaces,
    // and the saved frame. Each must get exactly one answer line, and the last must still succeed.
    var r=Programs.Run("WindowsPublicOcr.exe","--server","{\"id\":\"../x\"}\n{\"id\":\""+missing+"\"}\n"+new string(' ',201)+"\n{\"id\":\""+Id+"\"}\n");
    var lines=r.output.Trim().Split('\n');
    Assert.Equal(4,lines.Length);
    Assert.Equal("{\"id\":\"../x\",\"ok\":false,\"error\":\"Invalid frame identifier\"}",lines[0]);
    Assert.StartsWith("{\"id\":\""+missing+"\",\"ok\":false,\"error\":",lines[1]);
    // The blank line gets an answer with a null id.
    Assert.Equal("{\"id\":null,\"ok\":false,\"error\":\"Invalid request\"}",lines[2]);
    Assert.Contains("\"ok\":true",lines[3]);Assert.Contains("59.90",lines[3]);
  }
}
