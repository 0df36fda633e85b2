// SKELETON (to be written under issue 3)
using System; using System.Collections.Generic; using System.Windows.Forms;
namespace ObtaRio {
 static class Studio {
  public static int Run(Cfg cfg, string[] args) { throw new NotImplementedException(); }
  public static void Crash(Exception ex) { }
  public static List<string> Recent() { throw new NotImplementedException(); }
  public static void Remember(string dir) { throw new NotImplementedException(); }
  public static void Open(IWin32Window owner, string dir) { throw new NotImplementedException(); }
  public static string ImportZip(string zip, Action<string> say) { throw new NotImplementedException(); }
  public static string ImportFolder(string path) { throw new NotImplementedException(); }
 }
}
