/*
 * The main window's profile page and alerts page.
 */
using System;
using System.Windows.Forms;

namespace ObtaRio
{
    internal partial class MainForm
    {
        private void BuildProfile(DPanel p) { }
        private void ShowPlat(string plat) { }
        private void BuildAlerts(DPanel p) { }
        private string PlaceSaved(ObsEnv env, string alerts, Action<string> log) { return null; }
    }
}
