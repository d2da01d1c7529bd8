using System.Linq;
using System.Windows.Forms;
using CalnoTro;
using Xunit;

public class StartTests {
 public StartTests() { Support.Init(); }
 [Fact] public void MainWindowShowsFourTabsAndTheHeaderLogo() {
  using (var form = new GradeForm()) {
   var tabs = form.Controls.OfType<TabControl>().Single();
   Assert.Equal(4, tabs.TabPages.Count);
   Assert.Contains(form.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<PictureBox>()), p => p.Image != null && p.Dock == DockStyle.Right);
  }
 }
}
