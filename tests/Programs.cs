using System;
using System.Diagnostics;
using System.IO;
using System.Text;

// Runs one of the parts' programs under mono, as the README starts them, from the tests' output folder.
static class Programs {
  public static string Folder=AppDomain.CurrentDomain.BaseDirectory;
  public static (int code,string output,string error) Run(string exe,string args,string input=null,string home=null){
    var p=new ProcessStartInfo("mono","\""+Path.Combine(Folder,exe)+"\" "+args){UseShellExecute=false,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8};
    p.EnvironmentVariables["LANG"]="C.UTF-8";
    // Mono keeps LocalApplicationData, Desktop and the registry under HOME; its Start Menu is the working folder.
    if(home!=null){p.EnvironmentVariables["HOME"]=home;p.EnvironmentVariables.Remove("XDG_DATA_HOME");p.WorkingDirectory=home;}
    using(var x=Process.Start(p)){
      x.StandardInput.Write(input??"");x.StandardInput.Close();
      var error=x.StandardError.ReadToEndAsync();var output=x.StandardOutput.ReadToEnd();
      if(!x.WaitForExit(60000)){x.Kill();throw new TimeoutException(exe);}
      return (x.ExitCode,output,error.Result);
    }
  }
  public static string TempFolder(){var d=Path.Combine(Path.GetTempPath(),"tests-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(d);return d;}
}
