/*
 * Checks the configurator's install and apply steps against copies of the sample server tree,
 * driving MainForm through the Ui reflection helpers. AppliedServer runs install and then apply
 * once with a fixed set of form values, and the class fixture shares that one tree with the two
 * tests that only read it. The other tests copy their own tree because they install again, edit
 * files or delete scripts. Defaults, Install and Apply are the common sequence: defaults are
 * loaded and a job ticked before install, and install runs before apply so the script files exist
 * to be rewritten.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using DummyConfiguratorV2;
using Xunit;

namespace DummyConfigurator.Tests
{
    /// <summary>A copy of stubs/MirServer on which install and apply have run with the values below.</summary>
    public sealed class AppliedServer
    {
        /// <summary>
        /// Root is assigned before the constructor body runs, so the form below opens on the fresh
        /// copy.
        /// </summary>
        public readonly string Root = Ui.CopyServer();

        public AppliedServer()
        {
            // The form is disposed once install and apply finish; the tests afterwards read only
            // the files written under Root.
            using (MainForm form = InstallTests.Defaults(Root))
            {
                // Each value here is checked later, for example numTimerClear 221 becomes the
                // [@OnTimer221] label in QManage and numMax 90 becomes CHECKLEVELEX < 90.
                Set(form, "numCount", 25); Set(form, "numInterval", 12); Set(form, "numStart", 45); Set(form, "numMax", 90);
                Set(form, "numHomeX", 100); Set(form, "numHomeY", 120); Set(form, "numTimerClear", 221); Set(form, "numClearTimer", 16); Set(form, "numAITimer", 6); Set(form, "numReturnTimer", 17);
                Set(form, "numPKReturnTimer", 70); Set(form, "numClearBagLimit", 18); Set(form, "numClearItemCount", 50);
                Set(form, "numSiegeChance", 7); Set(form, "numReturnChance", 40); Set(form, "numTownWalkChance", 12); Set(form, "numHuntChance", 9);
                Set(form, "numGuildChance", 4); Set(form, "numJoinChance", 5); Set(form, "numPKChance", 6);
                Set(form, "numGuildLevel", 50); Set(form, "numJoinLevel", 22); Set(form, "numPKLevel", 30); Set(form, "numAttack", 120);
                Ui.Get<TextBox>(form, "txtHomeMap").Text = "lttx";
                Ui.Get<TextBox>(form, "txtPKMap").Text = "tdm";
                Ui.Get<TextBox>(form, "txtClearItems").Text = "木剑|铁剑";
                Ui.Get<ComboBox>(form, "cmbPickup").SelectedIndex = 1;
                // Only the first two map rows are filled; row i gets level 10+20i, X 50+20i and Y
                // 60+20i, so row 1 is D717 at level 30 with position 70, 80, which the map script
                // and browse tests expect.
                string[] codes = { "D024", "D717" };
                for (int i = 0; i < 2; i++)
                {
                    Ui.Get<TextBox[]>(form, "mapCode")[i].Text = codes[i];
                    Ui.Get<NumberBox[]>(form, "mapLevel")[i].Value = 10 + 20 * i;
                    Ui.Get<NumberBox[]>(form, "mapX")[i].Value = 50 + 20 * i;
                    Ui.Get<NumberBox[]>(form, "mapY")[i].Value = 60 + 20 * i;
                }
                // Apply runs without a backup; Apply itself asserts that no message box appeared.
                InstallTests.Install(form);
                InstallTests.Apply(form, false);
            }
        }

        private static void Set(MainForm form, string field, int value) { Ui.Num(form, field).Value = value; }
    }

    /// <summary>
    /// The fixture tree is shared by every test here, so tests that use root only read it.
    /// </summary>
    public class InstallTests : IClassFixture<AppliedServer>
    {
        /// <summary>
        /// Relative to the server root and written with backslashes; Ui.Read swaps them for the
        /// platform separator.
        /// </summary>
        private const string Dummy = @"Mir200\Envir\QuestDiary\烽火假人\";
        /// <summary>
        /// Marker line that opens each hook block, so counting it shows how many blocks install put
        /// into a file.
        /// </summary>
        private const string Begin = "; 烽火假人 移植 BEGIN";
        /// <summary>
        /// The three server files install hooks into, in the same order as the expected counts {2,
        /// 1, 1}.
        /// </summary>
        private static readonly string[] Hooked = { @"Mir200\Envir\MapQuest_Def\QManage.txt", @"Mir200\Envir\Robot_def\RobotManage.txt", @"Mir200\Envir\Robot_def\AutoRunRobot.txt" };
        private readonly string root;

        public InstallTests(AppliedServer applied) { root = applied.Root; }

        /// <summary>
        /// LoadDefaults fills the blank form and the warrior job is ticked so at least one job is
        /// selected before Install runs.
        /// </summary>
        internal static MainForm Defaults(string root)
        {
            MainForm form = Ui.Form(root);
            Ui.Call(form, "LoadDefaults");
            Ui.Get<CheckBox>(form, "chkJobWarrior").Checked = true;
            return form;
        }

        internal static void Install(MainForm form)
        {
            // RunInstallScript finds powershell.exe as System32\... under the current folder.
            Environment.CurrentDirectory = Ui.Stubs;
            // The install log text is the assertion message, so a failed install shows the
            // script's output in the test result.
            Assert.True((bool)Ui.Call(form, "RunInstallScript"), Ui.Get<TextBox>(form, "txtLog").Text);
        }

        internal static void Apply(MainForm form, bool backup)
        {
            bool ok = false;
            // Ui.Answer returns the text of every message box raised during the call; requiring it
            // empty means apply finished without any box, and ok must still be true.
            Assert.Empty(Ui.Answer(() => ok = (bool)Ui.Call(form, "ApplySettings", backup)));
            Assert.True(ok);
        }

        /// <summary>
        /// Counts literal occurrences; Regex.Escape stops characters such as brackets or
        /// backslashes in part from acting as pattern syntax.
        /// </summary>
        private static int Count(string text, string part) { return Regex.Matches(text, Regex.Escape(part)).Count; }

        [Fact]
        public void InstallAndApplyWriteTheFormValues()
        {
            Assert.True(File.Exists(Path.Combine(root, (Dummy + "假人职业.txt").Replace('\\', Path.DirectorySeparatorChar))));
            // QManage gets two blocks and each robot file one; a second install must keep these
            // counts, as the repair test checks.
            Assert.Equal(new[] { 2, 1, 1 }, Hooked.Select(f => Count(Ui.Read(root, f), Begin)));

            string q = Ui.Read(root, Hooked[0]);
            // The clear timer number 221 names the label, and the block calls the bag-clear
            // routine only for dummies; \r? accepts either line ending.
            Assert.Matches(@"\[@OnTimer221\]\r?\n\{\r?\n#IF\r?\nISDUMMY\r?\n#ACT\r?\n#CALL \[\\烽火假人\\自定义功能\\假人清包.txt\] @假人清包", q);
            Assert.Contains("MOV G479 25", q);
            Assert.Contains("MAPMOVE lttx 100 120", q);
            Assert.Contains("MOVR P1 90 109", q);
            Assert.Contains("CHECKLEVELEX < 90", q);
            Assert.Contains("DUMMYLOGON lttx <$STR(P1)>", Ui.Read(root, Hooked[1]));
            Assert.Contains("#AutoRun NPC SEC 12 @假人系统触发", Ui.Read(root, Hooked[2]));

            string login = Ui.Read(root, Dummy + "假人登录.txt");
            foreach (string part in new[] { "CHANGELEVEL = 45", "Level=45 12", "SetOnTimer 210 6", "SetOnTimer 221 16", "MAPMOVE lttx 100 120",
                "#CALL [\\烽火假人\\假人职业.txt] @选择职业", "MOV D23 3\n#CALL [\\烽火假人\\假人行为.txt] @登录行为" })
                Assert.Contains(part, login);

            string control = Ui.Read(root, Dummy + "假人控制.txt");
            // Collects the number after every line starting with RANDOM, in file order; the values
            // follow the chance fields set in AppliedServer, with the siege value 7 appearing
            // twice and a fixed last entry.
            Assert.Equal("7 7 40 12 9 4 5 6 1000000", string.Join(" ", Regex.Matches(control, @"(?m)^RANDOM (\d+)").Cast<Match>().Select(m => m.Groups[1].Value)));
            // Guild level 50 is written as the strict check > 49, followed by the guild chance 4.
            Assert.Contains("CHECKLEVELEX > 49\nRANDOM 4", control);
            Assert.Contains("MAPMOVE tdm <$STR(P1)>", control);
            // The PK return timer 70 pairs with timer number 93, which comes from the defaults
            // since AppliedServer leaves numTimerPK unset.
            Assert.Contains("SetOnTimer 93 70", control);

            string map = Ui.Read(root, Dummy + @"自定义功能\假人地图.txt");
            // CRLF is normalised so the multi-line match passes whichever line ending the writer
            // used; map level 30 becomes > 29 the same way as the guild level.
            Assert.Contains("CHECKLEVELEX > 29\n#ACT\nMAPMOVE D717 70 80", map.Replace("\r\n", "\n"));
            string clear = Ui.Read(root, Dummy + @"自定义功能\假人清包.txt");
            Assert.Contains("NOT CHECKBAGSIZE 18", clear);
            Assert.Contains("TakeBagItem 木剑|铁剑 50 0 0 0 0 N1 0", clear);
            // !Setup.txt sits directly in Mir200, outside the dummy folder, so apply also edits
            // the server settings file.
            string setup = Ui.Read(root, @"Mir200\!Setup.txt");
            Assert.Contains("DummyHomeMap=lttx", setup);
            Assert.Contains("DummyWarrorAttackTime=120", setup);
        }

        [Fact]
        public void BrowseReadsTheAppliedSettingsBack()
        {
            // A new form on the same root starts blank, so every value checked here must come from
            // LoadFromTarget reading the applied files.
            using (MainForm form = Ui.Form(root))
            {
                Ui.Call(form, "LoadFromTarget");
                // The order of this list matches the expected array below; numTimerClear and
                // numAttack are not read back here.
                var values = new[] { "numCount", "numInterval", "numStart", "numMax", "numHomeX", "numHomeY", "numAITimer", "numClearTimer", "numReturnTimer", "numPKReturnTimer",
                    "numSiegeChance", "numReturnChance", "numTownWalkChance", "numHuntChance", "numGuildLevel", "numGuildChance",
                    "numJoinLevel", "numJoinChance", "numPKLevel", "numPKChance", "numClearBagLimit", "numClearItemCount" }
                    .Select(f => Ui.Num(form, f).Value);
                Assert.Equal(new[] { 25, 12, 45, 90, 100, 120, 6, 16, 17, 70, 7, 40, 12, 9, 50, 4, 22, 5, 30, 6, 18, 50 }, values);
                Assert.Equal("lttx", Ui.Get<TextBox>(form, "txtHomeMap").Text);
                Assert.Equal("tdm", Ui.Get<TextBox>(form, "txtPKMap").Text);
                Assert.Equal(1, Ui.Get<ComboBox>(form, "cmbPickup").SelectedIndex);
                // The first map row reads back as D717, the row written second, with its level 30
                // and position 70, 80.
                Assert.Equal("D717 30 70 80", Ui.Get<TextBox[]>(form, "mapCode")[0].Text + " " + Ui.Get<NumberBox[]>(form, "mapLevel")[0].Value
                    + " " + Ui.Get<NumberBox[]>(form, "mapX")[0].Value + " " + Ui.Get<NumberBox[]>(form, "mapY")[0].Value);
            }
        }

        [Fact]
        public void RepairReplacesHooksAndResetClearsBotConfigs()
        {
            // A private copy because this test installs three times and writes a bot config file.
            string own = Ui.CopyServer();
            string config = Path.Combine(own, "Mir200", "Envir", "QuestDiary", "烽火假人", "假人配置", "假人001.txt");
            using (MainForm form = Defaults(own))
            {
                Install(form);
                // A per-bot config file that only a reset install should remove.
                File.WriteAllText(config, "[Info]\nJob=0\nLevel=1\n");
                Ui.Get<CheckBox>(form, "chkResetConfig").Checked = false;
                // Reinstalling with reset off keeps the config and replaces the hook blocks
                // instead of adding more, so the counts stay 2, 1, 1.
                Install(form);
                Assert.True(File.Exists(config));
                Assert.Equal(new[] { 2, 1, 1 }, Hooked.Select(f => Count(Ui.Read(own, f), Begin)));
                Ui.Get<CheckBox>(form, "chkResetConfig").Checked = true;
                // With reset on, install deletes the bot config.
                Install(form);
                Assert.False(File.Exists(config));
            }
        }

        [Fact]
        public void InstallWithoutEnvirFails()
        {
            // A server root with Mir200 but no Envir, so install must stop, and the log must name
            // the missing folder and the script's exit code 1.
            string bare = Path.Combine(Path.GetTempPath(), "NoEnvir_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(bare, "Mir200"));
            using (MainForm form = Defaults(bare))
            {
                // Same working folder as Install, so the failure comes from the missing Envir and
                // not from the shell lookup.
                Environment.CurrentDirectory = Ui.Stubs;
                Assert.False((bool)Ui.Call(form, "RunInstallScript"));
                string log = Ui.Get<TextBox>(form, "txtLog").Text;
                Assert.Contains("目标服没有 Mir200\\Envir", log);
                Assert.Contains("安装脚本退出码：1", log);
            }
        }

        [Fact]
        public void ApplyOnlyBacksUpFirst()
        {
            string own = Ui.CopyServer();
            using (MainForm form = Defaults(own))
            {
                Install(form);
                // Both timer numbers and their intervals change, so the login and control scripts
                // must show the new pairs 220 7 and 94 65.
                Ui.Num(form, "numTimerAI").Value = 220; Ui.Num(form, "numAITimer").Value = 7;
                Ui.Num(form, "numTimerPK").Value = 94; Ui.Num(form, "numPKReturnTimer").Value = 65;
                Apply(form, true);
                Assert.Contains("SetOnTimer 220 7", Ui.Read(own, Dummy + "假人登录.txt"));
                Assert.Contains("SetOnTimer 94 65", Ui.Read(own, Dummy + "假人控制.txt"));
                // lastBackup holds the folder made by this apply; its QManage copy still has a
                // line from the sample server that the live file no longer contains.
                string backup = Ui.Get<string>(form, "lastBackup");
                string saved = File.ReadAllText(Path.Combine(backup, "Envir", "MapQuest_Def", "QManage.txt"), Ui.Gbk);
                Assert.Contains("MAPMOVE New33 330 331", saved);
                Assert.DoesNotContain("New33", Ui.Read(own, Hooked[0]));
            }
        }

        [Fact]
        public void TargetServerFunctionsGoIntoBehaviourScript()
        {
            string own = Ui.CopyServer();
            using (MainForm form = Defaults(own))
            {
                // Ten slots with only 3 and 9 set; slot 3 has no interval or chance, while slot 9
                // has interval 30, written as DELAYGOTO 30000, and chance 10.
                var calls = new string[10];
                var intervals = new int[10];
                var chances = new int[10];
                // A call starting with a backslash points into the script tree, while a bare file
                // name is copied from the server under a prefixed name, as the asserts below show.
                calls[3] = @"\自定义功能\假人充值.txt @开始充值";
                calls[9] = "狂暴之力.txt @开启";
                intervals[9] = 30;
                chances[9] = 10;
                using (var dialog = new ExtensionForm(calls, intervals, chances))
                {
                    Button save = dialog.Controls.OfType<Button>().Single(b => b.Text == "保存");
                    // OnClick is protected, so it is invoked by reflection to run the save handler
                    // without showing the dialog.
                    typeof(Button).GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(save, new object[] { EventArgs.Empty });
                    Assert.Equal(DialogResult.OK, dialog.DialogResult);
                    // The dialog's results are copied into the form's private fields that apply
                    // reads.
                    Ui.Set(form, "extensionCalls", dialog.Result);
                    Ui.Set(form, "extensionIntervals", dialog.Intervals);
                    Ui.Set(form, "extensionChances", dialog.Chances);
                }
                Install(form);
                // A login script without the control call gets the start block on apply.
                Ui.Write(own, Dummy + "假人登录.txt", Ui.Read(own, Dummy + "假人登录.txt").Replace("#CALL [\\烽火假人\\假人控制.txt] @一号控制-A\n", ""));
                Apply(form, false);
            }
            string behaviour = Ui.Read(own, Dummy + "假人行为.txt").Replace("\r\n", "\n");
            // Slot 3 is called once at login; slot 9 is started after its delay, and its own label
            // rechecks the chance and schedules itself again, so it keeps repeating.
            Assert.Contains("SET [222] 0\n#IF\nISDUMMY\n#ACT\n#CALL [\\自定义功能\\假人充值.txt] @开始充值\n#IF\nISDUMMY\nRANDOM 10\n#ACT\nDELAYGOTO 30000 @目标服功能9", behaviour);
            Assert.Contains("[@目标服功能9]\n{\n#IF\nISDUMMY\nRANDOM 10\n#ACT\n#CALL [\\烽火假人外部_狂暴之力.txt] @开启\nDELAYGOTO 30000 @目标服功能9", behaviour);
            string copied = Ui.Read(own, @"Mir200\Envir\QuestDiary\烽火假人外部_狂暴之力.txt");
            // The copied file keeps its TAKE line while MESSAGEBOX lines are dropped.
            Assert.Contains("TAKE 金币 10000", copied);
            Assert.DoesNotContain("MESSAGEBOX", copied);
            string login = Ui.Read(own, Dummy + "假人登录.txt");
            Assert.Contains("#CALL [\\烽火假人\\假人行为.txt] @登录行为", login);
            // The control call removed above is back after apply.
            Assert.Contains("#CALL [\\烽火假人\\假人控制.txt] @一号控制-A", login);
        }

        [Fact]
        public void EngineChangesJobNamesAndEquipCommand()
        {
            string own = Ui.CopyServer();
            using (MainForm form = Defaults(own))
            {
                Install(form);
                Ui.Get<TextBox>(form, "txtWeapon").Text = "木剑";
                Ui.Get<TextBox[][]>(form, "customSkills")[0][0].Text = "基本剑术";
                // Each row is engine name, job check, equip command and first pickup command,
                // split on |; only the first engine gets StartPickUp behind #ACT, the others a
                // level check against 0.
                string[] expected = { "996PC引擎|CHECKJOB Warr|AutoTakeOnItem 木剑 1|StartPickUp", "GOM引擎|CHECKJOB warrior|AutoTakeOnItem 木剑 1|CHECKLEVELEX < 0", "BLUE/LEG引擎|CHECKJOB warrior|\nTakeOnItem 木剑 1|CHECKLEVELEX < 0" };
                foreach (string row in expected)
                {
                    string[] parts = row.Split('|');
                    Ui.Call(form, "SelectEngine", parts[0]);
                    Apply(form, false);
                    Assert.Contains(parts[1], Ui.Read(own, Dummy + "假人技能.txt"));
                    Assert.Contains(parts[2], Ui.Read(own, Dummy + "假人登录.txt"));
                    string pickup = Ui.Read(own, Dummy + "假人拾取.txt");
                    Assert.Contains("[@自动拾取]\n{\n#IF\nISDUMMY\n" + (parts[3] == "StartPickUp" ? "#ACT\n" : "") + parts[3], pickup.Replace("\r\n", "\n"));
                }
            }
        }

        [Fact]
        public void DeleteRemovesBotScriptsAndKeepsPlayersSections()
        {
            string own = Ui.CopyServer();
            using (MainForm form = Defaults(own))
            {
                Install(form);
                Apply(form, false);
                // Delete asks for confirmation, answered Yes, and reports completion in a message
                // box.
                var texts = Ui.Answer(() => Ui.Call(form, "DeleteDummyScripts"), DialogResult.Yes);
                Assert.Contains(texts, t => t.StartsWith("删除完成"));
            }
            Assert.False(Directory.Exists(Path.Combine(own, "Mir200", "Envir", "QuestDiary", "烽火假人")));
            string q = Ui.Read(own, Hooked[0]).Replace("\r\n", "\n");
            // The dummy blocks are gone from QManage while the player sections checked below
            // remain.
            Assert.DoesNotContain("假人", q);
            Assert.DoesNotContain("DUMMY", q);
            Assert.Contains("[@Login]\n{\n#IF\n#ACT\nSENDMSG 6 欢迎来到测试服", q);
            Assert.Contains("[@OnTimer5]", q);
            // AutoRunRobot is left with only its own line.
            Assert.Equal("#AutoRun NPC SEC 3600 @每日公告", Ui.Read(own, Hooked[2]).Trim());
            Assert.Contains("[@PlayDie]", Ui.Read(own, @"Mir200\Envir\Market_Def\QFunction-0.txt"));
            // Exactly one backup folder is made before deletion.
            Assert.Single(Directory.GetDirectories(Path.Combine(own, "Mir200"), "_假人脚本删除备份_*"));
        }
    }
}
