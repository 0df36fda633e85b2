// SKELETON (to be written under issue 4)
using System; using System.Collections.Generic;
namespace ObtaRio {
 class TwitchAuto {
  public TwitchAuto(Action<string> say, Action<Asset, int> mark) { throw new NotImplementedException(); }
  public string TestOnePanel(Asset a) { throw new NotImplementedException(); }
  public string Probe() { throw new NotImplementedException(); }
  public static void Logout() { throw new NotImplementedException(); }
 }
}
