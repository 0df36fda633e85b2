// SKELETON (to be written under issue 5)
using System; using System.Windows.Forms;
namespace ObtaRio {
 class MainForm : Form {
  public bool StartOnProfile; public string StartPlat, ShotPath;
  public MainForm(Cfg cfg) { throw new NotImplementedException(); }
 }
}
