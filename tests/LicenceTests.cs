/*
 * Checks the licence gate: refusal with no state or with one that does not verify, the clock rules
 * in Crypto.Allows, gated jobs that must fail before touching a draft, and the activation dialog.
 * The state lives in licence.json under Store.UserRoot, which the tests delete or write directly
 * with Store.Save.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CalnoTro;
using ElradorLicensing;
using Xunit;

public class LicenceTests {
 public LicenceTests() { Support.Init(); }
 static string StateFile { get { return Path.Combine(Store.UserRoot, "Licence", "licence.json"); } }
 [Fact] public void RequireRefusesWithoutALicenceAndWithOneThatDoesNotVerify() {
  if (File.Exists(StateFile)) File.Delete(StateFile);
  Assert.Contains("التفعيل والتحقق", Assert.Throws<InvalidOperationException>(() => Gate.Require()).Message);
  // A well-formed lease for this device whose signature does not verify gets a different refusal,
  // one that still allows existing drafts to be opened, saved and exported.
  var lease = "{\"v\":2,\"product\":\"elrador-windows\",\"device\":\"" + Gate.Device() + "\",\"license\":\"0123456789abcdef0123456789abcdef\",\"status\":\"active\",\"issued\":0,\"expires\":4000000000}";
  Store.Save(StateFile, new SavedState { envelope = new Envelope { payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(lease)), signature = Convert.ToBase64String(new byte[256]) }, highWater = 0 });
  Assert.Contains("يمكنك فتح المسودات الموجودة وحفظها وتصديرها", Assert.Throws<InvalidOperationException>(() => Gate.Require()).Message);
  // The failed check leaves highWater unchanged.
  Assert.Equal(0, Store.Read<SavedState>(StateFile).highWater);
  File.Delete(StateFile);
 }
 [Fact] public void GatedJobsStopBeforeChangingTheDraft() {
  // The draft is serialised first so the end of the test can show that no gated job changed it.
  var bank = new Bank(Store.Root, 8); var d = Support.Generate(bank, Support.General()); var before = Store.Json.Serialize(d);
  Assert.Throws<InvalidOperationException>(() => Blueprint.Generate(bank, Support.General(), 1, null));
  Assert.Throws<InvalidOperationException>(() => FinalSelection.Generate(bank, Support.EndTerm(), 1, null));
  // CopyDraft gives a separate draft, so removing a question from partial leaves d whole.
  var partial = ManualSelection.CopyDraft(d); partial.Questions.RemoveAt(0);
  Assert.Throws<InvalidOperationException>(() => ManualSelection.Add(bank, partial, new[] { d.Questions[0].Id }, null));
  Assert.Throws<InvalidOperationException>(() => QuestionAlternatives.Replace(bank, d, 0, null, 1, false));
  Assert.Throws<InvalidOperationException>(() => Engine.Generate(Store.Read<Spec>(Store.Data("spec.json")), LocalGenerator.LoadBank(), "", "", 1));
  Assert.Equal(before, Store.Json.Serialize(d)); Assert.Equal(d.Questions.Count - 1, partial.Questions.Count);
 }
 [Fact] public void AllowsKeepsTheClockRules() {
  // With issued 1000, a clock of 700 passes and 699 fails, so up to 300 before issue is tolerated.
  // With a second value of 2300, a clock of 2000 passes, while 2301 fails, the same margin
  // backwards. At 605800 either value ends access, and revoked or null leases are refused.
  var lease = new Lease { status = "active", issued = 1000, expires = 605800 };
  Assert.True(Crypto.Allows(lease, 700, 0));
  Assert.False(Crypto.Allows(lease, 699, 0));
  Assert.False(Crypto.Allows(lease, 2000, 2301));
  Assert.True(Crypto.Allows(lease, 2000, 2300));
  Assert.False(Crypto.Allows(lease, 605800, 0));
  Assert.False(Crypto.Allows(lease, 5000, 605800));
  Assert.False(Crypto.Allows(new Lease { status = "revoked", issued = 1000, expires = 605800 }, 2000, 0));
  Assert.False(Crypto.Allows(null, 2000, 0));
 }
 [Fact] public void TheActivationDialogShowsTheDeviceAndRefusesAPastedAnswer() {
  string device = Gate.Device(), shown = null, request = null, message = null;
  Dialogs.OnNext(f => {
   // The first box shows the device, and the second the request: the device, a dot and 32 hex
   // characters.
   var boxes = Dialogs.All(f).OfType<TextBox>().ToArray(); shown = boxes[0].Text; request = boxes[1].Text;
   boxes[2].Text = "{\"payload\":\"e30=\",\"signature\":\"AAAA\"}";
   Dialogs.All(f).OfType<Button>().Single(b => b.Text == "تحقق واحفظ").PerformClick();
   message = Dialogs.All(f).OfType<Label>().Select(l => l.Text).Single(t => t.StartsWith("لم يُقبل"));
   f.Close();
  });
  using (var owner = new Form()) Gate.Show(owner);
  Assert.Equal(device, shown); Assert.Equal(device, Gate.Device()); Assert.Matches("^" + device + "\\.[0-9a-f]{32}$", request);
  // A rejected answer writes no state file.
  Assert.NotNull(message); Assert.False(File.Exists(StateFile));
 }
}
