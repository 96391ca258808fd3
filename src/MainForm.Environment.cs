/*
 * Reads the target server's player scripts and account files to configure and maintain the dummy
 * players. Two detectors scan every `#IF` … `#ACT` block in the player script candidates plus
 * QFunction and QManage. One fills the per-job custom skill controls; the other writes a
 * level-equipment script into DummyDir. The environment report, the script deletion and the
 * name/account upkeep all share the target paths (QManage, RobotManage, AutoRunRobot, QFunction,
 * Envir, Mir200) and the Gbk encoding. After deletion, CheckDummyEnvironment runs again so the
 * report shows the changed files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace DummyConfiguratorV2 {
    public sealed partial class MainForm : Form {
        /// <summary>
        /// Fills customSkills and customSkillLevels from the skills that player scripts grant at a
        /// given level. When show is true, the per-job counts are also shown in a dialog; they are
        /// always logged.
        /// </summary>
        void DetectPlayerSkillLevels(bool show) {
            if (!ValidateTarget(false)) return;

            List<string> sources = GetPlayerScriptCandidates();
            // QFunction and QManage are added only if they exist and are not already listed,
            // compared case-insensitively, so no file is scanned twice.
            if (File.Exists(QFunction) && !sources.Contains(QFunction, StringComparer.OrdinalIgnoreCase)) sources.Add(QFunction);
            if (File.Exists(QManage) && !sources.Contains(QManage, StringComparer.OrdinalIgnoreCase)) sources.Add(QManage);

            // Holds one list per job index 0..2, in the same order as the three counts in the
            // report. Each entry is "level|skill"; an exact duplicate string is stored only once.
            List<string>[] found = new List<string>[3];
            for (int i = 0; i < 3; i++) found[i] = new List<string>();

            foreach (string path in sources) {
                if (!File.Exists(path)) continue;
                string[] lines = File.ReadAllLines(path, Gbk);
                for (int index = 0; index < lines.Length; index++) {
                    // Only a line that is exactly `#IF` after trimming starts a block; `#IF`
                    // followed by other text on the same line is not treated as a block start
                    // here.
                    if (!lines[index].Trim().Equals("#IF", StringComparison.OrdinalIgnoreCase)) continue;

                    int act = -1;
                    // Looks for the matching `#ACT`. Reaching another `#IF` or a `[@` label first
                    // means the block has no action part, so it is skipped.
                    for (int j = index + 1; j < lines.Length; j++) {
                        string tt = lines[j].Trim();
                        if (tt.Equals("#ACT", StringComparison.OrdinalIgnoreCase)) { act = j; break; }
                        if (tt.StartsWith("#IF", StringComparison.OrdinalIgnoreCase) || tt.StartsWith("[@")) break;
                    }
                    if (act < 0) continue;

                    StringBuilder condition = new StringBuilder();
                    for (int j = index + 1; j < act; j++) condition.AppendLine(lines[j]);
                    string conditionText = condition.ToString();
                    // Blocks whose condition already mentions ISDUMMY are skipped.
                    if (conditionText.IndexOf("ISDUMMY", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                    // A negative job code is treated as "no job restriction", so the skills go to
                    // all three job lists.
                    int jobCode = GetJobCode(conditionText);
                    bool anyJob = jobCode < 0;
                    int skillLevel = 1;
                    // The level comes from GetExactLevel when it returns a non-negative value.
                    // Otherwise a block with some other level condition is skipped, unless
                    // IsNewHumanCondition accepts it. A block with no level condition at all is
                    // recorded at level 1.
                    int exactLevel = GetExactLevel(conditionText);
                    if (exactLevel >= 0) skillLevel = exactLevel;
                    else if (!IsNewHumanCondition(conditionText) && HasLevelCondition(conditionText)) continue;

                    // The action part runs until the next `#IF`, `#ELSEACT`, `[@` label or a lone
                    // `}`. Lines under `#ELSEACT` are therefore never read as granted skills.
                    for (int j = act + 1; j < lines.Length; j++) {
                        string tt = lines[j].Trim();
                        if (tt.StartsWith("#IF", StringComparison.OrdinalIgnoreCase) ||
                            tt.StartsWith("#ELSEACT", StringComparison.OrdinalIgnoreCase) ||
                            tt.StartsWith("[@") || tt == "}") break;
                        int semi = tt.IndexOf(';');
                        // Text from the first ';' onward is dropped before matching.
                        if (semi >= 0) tt = tt.Substring(0, semi).Trim();

                        // The lazy group takes everything between the command and the trailing
                        // number. For example, "ADDSKILL Fire Ball 3" yields "Fire Ball", and the
                        // number itself is not used.
                        Match m = Regex.Match(tt, @"(?i)^(?:ADDSKILL|ADDSKILLEX)\s+(.+?)\s+\d+\s*$");
                        if (!m.Success) continue;

                        string skill = m.Groups[1].Value.Trim();
                        // Skill names containing '$', '<' or '>' are skipped.
                        if (skill.Contains("$") || skill.Contains("<") || skill.Contains(">")) continue;
                        string entry = skillLevel + "|" + skill;

                        if (anyJob) {
                            for (int job = 0; job < 3; job++) if (!found[job].Contains(entry)) found[job].Add(entry);
                        } else {
                            if (!found[jobCode].Contains(entry)) found[jobCode].Add(entry);
                        }
                    }
                }
            }

            int[] applied = new int[3];
            for (int job = 0; job < 3; job++) {
                // Entries are sorted by their numeric level prefix. OrderBy is stable, so skills
                // with the same level keep the order in which they were found.
                List<string> ordered = found[job].OrderBy(x => int.Parse(x.Split('|')[0])).ToList();
                // Only as many entries are applied as there are controls for that job; any extra
                // skills are left out.
                for (int i = 0; i < customSkills[job].Length && i < ordered.Count; i++) {
                    string[] parts = ordered[i].Split(new[] { '|' }, 2);
                    int level;
                    int.TryParse(parts[0], out level);
                    customSkills[job][i].Text = parts[1];
                    // A level that is below 1, or that fails to parse, is written as 1.
                    customSkillLevels[job][i].Value = level < 1 ? 1 : level;
                    applied[job]++;
                }
            }

            string text = "玩家等级技能检测结果：\r\n\r\n战士 " + applied[0] + " 个\r\n法师 " + applied[1] +
                          " 个\r\n道士 " + applied[2] + " 个\r\n\r\n已填入自定义技能和学习等级。";
            Log(text);
            if (show) MessageBox.Show(this, text, Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        void DetectPlayerLevelEquipment() { DetectPlayerLevelEquipment(true); }
        /// <summary>
        /// Turns "reach level N, receive equipment" player blocks into a dummy-only script file.
        /// Each distinct level/job pair becomes one rule, guarded by flag 700+N.
        /// </summary>
        void DetectPlayerLevelEquipment(bool show) {
            if (!ValidateTarget(false)) return;

            List<string> sources = new List<string>();
            sources.AddRange(GetPlayerScriptCandidates());
            if (File.Exists(QFunction) && !sources.Contains(QFunction, StringComparer.OrdinalIgnoreCase)) sources.Add(QFunction);
            if (File.Exists(QManage) && !sources.Contains(QManage, StringComparer.OrdinalIgnoreCase)) sources.Add(QManage);

            // Keys have the form "level|jobCode", for example "35|1". Each value collects GIVE and
            // AutoTakeOnItem lines from every matching block with that key.
            Dictionary<string, List<string>> groups = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            foreach (string path in sources) {
                if (!File.Exists(path)) continue;
                string[] lines = File.ReadAllLines(path, Gbk);
                for (int index = 0; index < lines.Length; index++) {
                    if (!lines[index].Trim().Equals("#IF", StringComparison.OrdinalIgnoreCase)) continue;

                    int act = -1;
                    for (int j = index + 1; j < lines.Length; j++) {
                        string tt = lines[j].Trim();
                        if (tt.Equals("#ACT", StringComparison.OrdinalIgnoreCase)) { act = j; break; }
                        if (tt.StartsWith("#IF", StringComparison.OrdinalIgnoreCase) || tt.StartsWith("[@")) break;
                    }
                    if (act < 0) continue;

                    StringBuilder condition = new StringBuilder();
                    for (int j = index + 1; j < act; j++) condition.AppendLine(lines[j]);
                    string conditionText = condition.ToString();
                    if (conditionText.IndexOf("ISDUMMY", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                    int level = GetExactLevel(conditionText);
                    // Only exact levels from 1 to 99 are kept. Blocks with a female condition, and
                    // blocks with no specific job, are skipped.
                    if (level < 1 || level > 99) continue;
                    if (IsFemaleCondition(conditionText)) continue;

                    int jobCode = GetJobCode(conditionText);
                    if (jobCode < 0) continue;
                    string key = level + "|" + jobCode;
                    // The key is registered before the action lines are read. A block that yields
                    // no items therefore still creates an empty group, which is dropped later at
                    // the item count check.
                    if (!groups.ContainsKey(key)) groups[key] = new List<string>();
                    // Collects the lines for this block only; being case-insensitive, it removes
                    // repeated items within the block.
                    HashSet<string> existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    for (int j = act + 1; j < lines.Length; j++) {
                        string tt = lines[j].Trim();
                        if (tt.StartsWith("#IF", StringComparison.OrdinalIgnoreCase) ||
                            tt.StartsWith("#ELSEACT", StringComparison.OrdinalIgnoreCase) ||
                            tt.StartsWith("[@") || tt == "}") break;
                        int semi = tt.IndexOf(';');
                        if (semi >= 0) tt = tt.Substring(0, semi).Trim();

                        // Direct equip commands already carry a slot number. For example,
                        // "TakeOnItem Sword 1" becomes "GIVE Sword 1" plus "AutoTakeOnItem Sword
                        // 1". A line with an item name containing any of the four excluded
                        // substrings is consumed without output.
                        Match autoEquip = Regex.Match(tt, @"(?i)^(?:AutoTakeOnItem|TakeOnItem|TakeOn|EquipItem)\s+(.+?)\s+(\d+)\s*$");
                        if (autoEquip.Success) {
                            string itemName = autoEquip.Groups[1].Value.Trim();
                            if (!itemName.Contains("药") && !itemName.Contains("雪霜") && !itemName.Contains("魔血石") && !itemName.Contains("苹果")) {
                                int directSlot;
                                if (int.TryParse(autoEquip.Groups[2].Value, out directSlot)) {
                                    existing.Add("GIVE " + itemName + " 1");
                                    existing.Add("AutoTakeOnItem " + itemName + " " + directSlot);
                                }
                            }
                            continue;
                        }

                        // A plain give of exactly one item is kept when no excluded substring
                        // appears. The slot comes from GuessEquipSlot, and a negative slot means
                        // only the GIVE line is written.
                        Match give = Regex.Match(tt, @"(?i)^(?:give|giveitem)\s+(.+?)\s+1\s*$");
                        if (!give.Success) continue;
                        string item = give.Groups[1].Value.Trim();
                        if (item.Contains("药") || item.Contains("雪霜") || item.Contains("魔血石") || item.Contains("苹果")) continue;
                        int slot = GuessEquipSlot(item);
                        existing.Add("GIVE " + item + " 1");
                        if (slot >= 0) existing.Add("AutoTakeOnItem " + item + " " + slot);
                    }

                    foreach (string entry in existing) groups[key].Add(entry);
                }
            }

            // Returns early with a dialog (only when show is true) and writes no file.
            if (groups.Count == 0) {
                if (show) MessageBox.Show(this, "目标服没有检测到“等级 = N 送装备”的脚本。", Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("[@假人等级装备]");
            sb.AppendLine("{");
            int count = 0;
            // Rules are emitted in ascending level, then ascending job code, so lower-level rules
            // appear first in the generated block.
            foreach (string key in groups.Keys.OrderBy(k => int.Parse(k.Split('|')[0])).ThenBy(k => int.Parse(k.Split('|')[1]))) {
                string[] parts = key.Split('|');
                int trigger = int.Parse(parts[0]);
                int job = int.Parse(parts[1]);
                // The flag number is 700 plus the level; level 35 uses flag [735]. Each rule
                // checks that its flag is 0 and sets it to 1, so it fires once per dummy.
                int flag = 700 + trigger;
                if (flag > 999) continue;
                // Duplicates that came from different source blocks with the same key are removed
                // here, ignoring case.
                var items = groups[key].Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (items.Count == 0) continue;
                sb.AppendLine("#IF");
                sb.AppendLine("ISDUMMY");
                sb.AppendLine("CHECKLEVELEX = " + trigger);
                sb.AppendLine("CHECKJOB " + JobCheckName(job));
                sb.AppendLine("CHECK [" + flag + "] 0");
                sb.AppendLine("#ACT");
                sb.AppendLine("SET [" + flag + "] 1");
                foreach (string item in items) sb.AppendLine(item);
                // BREAK ends the label after the first rule that fires.
                sb.AppendLine("BREAK");
                count++;
            }
            sb.AppendLine("}");
            if (count == 0) {
                if (show) MessageBox.Show(this, "没有生成有效的等级装备规则。", Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            // Evaluated before DummyDir is created, so the message can tell whether the dummy
            // files were already in place.
            bool installed = Directory.Exists(DummyDir) && File.Exists(ControlFile);
            if (!Directory.Exists(DummyDir)) Directory.CreateDirectory(DummyDir);
            string outPath = Path.Combine(DummyDir, "假人等级装备.txt");
            WriteAll(outPath, sb.ToString());
            // The control file header is refreshed only when that file already exists.
            if (File.Exists(ControlFile)) RefreshControlHeader();

            string msg = "检测完成，已生成 " + count + " 条规则。" +
                         (installed ? "安装/应用后生效。" : "安装/应用假人后自动生效。");
            Log(msg);
            if (show) MessageBox.Show(this, msg, Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// Builds the environment report in txtEnvReport: the dummy directories with missing
        /// required entries, the hook checks for the script files, the Dummy* lines from !Setup,
        /// and the name count. Any exception replaces the report with the full exception text.
        /// </summary>
        void CheckDummyEnvironment() {
            if (!ValidateTarget(false)) return;
            try {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("目标服：" + TargetRoot);
                sb.AppendLine("检测时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine();

                List<string> dirs = FindDummyDirectories();
                sb.AppendLine("【假人目录 / 脚本】");
                if (dirs.Count == 0) sb.AppendLine("  没有发现假人目录");
                else foreach (string dir in dirs) {
                    sb.AppendLine("  " + RelativeMir(dir));
                    // Per-directory try, so one unreadable directory adds a failure line and the
                    // remaining directories are still reported.
                    try {
                        int files = Directory.GetFiles(dir, "*.txt", SearchOption.AllDirectories).Length;
                        sb.AppendLine("    文件数：" + files);
                        string[] required = {
                            "假人登录.txt","假人控制.txt","自定义功能\\假人地图.txt","自定义功能\\假人清包.txt","假人穿戴\\穿戴列表"
                        };
                        foreach (string rel in required) {
                            string p = Path.Combine(dir, rel);
                            // Only the entry ending in 穿戴列表 is checked as a directory; the other
                            // entries are checked as files.
                            bool has = rel.EndsWith("穿戴列表", StringComparison.Ordinal) ? Directory.Exists(p) : File.Exists(p);
                            if (!has) sb.AppendLine("    缺少：" + rel);
                        }
                    } catch (Exception ex) { sb.AppendLine("    读取失败：" + ex.Message); }
                }

                sb.AppendLine();
                AppendFileReport(sb, "QManage.txt", QManage, new[] { "DUMMYLOGON", "OnTimer" });
                AppendTimerReport(sb);
                sb.AppendLine();
                AppendFileReport(sb, "Robot_def\\RobotManage.txt", RobotManage, new[] { "DUMMYLOGON", "G478", "G479" });
                AppendFileReport(sb, "Robot_def\\AutoRunRobot.txt", AutoRunRobot, new[] { "#AutoRun" });
                AppendFileReport(sb, "Market_Def\\QFunction-0.txt", QFunction, new[] { "PickUpItemEX", "Struck", "PlayDie" });

                sb.AppendLine();
                sb.AppendLine("【!Setup 假人参数】");
                if (File.Exists(SetupFile)) {
                    string[] lines = File.ReadAllLines(SetupFile, Gbk);
                    // Only lines of SetupFile whose first non-blank text starts with "Dummy" (any
                    // case) are copied into the report.
                    foreach (string line in lines) if (line.TrimStart().StartsWith("Dummy", StringComparison.OrdinalIgnoreCase)) sb.AppendLine("  " + line.Trim());
                } else {
                    sb.AppendLine("  !Setup.txt 不存在");
                }

                sb.AppendLine();
                sb.AppendLine("【名单】");
                string nameList = Path.Combine(Envir, "DummyNameList.txt");
                sb.AppendLine("  DummyNameList.txt：" + (File.Exists(nameList) ? ReadNameList(nameList).Count + " 个名字" : "不存在"));

                txtEnvReport.Text = sb.ToString();
                // The caret is put at the start so the report is shown from its top.
                txtEnvReport.SelectionStart = 0;
                txtEnvReport.SelectionLength = 0;
                Log("环境检测完成，发现 " + dirs.Count + " 个假人目录。");
            } catch (Exception ex) {
                txtEnvReport.Text = "检测失败：" + ex.ToString();
                Log("环境检测失败：" + ex.Message);
                MessageBox.Show(this, "检测失败：\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        static string RemoveDummyBlocks(string text) {
            // Line endings are normalized to "\n" before splitting. Output is rebuilt with
            // AppendLine and ends with exactly one "\r\n" after the trailing whitespace is
            // trimmed.
            string[] lines = (text ?? "").Replace("\r\n","\n").Split('\n');
            StringBuilder sb = new StringBuilder();
            for (int index = 0; index < lines.Length; index++) {
                string line = lines[index];
                string trimmed = line.Trim();
                if (trimmed.IndexOf("烽火假人 移植 BEGIN", StringComparison.Ordinal) >= 0 ||
                    trimmed.IndexOf("烽火假人 移植 BEGIN", StringComparison.Ordinal) >= 0 ||
                    trimmed.IndexOf("烽火假人 移植 END", StringComparison.Ordinal) >= 0 ||
                    trimmed.IndexOf("烽火假人 移植 END", StringComparison.Ordinal) >= 0) { continue; }

                // A label section runs until the next line starting with "[@". It is removed only
                // if the label matches "[@OnTimerN]" or contains 假人/DUMMY, and its body also
                // passes HasDummyWord. Otherwise only the label line is kept here, and the body
                // lines are judged on their own.
                if (trimmed.StartsWith("[@")) {
                    int end = index + 1;
                    while (end < lines.Length && !lines[end].TrimStart().StartsWith("[@")) end++;
                    string block = string.Join("\n", lines.Skip(index).Take(end - index).ToArray());
                    bool timerLabel = Regex.IsMatch(trimmed, @"^\[@OnTimer\d+\]$");
                    bool labelText = trimmed.IndexOf("假人", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                     trimmed.IndexOf("DUMMY", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Setting index to end-1 lets the loop increment land on the next label line.
                    if ((timerLabel || labelText) && HasDummyWord(block)) { index = end - 1; continue; }
                    sb.AppendLine(line); continue;
                }

                if (trimmed == "#IF" || trimmed == "#ELSEACT") {
                    int end = index + 1;
                    while (end < lines.Length && !lines[end].TrimStart().StartsWith("#IF") && !lines[end].TrimStart().StartsWith("[@")) end++;
                    string block = string.Join("\n", lines.Skip(index).Take(end - index).ToArray());
                    if (HasDummyWord(block)) { index = end - 1; continue; }
                    sb.AppendLine(line); continue;
                }

                if (HasDummyWord(trimmed)) continue;
                sb.AppendLine(line);
            }
            return sb.ToString().TrimEnd() + "\r\n";
        }

        /// <summary>
        /// Deletes the detected dummy directories and strips dummy blocks from the four hook files.
        /// It runs only after the game server is confirmed closed and the user answers Yes; No is
        /// the default button.
        /// </summary>
        void DeleteDummyScripts() {
            if (!ValidateTarget(false)) return;
            if (!CheckGameServerClosed()) return;
            DialogResult answer = MessageBox.Show(this,
                "将删除目标服里检测到的假人目录和挂接块。\r\n\r\n会先自动备份到 Mir200\\_假人脚本删除备份_时间。\r\n\r\n确定继续吗？",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (answer != DialogResult.Yes) return;

            try {
                // The backup folder name includes the current time to the second, so repeated runs
                // write to separate folders.
                string backup = Path.Combine(Mir200, "_假人脚本删除备份_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                Directory.CreateDirectory(backup);
                // Everything is copied into the backup before any file is rewritten or directory
                // removed. An exception at this stage reaches the outer catch before anything is
                // changed.
                CopyFile(QManage, Path.Combine(backup, "QManage.txt"));
                CopyFile(RobotManage, Path.Combine(backup, "RobotManage.txt"));
                CopyFile(AutoRunRobot, Path.Combine(backup, "AutoRunRobot.txt"));
                CopyFile(QFunction, Path.Combine(backup, "QFunction-0.txt"));

                List<string> dirs = FindDummyDirectories();
                foreach (string dir in dirs) CopyDirectory(dir, Path.Combine(backup, "dummy", Path.GetFileName(dir)));

                if (File.Exists(QManage)) WriteAll(QManage, RemoveDummyBlocks(ReadAll(QManage)));
                if (File.Exists(RobotManage)) WriteAll(RobotManage, RemoveDummyBlocks(ReadAll(RobotManage)));
                if (File.Exists(AutoRunRobot)) WriteAll(AutoRunRobot, RemoveDummyBlocks(ReadAll(AutoRunRobot)));
                if (File.Exists(QFunction)) WriteAll(QFunction, RemoveDummyBlocks(ReadAll(QFunction)));
                // Each directory is deleted separately; a failure is logged and the remaining
                // directories are still processed.
                foreach (string dir in dirs) {
                    try { Directory.Delete(dir, true); }
                    catch (Exception ex) { Log("删除目录失败 " + dir + "：" + ex.Message); }
                }

                Log("已删除假人脚本，备份：" + backup);
                MessageBox.Show(this, "删除完成。\r\n\r\n备份目录：\r\n" + backup, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Rebuilds the environment report so it reflects the state after deletion.
                CheckDummyEnvironment();
            } catch (Exception ex) {
                Log("删除假人脚本失败：" + ex.Message);
                MessageBox.Show(this, "删除失败：\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Wraps EnsureDummyFiles, showing any failure in lblNameInfo and the log, plus a dialog
        /// when show is true.
        /// </summary>
        void CheckNames(bool show) {
            if (!ValidateTarget(false)) return;
            try { EnsureDummyFiles(show); }
            catch (Exception ex) {
                lblNameInfo.Text = "检查失败：" + ex.Message;
                Log("检查名单/账号失败：" + ex.Message);
                if (show) MessageBox.Show(this, "检查失败：\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Appends a "[name]" section with a new sUserID for every non-blank name that is not
        /// already a section, ignoring case. It returns how many were added, or 0 when the file is
        /// missing or nothing is new.
        /// </summary>
        static int EnsureDummyAccounts(string path, List<string> names) {
            if (!File.Exists(path)) return 0;

            string content = File.ReadAllText(path, Gbk);
            HashSet<string> existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int maxUserId = 0;

            foreach (Match m in Regex.Matches(content, @"(?m)^\s*\[([^\]]+)\]\s*$")) {
                string section = m.Groups[1].Value.Trim();
                if (!string.Equals(section, "Setup", StringComparison.OrdinalIgnoreCase)) existing.Add(section);
            }
            // The highest sUserID value found anywhere in the file is the base for new IDs.
            foreach (Match m in Regex.Matches(content, @"(?m)^\s*sUserID\s*=\s*(\d+)\s*$", RegexOptions.IgnoreCase)) {
                int id;
                if (int.TryParse(m.Groups[1].Value, out id) && id > maxUserId) maxUserId = id;
            }

            Match dummyNo = Regex.Match(content, @"(?m)^\s*DummyNumber\s*=\s*(\d+)\s*$", RegexOptions.IgnoreCase);
            int maxDummyNo;
            // DummyNumber raises the base only if it is larger. For example, sUserID values up to
            // 290012 and DummyNumber=290000 give a next ID of 290013. With neither present,
            // numbering starts at 290001.
            if (dummyNo.Success && int.TryParse(dummyNo.Groups[1].Value, out maxDummyNo) && maxDummyNo > maxUserId) {
                maxUserId = maxDummyNo;
            }

            int nextUserId = maxUserId > 0 ? maxUserId + 1 : 290001;
            StringBuilder missing = new StringBuilder();
            int appended = 0;
            foreach (string name in names) {
                if (String.IsNullOrWhiteSpace(name) || existing.Contains(name)) continue;
                missing.AppendLine("[" + name + "]");
                missing.AppendLine("sUserID=" + nextUserId);
                // Adding the name here also keeps a name listed twice in names from being appended
                // twice.
                existing.Add(name);
                nextUserId++;
                appended++;
            }
            if (appended == 0) return 0;

            // Existing content is kept with trailing whitespace trimmed, and the new sections are
            // written after one "\r\n".
            File.WriteAllText(path, content.TrimEnd() + "\r\n" + missing.ToString(), Gbk);
            return appended;
        }

        /// <summary>
        /// Makes sure DummyNameList.txt and DummyUser.ini exist and hold at least the names in use,
        /// then reports the counts.
        /// </summary>
        void EnsureDummyFiles(bool show) {
            string nameFile = Path.Combine(Envir, "DummyNameList.txt");
            string accountFile = Path.Combine(Mir200, "DummyUser.ini");
            List<string> names = ReadNameList(nameFile);
            List<string> sections = ReadAccountSections(accountFile);

            // Name source order: the name list file, then the account sections, then generated
            // default names.
            if (names.Count == 0 && sections.Count > 0) names = sections;
            if (names.Count == 0) names = BuildDefaultNames();

            // Each file is written in full only when it currently has no entries, so existing
            // lists are never overwritten here.
            bool createdName = names.Count > 0 && ReadNameList(nameFile).Count == 0;
            bool createdAccount = ReadAccountSections(accountFile).Count == 0;
            if (createdName) WriteNameList(nameFile, names);
            if (createdAccount) WriteAccountFile(accountFile, names);

            int afterNames = ReadNameList(nameFile).Count;

            List<string> actions = new List<string>();
            if (createdName) actions.Add("未检测到目标名单，现已创建。");
            if (createdAccount) actions.Add("账号数量不足，已自动补充账号。");

            // Runs after any fresh write; on a newly written account file every name is already
            // present, so this appends 0.
            int appended = EnsureDummyAccounts(accountFile, names);
            int afterSections = ReadAccountSections(accountFile).Count;

            String summary = "名单 " + afterNames + " 个。";
            if (appended > 0) {
                summary += "\r\n已自动补充假人账号 " + appended + " 个。";
            }
            // The requested count numCount.Value is compared with the actual number of account
            // sections after upkeep.
            if (afterSections < numCount.Value) {
                summary += "\r\n账号数量仍不足，请检查目标服账号库。";
            }

            string msg = actions.Count > 0 ? String.Join("\r\n", actions.ToArray()) + "\r\n" + summary : "账号已自动处理。\r\n" + summary;
            lblNameInfo.Text = "已处理 " + afterNames + " 个假人。" + (appended > 0 ? "账号已自动补齐。" : (afterSections < numCount.Value ? "账号数量不足。" : ""));
            Log(msg);
            if (show) MessageBox.Show(this, msg, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Returns the trimmed non-empty lines, skipping those starting with ";" or "//".
        /// Duplicates are kept, and a missing file gives an empty list.
        /// </summary>
        static List<string> ReadNameList(string path) {
            List<string> result = new List<string>();
            if (!File.Exists(path)) return result;
            foreach (string line in File.ReadAllLines(path, Gbk)) {
                string name = line.Trim();
                if (name.Length == 0 || name.StartsWith(";") || name.StartsWith("//")) continue;
                result.Add(name);
            }
            return result;
        }

        /// <summary>
        /// Returns every "[section]" name except Setup (case-insensitive), using the same pattern
        /// EnsureDummyAccounts uses.
        /// </summary>
        static List<string> ReadAccountSections(string path) {
            List<string> result = new List<string>();
            if (!File.Exists(path)) return result;
            foreach (Match m in Regex.Matches(File.ReadAllText(path, Gbk), @"(?m)^\s*\[([^\]]+)\]\s*$")) {
                string section = m.Groups[1].Value.Trim();
                if (!String.Equals(section, "Setup", StringComparison.OrdinalIgnoreCase)) result.Add(section);
            }
            return result;
        }

        /// <summary>
        /// Generates at least 50 names. numCount.Value of 120 gives 假人001 to 假人120, with
        /// three-digit zero padding below 1000.
        /// </summary>
        List<string> BuildDefaultNames() {
            int count = Math.Max(50, numCount.Value);
            List<string> names = new List<string>();
            for (int i = 1; i <= count; i++) names.Add("假人" + i.ToString("000"));
            return names;
        }

        static void WriteNameList(string path, List<string> names) {
            string dir = Path.GetDirectoryName(path);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // Names are joined with "\r\n" and the file ends with a final "\r\n".
            File.WriteAllText(path, String.Join("\r\n", names.ToArray()) + "\r\n", Gbk);
        }

        /// <summary>
        /// Writes a fresh account file, replacing any content. A Setup section with
        /// DummyNumber=290000 comes first, then sections numbered from 290001 in list order.
        /// </summary>
        static void WriteAccountFile(string path, List<string> names) {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("[Setup]");
            sb.AppendLine("DummyNumber=290000");
            int id = 290001;
            foreach (string name in names) {
                sb.AppendLine("[" + name + "]");
                sb.AppendLine("sUserID=" + id);
                id++;
            }
            File.WriteAllText(path, sb.ToString(), Gbk);
        }
    }
}
