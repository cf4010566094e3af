/*
 * Checks, on the shared UI thread, that a fresh main window builds its sidebar sections, one
 * sidebar row per configured site, the top navigation buttons and the right tab strip, each in its
 * expected order.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DordaNo.Tests
{
    public class MainFormStartTests
    {
        [Fact]
        public void MainWindowShowsSidebarSitesTopNavigationAndRightTabs()
        {
            Ui.Run(() =>
            {
                AppConfig cfg = TestEnv.FreshConfig();
                // Constructed behind the gate and not shown: the licence re-check of a shown
                // window would lock it again, as it should for this unverified config.
                MainForm form = new MainForm();
                // Pumps messages for 100 ms so work the constructor queued runs before the
                // controls are read.
                Ui.PumpFor(100);

                Panel sidebar = Ui.Get<Panel>(form, "_sidebarScroll");
                Assert.Equal(new[] { "WORKSPACE", "SOSMED", "RISET PRODUK" }, sidebar.Controls.OfType<SectionAccordionButton>().Select(b => b.Text));
                // Site rows are told apart from other sidebar panels only by their 42-pixel
                // height, as Studio.SiteRows does, so changing that height breaks both.
                Assert.Equal(cfg.Sites.Count, sidebar.Controls.OfType<Panel>().Count(p => p.Height == 42));

                FlowLayoutPanel nav = Ui.Get<FlowLayoutPanel>(form, "_navFlow");
                // The comparison is exact and ordered, emoji included.
                Assert.Equal(new[] { "☰", "📚 PROMT+", "App+", "📖 TUTORIAL", "🛒 SHOP", "🤝 RESELLER" }, nav.Controls.OfType<RoundedButton>().Select(b => b.Text));

                Panel tabs = Ui.Get<Panel>(form, "_rightTabStrip");
                Assert.Equal(new[] { "GALERI", "AI STUDIO", "TOOLS", "PROJECT", "HASIL SCENE" }, tabs.Controls.OfType<VerticalTabButton>().Select(t => t.Text));
            });
        }
    }
}
