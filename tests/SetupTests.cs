/*
 * Drives Setup.exe and Uninstall.exe from the tests. The install button is clicked in a real Setup
 * form loaded by reflection. The --verify mode is run as a process against an existing folder and
 * a new one. The uninstaller is run twice over an install laid out under a temporary HOME.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class SetupTests {
  // Clicks 安装到此电脑 in the real window (under Xvfb); the repo's 7zr.exe placeholder fails the decoder check.
  [Fact] public void InstallStopsAtTheDecoderCheckAndCanBeRetried(){
    string status=null;
    // WinForms needs an STA thread with its own message loop; status is written on that thread and
    // read only after Join returns.
    var ui=new Thread(()=>{
      var t=Assembly.LoadFrom(Path.Combine(Programs.Folder,"Setup.exe")).GetType("Setup");
      // Passing true lets Activator use a non-public parameterless constructor of Setup.
      var form=(Form)Activator.CreateInstance(t,true);
      // Reads the private install and status controls by field name; if a name does not exist,
      // GetField returns null and GetValue throws.
      Func<string,Control> field=n=>(Control)t.GetField(n,BindingFlags.NonPublic|BindingFlags.Instance).GetValue(form);
      var timer=new System.Windows.Forms.Timer{Interval=100};
      // An enabled install button is taken to mean the attempt has ended, so the status text is
      // captured and the form closed, which ends Application.Run.
      timer.Tick+=(s,e)=>{if(field("install").Enabled){status=field("status").Text;timer.Stop();form.Close();}};
      // Clicking from Shown waits until the window is on screen; from then on the timer checks
      // every 100 ms.
      form.Shown+=(s,e)=>{((Button)field("install")).PerformClick();timer.Start();};
      Application.Run(form);
    });
    ui.IsBackground=true;ui.SetApartmentState(ApartmentState.STA);ui.Start();
    // If the form never closes, the thread is a background one, so it does not keep the test
    // process alive after this assertion fails.
    Assert.True(ui.Join(60000));
    Assert.StartsWith("安装未完成：安装文件校验失败",status);
  }
  [Fact] public void VerifyRefusesAnExistingFolderAndLeavesNothingForANewOne(){
    var parent=Programs.TempFolder();
    var r=Programs.Run("Setup.exe","--verify \""+parent+"\"");
    Assert.Equal(1,r.code);Assert.StartsWith("目标目录已存在",r.error);
    // A path that does not exist yet gets past the folder check and fails at the decoder check
    // instead.
    r=Programs.Run("Setup.exe","--verify \""+Path.Combine(parent,"new")+"\"");
    Assert.Equal(1,r.code);Assert.StartsWith("安装文件校验失败",r.error);
    // The parent must still be empty, so the failed verification created nothing under it.
    Assert.Empty(Directory.EnumerateFileSystemEntries(parent));Directory.Delete(parent);
  }
  // Lays out what Setup.Install() creates, at the paths Mono gives, then runs the uninstaller twice.
  [Fact] public void UninstallRemovesTheInstallAndSkipsWhatIsGone(){
    // A fresh HOME per run keeps the real profile's desktop, program folders and registry out of
    // reach of the uninstaller.
    var home=Programs.TempFolder();
    string[] folders={Path.Combine(home,".local","share","Programs","PddMerchantCenter"),Path.Combine(home,"Programs","拼多多商家数据处理中心"),Path.Combine(home,".mono","registry","CurrentUser","software","microsoft","windows","currentversion","uninstall","pddmerchantcenter")};
    foreach(var f in folders)Directory.CreateDirectory(f);
    File.WriteAllText(Path.Combine(folders[0],"拼多多商家数据处理中心.exe"),"");
    var link=Path.Combine(home,"Desktop","拼多多商家数据处理中心.lnk");Directory.CreateDirectory(Path.GetDirectoryName(link));File.WriteAllText(link,"");
    // The second run finds everything already gone and must still exit 0 with empty error output.
    for(int i=0;i<2;i++){var r=Programs.Run("Uninstall.exe","",null,home);Assert.Equal(0,r.code);Assert.Equal("",r.error);}
    Assert.False(File.Exists(link));Assert.DoesNotContain(folders,Directory.Exists);Directory.Delete(home,true);
  }
}
