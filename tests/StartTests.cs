/*
 * These tests open a GradeForm to check its layout of four tabs, a right-docked header logo and an
 * icon. They also call the private ProcessCmdKey through reflection to check that Alt with a digit
 * selects the tab at that digit minus one.
 */
using System.Linq;
using System.Windows.Forms;
using CalnoTro;
using Xunit;

public class StartTests {
 public StartTests() { Support.Init(); }
 [Fact] public void MainWindowShowsFourTabsAndTheHeaderLogo() {
  using (var form = new GradeForm()) {
   Assert.Equal(4, form.Controls.OfType<TabControl>().Single().TabPages.Count);
   Assert.Contains(form.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<PictureBox>()), p => p.Image != null && p.Dock == DockStyle.Right);
   Assert.NotNull(form.Icon);
  }
 }
 [Fact] public void AltDigitsSwitchTabs() {
  using (var form = new GradeForm()) {
   var tabs = form.Controls.OfType<TabControl>().Single(); var msg = new Message();
   // Alt+3 must be reported as handled and select index 2.
   Assert.True((bool)Support.Call(form, "ProcessCmdKey", msg, Keys.Alt | Keys.D3));
   Assert.Equal(2, tabs.SelectedIndex);
   Support.Call(form, "ProcessCmdKey", msg, Keys.Alt | Keys.D1);
   Assert.Equal(0, tabs.SelectedIndex);
  }
 }
}
