/*
 * Installs, backs up and restores a set of game-server script files, and reads their current
 * values back into the form. RunInstallScript runs a PowerShell installer with the form's values
 * as arguments. It first unpacks an embedded zip to a temporary folder when the installer is not
 * beside the program. BackupTarget copies chosen files into a timestamped folder under Mir200,
 * which RestoreLatest and OpenBackup pick by sorting names. LoadFromTarget parses the target
 * scripts with regular expressions and fills the controls, using built-in defaults when a pattern
 * is not found. Script files are read and written as GBK, while the run log is appended as UTF-8.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DummyConfiguratorV2
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Code page 936 (GBK). It is shared by ReadAll/WriteAll and by the redirected PowerShell
        /// output, so the installer's text and the script files decode the same way.
        /// </summary>
        private static readonly Encoding Gbk = Encoding.GetEncoding(936);

        /// <summary>
        /// Returns true only when PowerShell exits with code 0. A missing script, a failed
        /// extraction or an exception returns false after logging, and the first two also show an
        /// error box.
        /// </summary>
        private bool RunInstallScript()
        {
            string payloadDir = packageRoot;
            string script = Path.Combine(payloadDir, "03_工具", "install.ps1");
            bool needCleanup = false;

            // EXE 是单文件发布，payload 资源里有完整工具包，释放到临时目录调用
            if (!File.Exists(script))
            {
                // needCleanup is set only here, so the finally block deletes only a folder this
                // method extracted, never packageRoot itself.
                try { payloadDir = ExtractEmbeddedPayload(); needCleanup = true; script = Path.Combine(payloadDir, "03_工具", "install.ps1"); }
                catch (Exception ex) { Log("释放内嵌安装包失败：" + ex.Message); MessageBox.Show(this, "安装包损坏，无法释放安装文件：\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); return false; }
            }
            if (!File.Exists(script)) { Log("找不到安装脚本：" + script); MessageBox.Show(this, "安装包不完整，缺少安装脚本：\r\n" + script, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); return false; }

            // The NumericUpDown values are decimals and are concatenated as text. Paths are
            // wrapped in quotes so a TargetRoot containing spaces stays one argument.
            string args = "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\" -ServerRoot \"" + TargetRoot + "\"" +
                          " -AITimer " + numTimerAI.Value + " -ClearTimer " + numTimerClear.Value + " -ReturnTimer " + numTimerReturn.Value +
                          " -PKTimer " + numTimerPK.Value + " -ExpTimer " + numTimerExp.Value +
                          " -DummyCount " + numCount.Value + " -LoginInterval " + numInterval.Value;
            // With the box unchecked the script is told to keep its existing dummy configuration;
            // with it checked no flag is passed.
            if (!chkResetConfig.Checked) args += " -SkipDummyConfigReset";

            Log("开始安装假人脚本...");
            // Lets the form repaint so the log line shows before the UI thread blocks in
            // WaitForExit.
            Application.DoEvents();

            try
            {
                var psi = new ProcessStartInfo();
                psi.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "WindowsPowerShell", "v1.0", "powershell.exe");
                psi.Arguments = args;
                psi.WorkingDirectory = payloadDir;
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.StandardOutputEncoding = Gbk;
                psi.StandardErrorEncoding = Gbk;
                psi.CreateNoWindow = true;
                using (var p = Process.Start(psi))
                {
                    // Both pipes are drained on background tasks before WaitForExit. If the child
                    // filled an unread pipe buffer it would block on write while this thread
                    // waited for it to exit.
                    var stdoutTask = Task.Factory.StartNew(() => p.StandardOutput.ReadToEnd());
                    var stderrTask = Task.Factory.StartNew(() => p.StandardError.ReadToEnd());
                    p.WaitForExit();
                    // The tasks finish once the process closes its streams, so Result returns the
                    // full output after the wait.
                    string stdout = stdoutTask.Result;
                    string stderr = stderrTask.Result;
                    if (!string.IsNullOrWhiteSpace(stdout)) Log(stdout.Trim());
                    if (!string.IsNullOrWhiteSpace(stderr)) Log("ERR: " + stderr.Trim());
                    Log("安装脚本退出码：" + p.ExitCode);
                    return p.ExitCode == 0;
                }
            }
            catch (Exception ex) { Log("执行安装脚本异常：" + ex.Message); return false; }
            finally { if (needCleanup) { try { Directory.Delete(payloadDir, true); } catch { } } }
        }

        /// <summary>
        /// Unpacks the embedded zip resource into a new folder named with a GUID, so repeated runs
        /// never collide, and returns that folder. The caller owns the folder and deletes it.
        /// </summary>
        private static string ExtractEmbeddedPayload()
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            var stream = asm.GetManifestResourceStream("FenghuoPayload.zip");
            if (stream == null) throw new InvalidOperationException("找不到内嵌安装包资源。");
            string tempDir = Path.Combine(Path.GetTempPath(), "FenghuoInstall_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            using (stream)
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    // Zip entry names use '/', so they are converted before combining with the
                    // temp path.
                    string entryPath = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                    string dest = Path.Combine(tempDir, entryPath);
                    // An entry with an empty Name is a directory record, such as "03_工具/".
                    if (entry.Name.Length == 0)
                    {
                        Directory.CreateDirectory(dest);
                    }
                    else
                    {
                        string dir = Path.GetDirectoryName(dest);
                        // Parent folders are created here as well, because archives may list files
                        // without separate directory entries.
                        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                        using (var es = entry.Open())
                        using (var fs = File.Create(dest))
                        {
                            es.CopyTo(fs);
                        }
                    }
                }
            }
            return tempDir;
        }

        /// <summary>
        /// The backup layout mirrors the target: Envir files keep their relative subfolders and the
        /// root files sit at the top. RestoreLatest depends on that layout when it copies the Envir
        /// subtree back. The stamp yyyyMMdd_HHmmss has fixed-width fields ordered from year to
        /// second, so an ordinal name sort is also a time sort. Sources that do not exist are
        /// skipped by CopyFile, so a backup can be partial.
        /// </summary>
        private string BackupTarget()
        {
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string backup = Path.Combine(Mir200, "_假人配置器备份_" + stamp);
            Directory.CreateDirectory(backup);
            CopyFile(QManage, Path.Combine(backup, "Envir", "MapQuest_Def", "QManage.txt"));
            CopyFile(RobotManage, Path.Combine(backup, "Envir", "Robot_def", "RobotManage.txt"));
            CopyFile(AutoRunRobot, Path.Combine(backup, "Envir", "Robot_def", "AutoRunRobot.txt"));
            CopyFile(QFunction, Path.Combine(backup, "Envir", "Market_Def", "QFunction-0.txt"));
            CopyFile(SetupFile, Path.Combine(backup, "!Setup.txt"));
            CopyFile(Path.Combine(Envir, "DummyNameList.txt"), Path.Combine(backup, "Envir", "DummyNameList.txt"));
            CopyFile(Path.Combine(Mir200, "DummyUser.ini"), Path.Combine(backup, "DummyUser.ini"));
            CopyFile(Path.Combine(Quest, "行会名称.txt"), Path.Combine(backup, "Envir", "QuestDiary", "行会名称.txt"));
            CopyDirectory(DummyDir, Path.Combine(backup, "烽火假人"));
            return backup;
        }

        private void BackupOnly()
        {
            if (!ValidateTarget(false)) return;
            // lastBackup is updated only after every copy succeeded; an exception leaves it
            // unchanged.
            try { lastBackup = BackupTarget(); Log("备份完成：" + lastBackup); MessageBox.Show(this, "备份完成：\r\n" + lastBackup, Text, MessageBoxButtons.OK, MessageBoxIcon.Information); }
            catch (Exception ex) { MessageBox.Show(this, "备份失败：\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private void RestoreLatest()
        {
            if (!ValidateTarget(false)) return;
            // Only folders whose names start with the backup prefix are considered, and only
            // directly under Mir200.
            string[] backups = Directory.GetDirectories(Mir200, "_假人配置器备份_*");
            if (backups.Length == 0) { MessageBox.Show(this, "没有找到配置器备份。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // Sorting ascending and then reversing puts the newest timestamp first.
            Array.Sort(backups); Array.Reverse(backups);
            string backup = backups[0];
            if (MessageBox.Show(this, "将还原最近备份：\r\n" + backup + "\r\n\r\n继续吗？", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            try
            {
                // Files are copied over the targets with overwrite. Files that exist in the target
                // but not in the backup are left in place, and nothing is deleted.
                CopyDirectory(Path.Combine(backup, "Envir"), Envir);
                CopyDirectory(Path.Combine(backup, "烽火假人"), DummyDir);
                CopyFile(Path.Combine(backup, "!Setup.txt"), SetupFile);
                CopyFile(Path.Combine(backup, "DummyUser.ini"), Path.Combine(Mir200, "DummyUser.ini"));
                Log("已还原：" + backup);
                MessageBox.Show(this, "还原完成。请重启 M2Server。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MessageBox.Show(this, "还原失败：\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Unlike RestoreLatest, no target validation runs first, so Directory.GetDirectories
        /// throws if Mir200 does not exist.
        /// </summary>
        private void OpenBackup()
        {
            string[] backups = Directory.GetDirectories(Mir200, "_假人配置器备份_*");
            if (backups.Length == 0) { MessageBox.Show(this, "还没有配置器备份。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            Array.Sort(backups); Array.Reverse(backups);
            Process.Start("explorer.exe", "\"" + backups[0] + "\"");
        }

        /// <summary>
        /// A missing source is not an error: the call does nothing. The destination folder is
        /// created on demand and an existing file is overwritten.
        /// </summary>
        private static void CopyFile(string src, string dst)
        {
            if (!File.Exists(src)) return;
            string dir = Path.GetDirectoryName(dst);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            File.Copy(src, dst, true);
        }

        /// <summary>
        /// Copies recursively, merging into dst and overwriting same-named files. A missing src
        /// returns quietly, the same way CopyFile does.
        /// </summary>
        private static void CopyDirectory(string src, string dst)
        {
            if (!Directory.Exists(src)) return;
            Directory.CreateDirectory(dst);
            foreach (string file in Directory.GetFiles(src))
                File.Copy(file, Path.Combine(dst, Path.GetFileName(file)), true);
            foreach (string dir in Directory.GetDirectories(src))
                CopyDirectory(dir, Path.Combine(dst, Path.GetFileName(dir)));
        }

        private static string ReadAll(string path)
        {
            return File.ReadAllText(path, Gbk);
        }

        private static void WriteAll(string path, string text)
        {
            File.WriteAllText(path, text, Gbk);
        }

        /// <summary>
        /// Replaces every line of the form "key = anything" with "key=value". For example, key
        /// DummyHomeX, value 330 and the line "DummyHomeX = 12" give "DummyHomeX=330". When no such
        /// line exists, the pair is inserted right after a "[Setup]" header line. If there is no
        /// header either, the text comes back unchanged.
        /// </summary>
        private static string SetIni(string text, string key, string value)
        {
            string pattern = "(?m)^" + Regex.Escape(key) + @"\s*=.*$";
            if (Regex.IsMatch(text, pattern)) return Regex.Replace(text, pattern, key + "=" + value);
            return Regex.Replace(text, @"(?m)^\[Setup\]\s*$", "[Setup]\r\n" + key + "=" + value);
        }

        /// <summary>
        /// Script slot numbers in display order. A slot's position here is its index into
        /// EquipLabels and into each job's equipment text boxes, so slot 4 maps to index 2 and slot
        /// 3 to index 3.
        /// </summary>
        private static int[] EquipSlots = { 0, 1, 4, 3, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 16 };
        /// <summary>
        /// Labels parallel to EquipSlots, with the same 15 entries in the same order.
        /// </summary>
        private static string[] EquipLabels = { "衣服", "武器", "头盔", "项链", "手镯左", "手镯右", "戒指左", "戒指右", "命符", "腰带", "靴子", "宝石", "斗笠", "军鼓", "盾牌" };

        /// <summary>
        /// Returns capture group 1 as an int. It falls back to def when the pattern does not match
        /// or the capture does not parse, for example when the number overflows int.
        /// </summary>
        private static int MatchInt(string text, string pattern, int def)
        {
            Match m = Regex.Match(text, pattern);
            int v;
            if (!m.Success || !int.TryParse(m.Groups[1].Value, out v)) return def;
            return v;
        }

        /// <summary>
        /// Picks the index-th line starting with "RANDOM n" (0-based, document order) and returns
        /// n. Out-of-range indexes and unparsable numbers give def.
        /// </summary>
        private static int ReadNthRandom(string text, int index, int def)
        {
            MatchCollection ms = Regex.Matches(text, @"(?m)^RANDOM\s+(\d+)");
            if (index < 0 || index >= ms.Count) return def;
            int v;
            if (!int.TryParse(ms[index].Groups[1].Value, out v)) return def;
            return v;
        }
        private static string[] EngineNames = {
            "GOM引擎",
            "翎风/GEE引擎",
            "新GOM引擎",
            "BLUE/LEG引擎",
            "996PC引擎",
            "ET引擎"
        };

        /// <summary>
        /// Every message is stamped with the local time and appended to the run log beside
        /// packageRoot. A failed file write is ignored, so logging never throws from here.
        /// </summary>
        private void Log(string message)
        {
            string line = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + message + "\r\n";
            try
            {
                string logPath = Path.Combine(packageRoot, "配置器运行日志.txt");
                File.AppendAllText(logPath, line, Encoding.UTF8);
            }
            catch { }
            // When the text box does not exist, the line goes only to the file.
            if (txtLog == null) return;
            // Calls from other threads post the same line to the UI thread; the file already has it.
            if (txtLog.InvokeRequired) { txtLog.BeginInvoke(new Action<string>(txtLog.AppendText), new object[] { line }); return; }
            txtLog.AppendText(line);
        }

        private void CopyBugMail()
        {
            // 把联系邮箱放进剪贴板，弹出提示
            try { Clipboard.SetText("feedback@dummy-tools.example"); } catch { }
            lblStatus.Text = "BUG 请提交至：feedback@dummy-tools.example（邮箱已复制）";
            try { MessageBox.Show(this, "BUG 请提交至：feedback@dummy-tools.example\r\n\r\n邮箱已复制到剪贴板。\r\n反馈时请带上：问题现象、配置器版本、目标服引擎，有截图更好。", "BUG 反馈", MessageBoxButtons.OK, MessageBoxIcon.Information); } catch { }
        }

        /// <summary>
        /// Uses the same log path as Log, so it opens the file that Log appends to.
        /// </summary>
        private void OpenRunLog()
        {
            string logPath = Path.Combine(packageRoot, "配置器运行日志.txt");
            if (!File.Exists(logPath)) { MessageBox.Show(this, "还没有运行日志。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            Process.Start("notepad.exe", "\"" + logPath + "\"");
        }

        /// <summary>
        /// Reads all six target files up front; a missing one throws from File.ReadAllText before
        /// any control changes. Each value comes from a regex over one file, with the trailing
        /// argument as the default when nothing matches.
        /// </summary>
        private void LoadFromTarget()
        {
            string login = ReadAll(LoginFile);
            string control = ReadAll(ControlFile);
            string quest = ReadAll(QManage);
            string robot = ReadAll(AutoRunRobot);
            string setup = ReadAll(SetupFile);
            string map = ReadAll(MapFile);

            numCount.Value = MatchInt(quest, @"(?m)^MOV\s+G479\s+(\d+)", 20);
            numInterval.Value = MatchInt(robot, @"SEC\s+(\d+)\s+@假人系统触发", 15);
            numStart.Value = MatchInt(login, @"(?m)^CHANGELEVEL\s*=\s*(\d+)", 1);
            // The maximum level is read from the experience timer block, where ApplySettings writes
            // it; the control script's "CHECKLEVELEX <" line is zeroed by every apply.
            numMax.Value = MatchInt(quest, @"(?ms)\[@OnTimer212\][\s\S]*?CHECKLEVELEX\s*<\s*(\d+)", 80);
            numMove.Value = MatchInt(setup, @"(?m)^DummyWarrorWalkTime\s*=\s*(\d+)", 500);
            numAttack.Value = MatchInt(setup, @"(?m)^DummyWarrorAttackTime\s*=\s*(\d+)", 100);
            numCast.Value = MatchInt(setup, @"(?m)^DummyWizardAttackTime\s*=\s*(\d+)", 300);
            numExp.Value = MatchInt(quest, @"(?ms)\[@OnTimer212\][\s\S]*?SETAUTOGETEXP 1 (\d+) 0", 0);
            int aiTimerId, clearTimerId, pkTimerId, returnTimerId, expTimerId;
            // Intervals are read under the timer ids that QManage uses now.
            GetQManageTimerIds(quest, out aiTimerId, out clearTimerId, out pkTimerId, out returnTimerId, out expTimerId);
            numAITimer.Value = MatchInt(login, @"(?m)^SetOnTimer\s+" + aiTimerId + @"\s+(\d+)", 5);
            numClearTimer.Value = MatchInt(login, @"(?m)^SetOnTimer\s+" + clearTimerId + @"\s+(\d+)", 15);
            numReturnTimer.Value = MatchInt(map, @"(?m)^SetOnTimer\s+" + returnTimerId + @"\s+(\d+)", 15);
            numPKReturnTimer.Value = MatchInt(control, @"(?m)^SetOnTimer\s+" + pkTimerId + @"\s+(\d+)", 60);
            // These indexes assume a fixed order of RANDOM lines in the control script: 0 siege, 2
            // return, 3 town walk, 4 hunt. Index 1 is not read here.
            numHuntChance.Value = ReadNthRandom(control, 4, 8);
            numSiegeChance.Value = ReadNthRandom(control, 0, 3);
            numReturnChance.Value = ReadNthRandom(control, 2, 60);
            numTownWalkChance.Value = ReadNthRandom(control, 3, 15);
            string clearPath = Path.Combine(DummyDir, "自定义功能", "假人清包.txt");
            if (File.Exists(clearPath))
            {
                string clear = ReadAll(clearPath);
                numClearBagLimit.Value = MatchInt(clear, @"(?m)^NOT CHECKBAGSIZE\s+(\d+)", 20);
                // The line must end exactly in "0 0 0 0 N1 0". The lazy item group stops before
                // the last count, so "TakeBagItem A B 5 0 0 0 0 N1 0" gives item "A B" and count
                // 5.
                Match clearItem = Regex.Match(clear, @"(?m)^TakeBagItem\s+(.+?)\s+(\d+)\s+0 0 0 0 N1 0$");
                if (clearItem.Success)
                {
                    txtClearItems.Text = clearItem.Groups[1].Value;
                    int itemCount;
                    if (int.TryParse(clearItem.Groups[2].Value, out itemCount)) numClearItemCount.Value = itemCount;
                }
            }
            txtHomeMap.Text = MatchStr(setup, @"(?m)^DummyHomeMap\s*=\s*(\S+)", "3");
            numHomeX.Value = MatchInt(setup, @"(?m)^DummyHomeX\s*=\s*(\d+)", 330);
            numHomeY.Value = MatchInt(setup, @"(?m)^DummyHomeY\s*=\s*(\d+)", 331);

            // Each match pairs a "CHECKLEVELEX > n" with the first RANDOM found within 250
            // characters. The first three matches fill the guild, join and PK settings in that
            // order. The script tests strictly greater, so n is shown as n+1: "> 34" means level
            // 35 and up.
            MatchCollection levels = Regex.Matches(control, @"(?ms)^CHECKLEVELEX\s*>\s*(\d+)[\s\S]{0,250}?RANDOM\s+(\d+)");
            int lv; int chance;
            if (levels.Count > 0)
            {
                if (int.TryParse(levels[0].Groups[1].Value, out lv)) numGuildLevel.Value = lv + 1;
                if (int.TryParse(levels[0].Groups[2].Value, out chance)) numGuildChance.Value = chance;
            }
            if (levels.Count > 1)
            {
                if (int.TryParse(levels[1].Groups[1].Value, out lv)) numJoinLevel.Value = lv + 1;
                if (int.TryParse(levels[1].Groups[2].Value, out chance)) numJoinChance.Value = chance;
            }
            if (levels.Count > 2)
            {
                if (int.TryParse(levels[2].Groups[1].Value, out lv)) numPKLevel.Value = lv + 1;
                if (int.TryParse(levels[2].Groups[2].Value, out chance)) numPKChance.Value = chance;
            }
            numGuildMin.Value = MatchInt(quest, @"(?m)^MOVR\s+G391\s+(\d+)\s+\d+", 2);
            numGuildMax.Value = MatchInt(quest, @"(?m)^MOVR\s+G391\s+\d+\s+(\d+)", 3);
            numMembers.Value = MatchInt(quest, @"(?m)^MOV\s+A92\s+(\d+)", 8);
            // Reads the first RANDOM within 100 characters after a "CHECKLEVELEX <" line, with a
            // default of 10.
            numUpgrade.Value = MatchInt(control, @"(?ms)^CHECKLEVELEX\s*<\s*\d+[\s\S]{0,100}?RANDOM\s+(\d+)", 10);

            txtPKMap.Text = MatchStr(control, @"(?m)^MAPMOVE\s+(\S+)\s+<\$STR\(P1\)>", "3");
            // The PK block counts as active when its level threshold is below 200. With no match,
            // the default 24 makes it active.
            chkActive.Checked = MatchInt(control, @"(?ms)土城 PK[\s\S]*?CHECKLEVELEX\s*>\s*(\d+)", 24) < 200;
            chkSiege.Checked = MatchInt(quest, @"(?m)^MOV\s+G471\s+(\d+)", 1) == 1;
            txtG471.Text = MatchInt(quest, @"(?m)^MOV\s+G471\s+(\d+)", 1).ToString();
            txtG478.Text = MatchInt(quest, @"(?m)^MOV\s+G478\s+(\d+)", 0).ToString();
            txtG479.Text = MatchInt(quest, @"(?m)^MOV\s+G479\s+(\d+)", 20).ToString();
            txtG391Min.Text = MatchInt(quest, @"(?m)^MOVR\s+G391\s+(\d+)\s+\d+", 2).ToString();
            txtG391Max.Text = MatchInt(quest, @"(?m)^MOVR\s+G391\s+\d+\s+(\d+)", 3).ToString();
            txtG417.Text = MatchInt(quest, @"(?m)^MOV\s+G417\s+(\d+)", 0).ToString();
            txtG364.Text = MatchInt(quest, @"(?m)^MOV\s+G364\s+(\d+)", 0).ToString();
            txtA92.Text = MatchInt(quest, @"(?m)^MOV\s+A92\s+(\d+)", 8).ToString();
            txtD21.Text = MatchInt(login, @"(?m)^MOV\s+D21\s+(\d+)", 0).ToString();
            // D22 is not parsed and is always shown as 0.
            txtD22.Text = "0";
            txtD23.Text = MatchInt(login, @"(?m)^MOV\s+D23\s+(\d+)", 3).ToString();

            // 解析装备脚本
            foreach (Match m in Regex.Matches(login, @"(?m)^.*?UseItem[sS](\d+)=([^\r\n]*)"))
            {
                int slot;
                if (int.TryParse(m.Groups[1].Value, out slot))
                {
                    // Drops a trailing whitespace-and-number, so "UseItems3=Item 1" shows "Item".
                    string item = Regex.Replace(m.Groups[2].Value, @"\s+\d+$", "").Trim();
                    SetEquip(slot, item);
                }
            }

            // 假人拾取文件：到假人目录找
            string pickPath = Path.Combine(DummyDir, "假人拾取.txt");
            string pickScript = File.Exists(pickPath) ? ReadAll(pickPath) : "";
            // The marker comments in the pickup file decide the mode. When that file is missing or
            // empty, a StartPickUp mention in the login script counts as auto pickup.
            bool autoPick = pickScript.IndexOf("; 自动拾取：开启", StringComparison.Ordinal) >= 0 || (pickScript.Length == 0 && login.IndexOf("StartPickUp", StringComparison.OrdinalIgnoreCase) >= 0);
            bool walkPick = pickScript.IndexOf("; 走路拾取：开启", StringComparison.Ordinal) >= 0;
            bool autoExtend = Regex.IsMatch(login, @"(?m)^AddTextListEx[^\r\n]*AutoPickUpItem=1");
            // Both flags give mode 2, auto only gives 0 and walk only gives 1. Neither, with an
            // AutoPickUpItem=1 list entry, gives 0, and anything else gives 3.
            int mode = autoPick && walkPick ? 2 : autoPick ? 0 : walkPick ? 1 : autoExtend ? 0 : 3;
            if (cmbPickup != null) cmbPickup.SelectedIndex = mode;

            // Pairs each level check with the first MAPMOVE within 200 characters; its map code
            // and X/Y become one rule.
            var mapMatches = Regex.Matches(map, @"(?ms)CHECKLEVELEX\s*>\s*(\d+)[\s\S]{0,200}?MAPMOVE\s+(\S+)\s+(\d+)\s+(\d+)");
            var rules = new List<MapRule>();
            foreach (Match m in mapMatches)
            {
                int level;
                if (!int.TryParse(m.Groups[1].Value, out level)) continue;
                // A coordinate that fails to parse becomes 0, because TryParse sets its out value
                // to 0 on failure.
                int x; int.TryParse(m.Groups[3].Value, out x);
                int y; int.TryParse(m.Groups[4].Value, out y);
                // The level is stored as n+1 for the same strict "greater than" reason as the
                // guild levels.
                rules.Add(new MapRule("", level + 1, m.Groups[2].Value, x, y));
            }
            rules = rules.OrderBy(r => r.Level).ToList();
            // Only the first ten rules, lowest level first, are written into the rows. Rows past
            // the rule count keep their previous values.
            for (int i = 0; i < 10 && i < rules.Count; i++)
            {
                mapLevel[i].Value = rules[i].Level;
                mapCode[i].Text = rules[i].Map;
                mapX[i].Value = rules[i].X;
                mapY[i].Value = rules[i].Y;
            }
        }

        /// <summary>
        /// Slots not listed in EquipSlots are ignored. The same item text goes into the matching
        /// field for each of the three jobs. EquipFields may return null or a shorter array, and
        /// such jobs are skipped.
        /// </summary>
        private void SetEquip(int slot, string item)
        {
            int index = Array.IndexOf(EquipSlots, slot);
            if (index < 0) return;
            // For slot 0 only, the "(女)" variant of a name is shown as the "(男)" variant. A null
            // item becomes an empty string.
            string shownItem = slot == 0 ? (item ?? "").Replace("(女)", "(男)") : item ?? "";
            for (int job = 0; job < 3; job++)
            {
                TextBox[] fields = EquipFields(job);
                if (fields != null && index < fields.Length) fields[index].Text = shownItem;
            }
        }

        /// <summary>
        /// The string counterpart of MatchInt: group 1, trimmed, or def when the pattern does not
        /// match.
        /// </summary>
        private static string MatchStr(string text, string pattern, string def)
        {
            var m = Regex.Match(text, pattern);
            if (!m.Success) return def;
            return m.Groups[1].Value.Trim();
        }
    }
}
