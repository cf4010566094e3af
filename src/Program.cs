using System;
using System.Windows.Forms;

namespace DordaNo
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            AppConfig cfg = ConfigStore.Load();
            // The licence gate: a session that is not valid, or a config that asks for a login at
            // every launch, must pass it; closing it without OK ends the program.
            if (cfg.RequireLoginEachLaunch || !ConfigStore.IsCurrentSessionAccessValid(cfg, DateTime.UtcNow))
            {
                using (LicenseLoginForm gate = new LicenseLoginForm(cfg))
                {
                    if (gate.ShowDialog() != DialogResult.OK) return;
                }
            }
            Application.Run(new MainForm());
        }
    }
}
