/*
 * Exercises MainForm's server-facing jobs on copies of the sample server: the environment report,
 * detection of player equipment, skills and level gear, backup and restore, the open-folder
 * actions, map validation and the running-server check. Each test that writes makes its own copy,
 * and message boxes are answered and collected through Ui.Answer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DummyConfiguratorV2;
using Xunit;

namespace DummyConfigurator.Tests
{
    public class ServerJobTests
    {
        [Fact]
        public void EnvironmentReportNamesTimersAndSetupKeys()
        {
            using (MainForm form = Ui.Form(Ui.CopyServer()))
            {
                // The report lists which script holds each timer label and the setup keys; a fresh
                // copy has no dummy folder yet.
                Ui.Call(form, "CheckDummyEnvironment");
                string report = Ui.Get<TextBox>(form, "txtEnvReport").Text;
                Assert.Contains("[@OnTimer5] -> 其他脚本", report);
                Assert.Contains("DummyJob=0", report);
                Assert.Contains("没有发现假人目录", report);
            }
        }

        [Fact]
        public void DetectionsFillEquipmentSkillsAndLevelGear()
        {
            string root = Ui.CopyServer();
            using (MainForm form = Ui.Form(root))
            {
                // Detection reads the sample server and fills the form's equipment boxes; indexes
                // 3 and 4 pick single slots of the per-job arrays.
                Ui.Call(form, "DetectPlayerEquipment", false);
                Assert.Equal("布衣(男)", Ui.Get<TextBox>(form, "txtClothes").Text);
                Assert.Equal("木剑", Ui.Get<TextBox>(form, "txtWeapon").Text);
                Assert.Equal("金项链", Ui.Get<TextBox[]>(form, "equipWizard")[3].Text);
                Assert.Equal("小手镯", Ui.Get<TextBox[]>(form, "equipTaoist")[4].Text);

                Ui.Call(form, "DetectPlayerSkillLevels", false);
                var skills = Ui.Get<TextBox[][]>(form, "customSkills");
                var levels = Ui.Get<NumberBox[][]>(form, "customSkillLevels");
                // Skills are paired with their levels slot by slot; rows 0 and 1 are two different
                // job rows.
                Assert.Equal(new[] { "基本剑术|1", "刺杀剑术|22", "烈火剑法|35" },
                    Enumerable.Range(0, 3).Select(i => skills[0][i].Text + "|" + levels[0][i].Value));
                Assert.Equal(new[] { "火球术|1", "雷电术|22", "魔法盾|35" },
                    Enumerable.Range(0, 3).Select(i => skills[1][i].Text + "|" + levels[1][i].Value));

                Ui.Call(form, "DetectPlayerLevelEquipment", false);
                string gear = Ui.Read(root, @"Mir200\Envir\QuestDiary\烽火假人\假人等级装备.txt");
                // Level gear is written as one block per level and job, guarded by flag [722] so
                // the item is given and worn once.
                Assert.Contains("CHECKLEVELEX = 22\nCHECKJOB Wizard\nCHECK [722] 0\n#ACT\nSET [722] 1\nGIVE 魔杖 1\nAutoTakeOnItem 魔杖 1", gear);
                Assert.Contains("CHECKLEVELEX = 35\nCHECKJOB Warr", gear);
                Assert.Contains("重盔甲(男)", gear);
                // Names carrying the (女) mark must not appear in the gear file.
                Assert.DoesNotContain("(女)", gear);
            }
        }

        [Fact]
        public void RestoreBringsBackBackedUpFiles()
        {
            string root = Ui.CopyServer();
            string qmanage = @"Mir200\Envir\MapQuest_Def\QManage.txt";
            string original = Ui.Read(root, qmanage);
            using (MainForm form = Ui.Form(root))
            {
                // BackupOnly must raise exactly one box, starting with the completion text.
                var texts = Ui.Answer(() => Ui.Call(form, "BackupOnly"));
                Assert.StartsWith("备份完成", texts.Single());
                Ui.Write(root, qmanage, "changed");
                // Restore asks for confirmation, answered Yes; the last box is the completion
                // message.
                texts = Ui.Answer(() => Ui.Call(form, "RestoreLatest"), DialogResult.Yes);
                Assert.Equal("还原完成。请重启 M2Server。", texts.Last());
            }
            Assert.Equal(original, Ui.Read(root, qmanage));
        }

        [Fact]
        public void OpenButtonsReachTheShell()
        {
            string bin = Path.Combine(Ui.Stubs, "bin");
            string path = Environment.GetEnvironmentVariable("PATH");
            // Puts stubs/bin first on PATH, only once, so programs there are found before any
            // others.
            if (!path.Split(Path.PathSeparator).Contains(bin)) Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            using (MainForm form = Ui.Form(Ui.CopyServer()))
            {
                Ui.Answer(() => Ui.Call(form, "BackupOnly"));
                // No message box means each open command started without error.
                Assert.Empty(Ui.Answer(() => Ui.Call(form, "OpenBackup")));
                Assert.Empty(Ui.Answer(() => Ui.Call(form, "OpenRunLog")));
            }
        }

        [Fact]
        public void BugLabelCopiesTheAddress()
        {
            using (MainForm form = Ui.Form())
            {
                // The status label must show the feedback address after copying.
                Ui.Answer(() => Ui.Call(form, "CopyBugMail"));
                Assert.Contains("feedback@dummy-tools.example", Ui.Get<Label>(form, "lblStatus").Text);
            }
        }

        [Fact]
        public void MapMissingFromMapInfoIsRefused()
        {
            using (MainForm form = Ui.Form(Ui.CopyServer()))
            {
                // The home map and the bracketed D024 entry pass; only nosuch is reported, as the
                // second map row.
                Ui.Get<TextBox>(form, "txtHomeMap").Text = "3";
                Ui.Get<TextBox[]>(form, "mapCode")[0].Text = "[D024 骷髅洞]";
                Ui.Get<TextBox[]>(form, "mapCode")[1].Text = "nosuch";
                bool ok = true;
                var texts = Ui.Answer(() => ok = (bool)Ui.Call(form, "ValidateMaps"));
                Assert.False(ok);
                Assert.Contains("\r\n下图等级2 nosuch\r\n", texts.Single());
                Assert.DoesNotContain("D024", texts.Single());
            }
        }

        [Fact]
        public void RunningServerOfTheTargetBlocksAndAnotherDoesNot()
        {
            string root = Ui.CopyServer();
            // A second server copy with a Mir2000 folder acts as an unrelated server.
            string other = Path.Combine(Ui.CopyServer(), "Mir2000");
            Directory.CreateDirectory(other);
            using (MainForm form = Ui.Form(root))
            {
                foreach (string dir in new[] { other, Path.Combine(root, "Mir200") })
                {
                    string exe = Path.Combine(dir, "M2Server");
                    // /bin/sleep copied as M2Server gives a process whose executable sits in that
                    // folder; it runs for 30 seconds.
                    File.Copy("/bin/sleep", exe);
                    using (Process p = Process.Start(new ProcessStartInfo(exe, "30") { UseShellExecute = false }))
                    {
                        try
                        {
                            bool ok = false;
                            var texts = Ui.Answer(() => ok = (bool)Ui.Call(form, "CheckGameServerClosed"));
                            // Only the process under the target's Mir200 blocks, and its message
                            // must name its PID.
                            Assert.Equal(dir == other, ok);
                            if (!ok) Assert.Contains("PID " + p.Id, texts.Single());
                        }
                        finally { p.Kill(); p.WaitForExit(); }
                    }
                }
            }
        }
    }
}
