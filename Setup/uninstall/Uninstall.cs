using System;
using System.IO;

// Removes what Setup.Install() creates, at the same paths. A piece that is already gone is skipped. The
// uninstaller's own file beside the install folder stays, since a running program can't delete itself on Windows.
internal class Uninstall {
  const string Product="拼多多商家数据处理中心";
  static int Main(){
    try{
      string target=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","PddMerchantCenter");
      if(Directory.Exists(target))Directory.Delete(target,true);
      string link=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),Product+".lnk");
      if(File.Exists(link))File.Delete(link);
      string programs=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),"Programs",Product);
      if(Directory.Exists(programs))Directory.Delete(programs,true);
      Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\PddMerchantCenter",false);
      Console.WriteLine(Product+" 已卸载。");return 0;
    }catch(Exception e){Console.Error.WriteLine("卸载未完成："+e.Message+"\r\n请先关闭正在运行的 App 后重试。");return 1;}
  }
}
