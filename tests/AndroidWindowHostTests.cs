using Xunit;

public class AndroidWindowHostTests {
  // Beyond its argument check the host needs Windows (user32 and the emulator's window).
  [Fact] public void WrongArgumentCountIsRefused(){
    var r=Programs.Run("AndroidWindowHost.exe","123");
    Assert.Equal(1,r.code);Assert.Equal("Invalid host arguments",r.error.Trim());
  }
}
