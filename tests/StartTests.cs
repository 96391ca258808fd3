/*
 * Checks the main form's start state, number validation and profile save and load, each on a form
 * that touches no server folder.
 */
using System.IO;
using System.Windows.Forms;
using DummyConfiguratorV2;
using Xunit;

namespace DummyConfigurator.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainFormOpensWithVersionAndBlankSettings()
        {
            using (MainForm form = Ui.Form())
            {
                // The window title carries the program version.
                Assert.Contains("v2.3.42", form.Text);
                // Fields stay blank until LoadDefaults runs.
                Assert.Equal("", Ui.Num(form, "numCount").Text);
                Assert.Equal("", Ui.Get<TextBox>(form, "txtHomeMap").Text);
                Assert.False(Ui.Get<CheckBox>(form, "chkJobWarrior").Checked);
            }
        }

        [Fact]
        public void BlankNumberReadsZeroAndOutOfRangeIsRefused()
        {
            using (MainForm form = Ui.Form())
            {
                Ui.Call(form, "LoadDefaults");
                NumberBox live = Ui.Num(form, "numLiveCount");
                // A blank NumberBox reads as 0, and validation still accepts it for the live count
                // field.
                live.Text = "";
                Assert.Equal(0, live.Value);
                bool ok = false;
                Assert.Empty(Ui.Answer(() => ok = (bool)Ui.Call(form, "ValidateNumbers")));
                Assert.True(ok);

                // 301 is one above the count limit, so validation refuses it with a single box
                // naming the range 1 to 300.
                Ui.Num(form, "numCount").Text = "301";
                var texts = Ui.Answer(() => ok = (bool)Ui.Call(form, "ValidateNumbers"));
                Assert.False(ok);
                Assert.Equal(new[] { "假人数量 只能填 1 ~ 300 的数字。" }, texts);
            }
        }

        [Fact]
        public void SavedProfileLoadsBack()
        {
            // A unique temp file so runs never share a profile.
            string file = Path.Combine(Path.GetTempPath(), "profile_" + System.Guid.NewGuid().ToString("N") + ".ini");
            using (MainForm form = Ui.Form())
            {
                Ui.Call(form, "LoadDefaults");
                Ui.Num(form, "numCount").Value = 33;
                Ui.Get<TextBox>(form, "txtHomeMap").Text = "lttx";
                Ui.Get<CheckBox>(form, "chkSiege").Checked = false;
                Ui.Get<TextBox[][]>(form, "customSkills")[1][2].Text = "雷电术";
                Ui.Get<NumberBox[][]>(form, "customSkillLevels")[1][2].Value = 22;
                Ui.Get<string[]>(form, "extensionCalls")[3] = "狂暴之力.txt@开启";
                Ui.Get<int[]>(form, "extensionIntervals")[3] = 30;
                // The save dialog is given the file name and confirmed by Ui.Answer.
                Ui.Answer(() => Ui.Call(form, "SaveProfile"), DialogResult.OK, file);
            }
            Assert.True(File.Exists(file));
            // A new form loads the file, so each value checked must have gone through the profile,
            // including the skill, level and extension arrays.
            using (MainForm form = Ui.Form())
            {
                var texts = Ui.Answer(() => Ui.Call(form, "LoadProfile"), DialogResult.OK, file);
                Assert.Contains(texts, t => t.StartsWith("设置已读取"));
                Assert.Equal(33, Ui.Num(form, "numCount").Value);
                Assert.Equal("lttx", Ui.Get<TextBox>(form, "txtHomeMap").Text);
                Assert.False(Ui.Get<CheckBox>(form, "chkSiege").Checked);
                Assert.Equal("雷电术", Ui.Get<TextBox[][]>(form, "customSkills")[1][2].Text);
                Assert.Equal(22, Ui.Get<NumberBox[][]>(form, "customSkillLevels")[1][2].Value);
                Assert.Equal("狂暴之力.txt@开启", Ui.Get<string[]>(form, "extensionCalls")[3]);
                Assert.Equal(30, Ui.Get<int[]>(form, "extensionIntervals")[3]);
            }
        }
    }
}
