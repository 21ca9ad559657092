/*
 * Installs an app shipped as embedded resources into a per-user folder. The window runs the
 * install on a worker thread. The worker extracts a hash-checked 7z archive into a fresh staging
 * directory using a bundled, hash-checked 7zr decoder, then swaps staging into place with backup
 * rollback. After that it writes an uninstaller, desktop and Start Menu shortcuts, and a
 * current-user uninstall registry entry. Given exactly `--verify` and a directory, Main skips the
 * UI, only extracts into that directory and writes a marker file, then exits with 0 or 1.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

internal class Setup : Form {
  const string Product="拼多多商家数据处理中心", Exe="拼多多商家数据处理中心.exe";
  Label title,info,status;
  Button install,done;
  ProgressBar progress;
  CheckBox launch;
  /// <summary>
  /// Set for the duration of Install and cleared in its finally block; FormClosing reads it to
  /// refuse closing mid-install.
  /// </summary>
  bool installing=false;
  string Target=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","PddMerchantCenter");
  [STAThread] static void Main(string[] args){
    // Because Extract refuses an existing destination, the directory passed to `--verify` must not
    // exist yet.
    if(args.Length==2&&args[0]=="--verify"){
      try{ Extract(Path.GetFullPath(args[1]),null);File.WriteAllText(Path.Combine(args[1],"installer-verified.txt"),"payload SHA256 and paths verified; app extracted; no shortcuts or registry modified");Environment.Exit(0); }
      catch(Exception e){Console.Error.WriteLine(e.Message);Environment.Exit(1);}
      return;
    }
    Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new Setup());
  }
  Setup(){
    Text="拼多多商家数据处理中心 · 安装";Size=new Size(620,420);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;BackColor=Color.White;Font=new Font("Microsoft YaHei UI",10);
    title=new Label{Bounds=new Rectangle(32,32,550,50),Text=Product,Font=new Font(Font.FontFamily,20,FontStyle.Bold)};
    info=new Label{Bounds=new Rectangle(34,98,545,80),Text="版本 5.6.6\r\n安装后创建桌面快捷方式，使用云端账号登录。\r\n安装位置："+Target,ForeColor=Color.DimGray};
    progress=new ProgressBar{Bounds=new Rectangle(34,196,534,16)};
    status=new Label{Bounds=new Rectangle(34,228,534,44),Text="准备安装 · 原有账号和会员时间保持不变"};
    install=new Button{Bounds=new Rectangle(34,294,534,48),Text="安装到此电脑",BackColor=Color.FromArgb(226,53,47),ForeColor=Color.White,FlatStyle=FlatStyle.Flat};
    // Install catches its own exceptions and reports them in the status label, so nothing escapes
    // this async handler.
    install.Click+=async(s,e)=>await Install();
    done=new Button{Bounds=new Rectangle(390,306,178,42),Text="完成",Visible=false};
    done.Click+=(s,e)=>{if(launch.Checked)System.Diagnostics.Process.Start(Path.Combine(Target,Exe));Close();};
    launch=new CheckBox{Bounds=new Rectangle(34,304,330,42),Text="安装完成后打开 App",Checked=true,Visible=false};
    Controls.AddRange(new Control[]{title,info,progress,status,install,done,launch});
    FormClosing+=(s,e)=>{if(installing)e.Cancel=true;};
  }
  /// <summary>
  /// Verify compares against lowercase hex, so this trimmed resource text must be lowercase hex to
  /// match.
  /// </summary>
  static string Expected(){using(StreamReader r=new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.sha256")))return r.ReadToEnd().Trim();}
  static void Extract(string destination,Action<int,string> update){
    // The two existence checks throw on an incomplete extraction, so ReplaceInstall never moves
    // such a tree into the install location.
    CompactPayload.Extract(destination,Expected(),update);if(!File.Exists(Path.Combine(destination,Exe))||!File.Exists(Path.Combine(destination,"resources","app","membership-config.json")))throw new Exception("安装文件缺失，请重新下载。");
  }
  /// <summary>
  /// Called from the worker thread; BeginInvoke queues the control updates onto the UI thread
  /// without blocking extraction.
  /// </summary>
  void Report(int value,string text){BeginInvoke(new Action(()=>{progress.Value=value;status.Text=text;}));}
  static void Shortcut(string link,string target,string work){
    // Drives the WScript.Shell COM object through late-bound InvokeMember calls: create the
    // shortcut object, set target and working directory, then Save.
    Type t=Type.GetTypeFromProgID("WScript.Shell");object shell=Activator.CreateInstance(t);object s=t.InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{link});Type st=s.GetType();
    st.InvokeMember("TargetPath",BindingFlags.SetProperty,null,s,new object[]{target});st.InvokeMember("WorkingDirectory",BindingFlags.SetProperty,null,s,new object[]{work});st.InvokeMember("Save",BindingFlags.InvokeMethod,null,s,null);
  }
  /// <summary>
  /// Extraction into staging happens first, so a failed extraction leaves the current install
  /// untouched. If moving the old install aside throws (e.g. files held by the running app),
  /// nothing has changed yet. If moving staging in fails, the backup is moved back.
  /// </summary>
  static void ReplaceInstall(string target,string staging,string backup,Action<int,string> update){
    Extract(staging,update);
    if(Directory.Exists(target))Directory.Move(target,backup);
    try{Directory.Move(staging,target);}
    catch{if(Directory.Exists(backup))Directory.Move(backup,target);throw;}
  }
  async Task Install(){
    installing=true;install.Enabled=false;
    // The GUID suffixes keep staging and backup names unused, which Extract requires for its
    // destination.
    string staging=Target+".staging-"+Guid.NewGuid().ToString("N");
    string backup=Target+".backup-"+Guid.NewGuid().ToString("N");
    // On any failure, the handler shows the error, re-enables the button and deletes leftover
    // staging. The backup is only removed after every step below succeeds.
    try{
      await Task.Run(()=>{
        ReplaceInstall(Target,staging,backup,Report);
        // Placed in the parent of Target, beside the install folder rather than inside it.
        string uninstaller=Path.Combine(Path.GetDirectoryName(Target),"PddMerchantCenter.Uninstall.exe");
        using(Stream u=Assembly.GetExecutingAssembly().GetManifestResourceStream("Uninstall.exe"))using(FileStream w=File.Create(uninstaller))u.CopyTo(w);
        Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),Product+".lnk"),Path.Combine(Target,Exe),Target);
        string programs=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),"Programs",Product);Directory.CreateDirectory(programs);Shortcut(Path.Combine(programs,Product+".lnk"),Path.Combine(Target,Exe),Target);
        // UninstallString is quoted because the uninstaller path may contain spaces.
        using(var key=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\PddMerchantCenter")){key.SetValue("DisplayName",Product);key.SetValue("DisplayVersion","5.6.6");key.SetValue("Publisher",Product);key.SetValue("InstallLocation",Target);key.SetValue("UninstallString","\""+uninstaller+"\"");key.SetValue("DisplayIcon",Path.Combine(Target,Exe));key.SetValue("NoModify",1);key.SetValue("NoRepair",1);}
        if(Directory.Exists(backup))try{Directory.Delete(backup,true);}catch{}
      });progress.Value=100;status.Text="安装完成。桌面已创建快捷方式，可以直接登录。";install.Visible=false;launch.Visible=true;done.Visible=true;
    }catch(Exception e){status.Text="安装未完成："+e.Message+"\r\n请先关闭正在运行的 App 后重试。";install.Enabled=true;if(Directory.Exists(staging))try{Directory.Delete(staging,true);}catch{}}finally{installing=false;}
  }
}
/// <summary>
/// Extracts the archive into a temp sibling of the destination. Both the archive and the decoder
/// are SHA-256 checked before the decoder runs. The temp files are removed whatever the outcome.
/// </summary>
static class CompactPayload {
  const string DecoderHash="e80db2dad715a6c5adabe292d31ed54e11f4e9b99ca349827b50573b175891bc";
  /// <summary>
  /// FileMode.CreateNew throws if the file already exists; the temp directory is freshly created,
  /// so it normally does not.
  /// </summary>
  static void WriteResource(string name,string destination){using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream(name))using(FileStream f=new FileStream(destination,FileMode.CreateNew,FileAccess.Write))s.CopyTo(f);}
  static void Verify(string path,string expected){
  // Bytes 0xAB,0x01 become "AB-01", then "ab01" for comparison.
  using(FileStream f=File.OpenRead(path))using(System.Security.Cryptography.SHA256 h=System.Security.Cryptography.SHA256.Create()){string actual=BitConverter.ToString(h.ComputeHash(f)).Replace("-","").ToLowerInvariant();if(actual!=expected)throw new Exception("安装文件校验失败，请从官网下载完整文件。");}
}
  public static void Extract(string destination,string expected,Action<int,string> update){
    // Trimming a trailing separator makes "C:\x\" into "C:\x", so the temp suffix extends the
    // folder name instead of nesting inside it.
    destination=Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar);
    if(Directory.Exists(destination))throw new Exception("目标目录已存在，请选择新的测试目录。");
    string temp=destination+".payload-"+Guid.NewGuid().ToString("N");string archive=Path.Combine(temp,"payload.7z"),decoder=Path.Combine(temp,"7zr.exe");
    Directory.CreateDirectory(temp);
    try{
      if(update!=null)update(12,"正在校验安装文件…");
      WriteResource("payload.7z",archive);Verify(archive,expected);
      WriteResource("7zr.exe",decoder);Verify(decoder,DecoderHash);
      Directory.CreateDirectory(destination);
      if(update!=null)update(35,"正在解压应用和识别组件…");
      // `-y` answers prompts automatically, `-bd`/`-bso0`/`-bse0` silence progress and output, and
      // `--` stops switch parsing so the archive path cannot be read as a switch.
      System.Diagnostics.ProcessStartInfo p=new System.Diagnostics.ProcessStartInfo(decoder){Arguments="x -y -bd -bso0 -bse0 -o\""+destination+"\" -- \""+archive+"\"",WorkingDirectory=temp,CreateNoWindow=true,UseShellExecute=false};
      // Waits up to 300000 ms (five minutes), then kills the decoder and waits for it to exit
      // before throwing. A nonzero exit code also throws; in both cases any partial destination is
      // left for the caller to delete.
      using(System.Diagnostics.Process x=System.Diagnostics.Process.Start(p)){if(!x.WaitForExit(300000)){x.Kill();x.WaitForExit();throw new Exception("解压超时，请重新安装。");}if(x.ExitCode!=0)throw new Exception("解压失败，请检查磁盘空间或重新下载安装包。");}
      WriteResource("7zip-notice.txt",Path.Combine(destination,"7-Zip-LICENSE.txt"));
      if(update!=null)update(95,"正在完成安装…");
    }finally{
      // Only IO and access errors are swallowed; a non-empty temp directory makes Directory.Delete
      // throw IOException and it stays behind.
      try{File.Delete(decoder);File.Delete(archive);Directory.Delete(temp);}catch(IOException){}catch(UnauthorizedAccessException){}
    }
  }
}
