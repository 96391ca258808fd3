/*
 * Pre-install checks and script generation for the bot ("dummy") scripts of a game server. The
 * license, server-process, required-file, map-code and job checks each return false after showing
 * a warning, so callers can stop on the first failure. The Build* methods turn the job, skill and
 * pickup controls into script text. ApplyJobAndSkillSettings writes that text into the dummy
 * folder, patches the login and control scripts to call it, and rewrites existing per-bot config
 * files. The static extract/normalize helpers split and rebuild labelled script blocks line by
 * line.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace DummyConfiguratorV2
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns true only when the online check passes, or when the server can't be reached but
        /// the cached token is still valid; every other outcome shows a message and returns false.
        /// </summary>
        bool EnsureLicenseOnline()
        {
            var machine = LicenseUtil.MachineCode();
            var state = OnlineLicenseClient.LoadState();
            // State saved for another machine code is dropped, so a token issued elsewhere is
            // never sent with this machine's code.
            if (!string.Equals(state.Machine, machine, StringComparison.OrdinalIgnoreCase))
            {
                state = new OnlineLicenseState { Machine = machine };
            }
            if (state.Token.Length == 0)
            {
                MessageBox.Show(this, "本机授权已失效，请关闭配置器重新登录。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            var result = OnlineLicenseClient.Verify(state.Token, machine);
            if (result.Ok)
            {
                // The refreshed token is saved to disk only after IsTokenValid accepts it, so a
                // bad server reply never overwrites the stored state.
                state.Token = result.Token;
                state.TokenExpires = result.TokenExpires;
                if (!OnlineLicenseClient.IsTokenValid(state))
                {
                    MessageBox.Show(this, "授权数据校验失败，请关闭配置器重新登录。", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                OnlineLicenseClient.SaveState(state);
                return true;
            }
            // The "network" code means the server was unreachable, so the decision falls back to
            // the cached token, not to the server's verdict.
            if (result.Code == "network")
            {
                if (OnlineLicenseClient.IsTokenValid(state))
                {
                    Log("授权服务器暂时连不上，使用本机缓存授权继续。");
                    return true;
                }
                MessageBox.Show(this, "连接授权服务器失败，且本机缓存授权已失效，请联网后重试。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // Any other failure shows the server's message, or a generic prompt to log in again
            // when the message is empty.
            MessageBox.Show(this, string.IsNullOrEmpty(result.Message) ? "授权校验失败，请重新登录。" : result.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        bool CheckGameServerClosed()
        {
            var runningServers = new List<string>();
            // A trailing separator is added so the prefix test matches only files inside this
            // directory: for "D:\Mir200" the prefix is "D:\Mir200\", which does not match
            // "D:\Mir2000\M2Server.exe".
            string mir200 = Path.GetFullPath(Mir200).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (Process p in Process.GetProcessesByName("M2Server"))
            {
                try
                {
                    string path = p.MainModule.FileName;
                    if (path.StartsWith(mir200, StringComparison.OrdinalIgnoreCase))
                    {
                        runningServers.Add("PID " + p.Id + "  " + path);
                    }
                }
                catch
                {
                    // A process whose module path can't be read is counted as blocking, because it
                    // might belong to the target server.
                    runningServers.Add("PID " + p.Id + "  （无法读取路径）");
                }
            }
            if (runningServers.Count > 0)
            {
                string msg = "检测到目标服的 M2Server 正在运行：\r\n\r\n" + string.Join("\r\n", runningServers.ToArray()) + "\r\n\r\n请先关闭这个 M2Server，再点安装/应用。\r\n其他目录的 M2Server 不会阻止安装。";
                Log(msg);
                MessageBox.Show(this, msg, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reduces a map entry to its bare code by taking the text inside a leading bracket, then
        /// cutting at the first '|' and the first whitespace. Example: "[D001 dungeon]" becomes
        /// "D001 dungeon" and then "D001"; null or blank input gives "".
        /// </summary>
        static string NormalizeMapCode(string text)
        {
            string s = (text ?? "").Trim();
            if (s.Length == 0) return "";
            if (s.StartsWith("["))
            {
                int end = s.IndexOf(']');
                if (end > 0) s = s.Substring(1, end - 1).Trim();
            }
            int pipe = s.IndexOf('|');
            if (pipe >= 0) s = s.Substring(0, pipe).Trim();
            int split = s.IndexOfAny(new char[] { ' ', '\t', '\r', '\n' });
            if (split > 0) s = s.Substring(0, split).Trim();
            return s.Trim(new char[] { '[', ']', ' ', '\t' });
        }

        bool ValidateMaps()
        {
            string mapInfo = Path.Combine(Envir, "MapInfo.txt");
            // A missing MapInfo.txt lets the install go ahead rather than blocking it.
            if (!File.Exists(mapInfo)) return true; // 读不到就不拦
            // Codes are compared case-insensitively, both here and in the Contains checks below.
            var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(mapInfo, Gbk))
            {
                // Only the first '[' and the first ']' on each line are used; lines without a
                // bracket pair add no code.
                int a = line.IndexOf('[');
                int b = line.IndexOf(']');
                if (a >= 0 && b > a)
                {
                    string code = NormalizeMapCode(line.Substring(a + 1, b - a - 1));
                    if (code.Length > 0) codes.Add(code);
                }
            }
            var bad = new List<string>();
            string home = NormalizeMapCode(txtHomeMap.Text);
            if (home.Length > 0 && !codes.Contains(home)) bad.Add("出生地 " + home);
            // Checks all ten level map fields; empty fields are skipped, just like empty home and
            // PK fields.
            for (int i = 0; i < 10; i++)
            {
                string code = NormalizeMapCode(mapCode[i].Text);
                if (code.Length > 0 && !codes.Contains(code)) bad.Add("下图等级" + (i + 1) + " " + code);
            }
            string pk = NormalizeMapCode(txtPKMap.Text);
            if (pk.Length > 0 && !codes.Contains(pk)) bad.Add("土城激情地图 " + pk);
            if (bad.Count > 0)
            {
                string msg = "以下地图代号在目标服 MapInfo.txt 中不存在：\r\n\r\n" + string.Join("\r\n", bad.ToArray()) + "\r\n\r\n请改成目标服真实存在的地图代号，再安装/应用。";
                Log(msg);
                MessageBox.Show(this, msg, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        bool CheckInstallFiles()
        {
            // The paths and display names are parallel arrays: entry i of names labels entry i of
            // files, so both lists must keep the same order.
            string[] files = { QManage, RobotManage, AutoRunRobot, QFunction, SetupFile };
            string[] names = { "MapQuest_Def\\QManage.txt", "Robot_def\\RobotManage.txt", "Robot_def\\AutoRunRobot.txt", "Market_Def\\QFunction-0.txt", "!Setup.txt" };
            var missing = new List<string>();
            for (int i = 0; i < files.Length; i++)
            {
                if (!File.Exists(files[i])) missing.Add(names[i] + "\r\n" + files[i]);
            }
            if (missing.Count > 0)
            {
                string msg = "目标服缺少必需文件：\r\n\r\n" + string.Join("\r\n\r\n", missing.ToArray()) + "\r\n\r\n请确认选的是包含 Mir200 的服务端根目录，并且这套服务端有这些脚本文件。";
                Log(msg);
                MessageBox.Show(this, msg, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Codes always come out in ascending order (0 warrior, 1 wizard, 2 taoist); the two-job
        /// branches of BuildJobSelectionScript depend on that order.
        /// </summary>
        List<int> SelectedJobCodes()
        {
            var jobs = new List<int>();
            if (chkJobWarrior.Checked) jobs.Add(0);
            if (chkJobWizard.Checked) jobs.Add(1);
            if (chkJobTaoist.Checked) jobs.Add(2);
            return jobs;
        }

        bool ValidateJobSelection()
        {
            if (SelectedJobCodes().Count == 0)
            {
                MessageBox.Show(this, "请至少勾选一个职业。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        string BuildJobSelectionScript()
        {
            var jobs = SelectedJobCodes();
            if (jobs.Count == 0) jobs.Add(0);
            var sb = new StringBuilder();
            sb.AppendLine("; 由配置器生成：职业选择");
            sb.AppendLine("[@选择职业]");
            sb.AppendLine("{");
            sb.AppendLine("#IF");
            sb.AppendLine("ISDUMMY");
            if (jobs.Count == 1)
            {
                sb.AppendLine("#ACT");
                sb.AppendLine("MOV D21 " + jobs[0]);
            }
            else if (jobs.Count == 3)
            {
                sb.AppendLine("#ACT");
                sb.AppendLine("MOV D21 0");
                sb.AppendLine("#IF");
                sb.AppendLine("ISDUMMY");
                sb.AppendLine("RANDOM 2");
                sb.AppendLine("#ACT");
                sb.AppendLine("MOV D21 1");
                sb.AppendLine("#IF");
                sb.AppendLine("ISDUMMY");
                sb.AppendLine("RANDOM 3");
                sb.AppendLine("#ACT");
                sb.AppendLine("MOV D21 2");
            }
            else if (jobs.Count == 2 && jobs[0] == 0 && jobs[1] == 1)
            {
                sb.AppendLine("#ACT");
                sb.AppendLine("MOV D21 0");
                sb.AppendLine("#IF");
                sb.AppendLine("ISDUMMY");
                sb.AppendLine("RANDOM 2");
                sb.AppendLine("#ACT");
                sb.AppendLine("MOV D21 1");
            }
            else if (jobs.Count == 2 && jobs[0] == 1 && jobs[1] == 2)
            {
                sb.AppendLine("#ACT");
                sb.AppendLine("MOV D21 1");
                sb.AppendLine("#IF");
                sb.AppendLine("ISDUMMY");
                sb.AppendLine("RANDOM 2");
                sb.AppendLine("#ACT");
                sb.AppendLine("MOV D21 2");
            }
            else
            {
                sb.AppendLine("RANDOM 2");
                sb.AppendLine("#ACT");
                sb.AppendLine("MOV D21 " + jobs[0]);
                sb.AppendLine("#ELSEACT");
                sb.AppendLine("MOV D21 " + jobs[1]);
            }
            sb.AppendLine("}");
            return sb.ToString();
        }

        /// <summary>
        /// Any job value other than 0 or 1 gets the taoist list.
        /// </summary>
        static string[] AllSkillsForJob(int job)
        {
            if (job == 0) return new[] { "基本剑术", "攻杀剑术", "刺杀剑术", "半月弯刀", "野蛮冲撞", "烈火剑法", "逐日剑法", "开天斩" };
            if (job == 1) return new[] { "火球术", "抗拒火环", "诱惑之光", "地狱火", "雷电术", "瞬息移动", "大火球", "爆裂火焰", "火墙", "疾光电影", "地狱雷光", "魔法盾", "圣言术", "冰咆哮", "灭天火", "流星火雨" };
            return new[] { "治愈术", "精神力战法", "施毒术", "灵魂火符", "召唤骷髅", "隐身术", "集体隐身术", "幽灵盾", "神圣战甲术", "困魔咒", "群体治愈术", "召唤神兽", "噬血术", "无极真气", "飓风破" };
        }

        /// <summary>
        /// The index must be 0 to 6 to stay inside the seven entries of the level table and of each
        /// skill table. For example, index 3 gives level 28 and, for a wizard, 魔法盾.
        /// </summary>
        static void SkillLevelGroup(int job, int index, out int level, out string[] skills)
        {
            int[] levels = { 7, 14, 21, 28, 35, 40, 45 };
            level = levels[index];
            if (job == 0) skills = new string[][] { new[] { "基本剑术" }, new[] { "攻杀剑术" }, new[] { "刺杀剑术" }, new[] { "半月弯刀" }, new[] { "烈火剑法" }, new[] { "逐日剑法" }, new[] { "开天斩" } }[index];
            else if (job == 1) skills = new string[][] { new[] { "火球术" }, new[] { "雷电术" }, new[] { "火墙" }, new[] { "魔法盾" }, new[] { "冰咆哮" }, new[] { "灭天火" }, new[] { "流星火雨" } }[index];
            else skills = new string[][] { new[] { "治愈术" }, new[] { "施毒术" }, new[] { "灵魂火符" }, new[] { "召唤骷髅" }, new[] { "召唤神兽" }, new[] { "无极真气" }, new[] { "飓风破" } }[index];
        }

        /// <summary>
        /// The message is logged even when the name isn't in EngineNames and the selection is left
        /// unchanged.
        /// </summary>
        void SelectEngine(string name)
        {
            int i = Array.IndexOf(EngineNames, name);
            if (i >= 0 && cmbEngine != null) cmbEngine.SelectedIndex = i;
            Log("目标引擎适配已切换。");
        }

        string SelectedEngine
        {
            // When there is no combo box or nothing is selected, the first engine name is used.
            get { return cmbEngine != null && cmbEngine.SelectedItem != null ? cmbEngine.SelectedItem.ToString() : EngineNames[0]; }
        }

        // 拾取方式编码：0=自动拾取到背包 1=走到物品上捡取 2=两种都要 3=不拾取
        int PickupModeValue
        {
            // A missing combo box or an index of -1 is treated as mode 0.
            get { return cmbPickup != null && cmbPickup.SelectedIndex >= 0 ? cmbPickup.SelectedIndex : 0; }
        }

        bool EngineSupportsScriptPickup
        {
            // Engine names are tested with ordinal substring checks here and in JobCheckName and
            // EquipCommand, so the case of the name matters.
            get { return SelectedEngine.Contains("996"); }
        }

        // 拾取脚本含 [@自动拾取]/[@走路拾取]。
        string BuildPickupScript(int mode)
        {
            // When the engine lacks script pickup, both flags stay false whatever the mode is, and
            // mode 3 gets no StopPickUp either.
            bool scriptPickAvail = EngineSupportsScriptPickup;
            bool autoPick = scriptPickAvail && (mode == 0 || mode == 2);
            bool walkPick = scriptPickAvail && (mode == 1 || mode == 2);
            var s = new StringBuilder();
            s.AppendLine("; 由配置器生成：假人拾取方式（配置器“拾取方式”可切换）");
            s.AppendLine("; 0=自动拾取到背包 1=走到物品上捡取 2=两种都要 3=不拾取");
            s.AppendLine(autoPick ? "; 自动拾取：开启" : "; 自动拾取：关闭");
            s.AppendLine("[@自动拾取]");
            s.AppendLine("{");
            s.AppendLine("#IF");
            s.AppendLine("ISDUMMY");
            if (autoPick)
            {
                s.AppendLine("#ACT");
                s.AppendLine("StartPickUp 0 6 500");
            }
            else
            {
                // Example: mode 1 on a "996" engine leaves autoPick false, so this label gets the
                // gated StartPickUp while the walk label gets a plain PICKUPITEMS.
                if (scriptPickAvail && mode == 3)
                {
                    // 用户明确选择不拾取时才停止。
                    s.AppendLine("#ACT");
                    s.AppendLine("StopPickUp");
                }
                else
                {
                    // The disabled branch keeps the label and its action, but puts the action
                    // behind a CHECKLEVELEX < 0 condition.
                    s.AppendLine("CHECKLEVELEX < 0");
                    s.AppendLine("#ACT");
                    s.AppendLine("StartPickUp 0 6 500");
                }
            }
            s.AppendLine("}");
            s.AppendLine();
            s.AppendLine(walkPick ? "; 走路拾取：开启" : "; 走路拾取：关闭");
            s.AppendLine("[@走路拾取]");
            s.AppendLine("{");
            s.AppendLine("#IF");
            s.AppendLine("ISDUMMY");
            if (walkPick)
            {
                s.AppendLine("#ACT");
                s.AppendLine("PICKUPITEMS <$X> <$Y> 2 0");
            }
            else
            {
                s.AppendLine("CHECKLEVELEX < 0");
                s.AppendLine("#ACT");
                s.AppendLine("PICKUPITEMS <$X> <$Y> 2 0");
            }
            s.AppendLine("}");
            return s.ToString();
        }

        string JobCheckName(int job)
        {
            // Engines whose names contain "996" or "ET" use capitalised short job names; the
            // others use lowercase full names. Any job other than 0 or 1 maps to the taoist name.
            if (SelectedEngine.Contains("996") || SelectedEngine.Contains("ET"))
                return job == 1 ? "Wizard" : job == 0 ? "Warr" : "Taos";
            return job == 1 ? "wizard" : job == 0 ? "warrior" : "taoist";
        }

        string EquipCommand
        {
            get { return SelectedEngine.Contains("BLUE") || SelectedEngine.Contains("LEG") ? "TakeOnItem" : "AutoTakeOnItem"; }
        }

        /// <summary>
        /// Leaves the block open after the ADDSKILL lines; the caller must write the closing brace.
        /// </summary>
        void AppendAddSkills(StringBuilder sb, int job, string[] skills)
        {
            sb.AppendLine("#IF");
            sb.AppendLine("ISDUMMY");
            sb.AppendLine("CHECKJOB " + JobCheckName(job));
            sb.AppendLine("#ACT");
            foreach (string s in skills) sb.AppendLine("ADDSKILL " + s + " 3");
        }

        string BuildSkillScript()
        {
            var jobs = SelectedJobCodes();
            var sb = new StringBuilder();
            sb.AppendLine("; 由配置器生成：自定义技能和学习等级");
            sb.AppendLine("[@学习技能]");
            sb.AppendLine("{");
            bool any = false;
            for (int job = 0; job < 3; job++)
            {
                if (!jobs.Contains(job)) continue;
                for (int i = 0; i < customSkills[job].Length; i++)
                {
                    string skill = GetCustomSkill(job, i);
                    int level = GetCustomSkillLevel(job, i);
                    if (skill.Length == 0) continue;
                    // Levels are clamped to at least 1 by GetCustomSkillLevel, so only exact
                    // level-1 rows reach the first label.
                    if (level > 1) continue; // 跳过门槛行，交给下一个标签
                    sb.AppendLine("#IF");
                    sb.AppendLine("ISDUMMY");
                    sb.AppendLine("CHECKJOB " + JobCheckName(job));
                    sb.AppendLine("#ACT");
                    sb.AppendLine("ADDSKILL " + skill + " 3");
                    any = true;
                }
            }
            // A placeholder condition with a comment keeps the label body from being empty.
            if (!any)
            {
                sb.AppendLine("#IF");
                sb.AppendLine("ISDUMMY");
                sb.AppendLine("#ACT");
                sb.AppendLine("; 没有 1 级自定义技能");
            }
            sb.AppendLine("}");
            sb.AppendLine();
            sb.AppendLine("[@按等级学技能]");
            sb.AppendLine("{");
            any = false;
            for (int job = 0; job < 3; job++)
            {
                if (!jobs.Contains(job)) continue;
                for (int i = 0; i < customSkills[job].Length; i++)
                {
                    string skill = GetCustomSkill(job, i);
                    int level = GetCustomSkillLevel(job, i);
                    if (skill.Length == 0) continue;
                    sb.AppendLine("#IF");
                    sb.AppendLine("ISDUMMY");
                    sb.AppendLine("CHECKJOB " + JobCheckName(job));
                    // The threshold is one below the set level: a skill set to 22 gets
                    // "CHECKLEVELEX > 21".
                    sb.AppendLine("CHECKLEVELEX > " + (level - 1));
                    sb.AppendLine("#ACT");
                    sb.AppendLine("ADDSKILL " + skill + " 3");
                    any = true;
                }
            }
            if (!any)
            {
                sb.AppendLine("#IF");
                sb.AppendLine("ISDUMMY");
                sb.AppendLine("#ACT");
                sb.AppendLine("; 没有自定义技能");
            }
            sb.AppendLine("}");
            return sb.ToString();
        }

        string GetCustomSkill(int job, int index)
        {
            // A missing array or job row yields "", which makes callers skip that slot.
            if (customSkills == null || job >= customSkills.Length || customSkills[job] == null)
                return "";
            return (customSkills[job][index].Text ?? "").Trim();
        }

        int GetCustomSkillLevel(int job, int index)
        {
            if (customSkillLevels == null || job >= customSkillLevels.Length || customSkillLevels[job] == null)
                return 1;
            int v = customSkillLevels[job][index].Value;
            // Values below 1, and missing controls, both count as level 1.
            return v >= 1 ? v : 1;
        }

        /// <summary>
        /// Rebuilds the start of the first "[@…控制-A]" label's body. Its layout becomes: the stop
        /// check, then the level-skill call, then the optional extra calls. Old generated calls to
        /// the four dummy script files are removed wherever they are in the rest of the text.
        /// Without the header line or a '{' after it, the text is returned unchanged.
        /// </summary>
        static string RepairControlHeader(string control, string levelCall, string extraCall)
        {
            var header = Regex.Match(control, @"(?m)^\[@[^\]]*控制-A\]\s*$");
            if (!header.Success) return control;
            int brace = control.IndexOf('{', header.Index);
            if (brace < 0) return control;
            // Trailing newlines are trimmed from the header so the replacement can supply exactly
            // one line break and the opening brace.
            string prefix = control.Substring(0, header.Index + header.Length).TrimEnd('\r', '\n');
            string suffix = control.Substring(brace + 1);
            // Because ^ has no multiline option here, it anchors at the very start of the body.
            // Only a stop block and call blocks laid out exactly as this method writes them are
            // stripped from the front.
            suffix = Regex.Replace(
                suffix,
                @"^(?:\s*#IF\s*\r?\nISDUMMY\s*\r?\nCHECK \[222\] 1\s*\r?\n#ACT\s*\r?\nDUMMYSTOP\s*\r?\nBREAK\s*\r?\n)?(?:\s*#IF\s*\r?\nISDUMMY\s*\r?\n#ACT\s*\r?\n#CALL \[[^\]]*假人(?:行为|技能|等级装备|拾取)\.txt\][^\r\n]*\r?\n)*",
                "",
                RegexOptions.IgnoreCase);

            string replacement =
                "\r\n{\r\n" +
                "#IF\r\nISDUMMY\r\nCHECK [222] 1\r\n#ACT\r\nDUMMYSTOP\r\nBREAK\r\n" +
                "#IF\r\nISDUMMY\r\n#ACT\r\n" + levelCall + "\r\n";
            // extraCall may hold several #CALL lines; they all share one ISDUMMY/#ACT block.
            if (!string.IsNullOrEmpty(extraCall))
                replacement += "#IF\r\nISDUMMY\r\n#ACT\r\n" + extraCall + "\r\n";

            // Removes any remaining call line that names one of the four dummy files, including
            // those further down the label or in later labels.
            suffix = Regex.Replace(
                suffix,
                @"(?m)^[ \t]*#CALL[^\r\n]*假人(?:行为|技能|等级装备|拾取)\.txt[^\r\n]*\r?\n?",
                "",
                RegexOptions.IgnoreCase);
            // Drops condition/action stubs left empty by the previous removal: ones followed by
            // another #IF, a label, or the end of text.
            suffix = Regex.Replace(
                suffix,
                @"(?m)^[ \t]*#IF\s*\r?\nISDUMMY\s*\r?\n#ACT\s*\r?\n(?=[ \t]*(?:#IF|\[@|\z))",
                "",
                RegexOptions.IgnoreCase);
            return prefix + replacement + suffix;
        }

        void RefreshControlHeader()
        {
            string folder = Path.GetFileName(DummyDir);
            string levelCall = "#CALL [\\" + folder + "\\假人技能.txt] @按等级学技能";
            string levelEquipFile = Path.Combine(DummyDir, "假人等级装备.txt");
            string behaviorFile = Path.Combine(DummyDir, "假人行为.txt");
            string extraCall = "";
            if (File.Exists(levelEquipFile))
                extraCall += "#CALL [\\" + folder + "\\假人等级装备.txt] @假人等级装备\r\n";
            // The behaviour file contributes two calls, @定时行为 and @假人升级, under a single existence
            // test each.
            if (File.Exists(behaviorFile))
                extraCall += "#CALL [\\" + folder + "\\假人行为.txt] @定时行为\r\n";
            if (File.Exists(behaviorFile))
                extraCall += "#CALL [\\" + folder + "\\假人行为.txt] @假人升级\r\n";
            string pickupFile = Path.Combine(DummyDir, "假人拾取.txt");
            if (File.Exists(pickupFile))
                extraCall += "#CALL [\\" + folder + "\\假人拾取.txt] @走路拾取\r\n";
            string control = ReadAll(ControlFile);
            // The trailing line break is trimmed because RepairControlHeader adds its own after
            // extraCall.
            control = RepairControlHeader(control, levelCall, extraCall.TrimEnd('\r', '\n'));
            // The control file is written back even when nothing changed.
            WriteAll(ControlFile, control);
        }

        void ApplyJobAndSkillSettings()
        {
            // Without the dummy folder nothing is written, and no message is logged.
            if (!Directory.Exists(DummyDir))
                return;
            string jobFile = Path.Combine(DummyDir, "假人职业.txt");
            string skillFile = Path.Combine(DummyDir, "假人技能.txt");
            WriteAll(jobFile, BuildJobSelectionScript());
            WriteAll(skillFile, BuildSkillScript());
            string folder = Path.GetFileName(DummyDir);
            string jobCall = "#CALL [\\" + folder + "\\假人职业.txt] @选择职业";
            string learnCall = "#CALL [\\" + folder + "\\假人技能.txt] @学习技能";
            string login = ReadAll(LoginFile);
            // The login script is patched only when it doesn't already mention the job file, so
            // running this again leaves it unchanged.
            if (login.IndexOf("假人职业.txt", StringComparison.OrdinalIgnoreCase) < 0)
            {
                if (Regex.IsMatch(login, @"(?m)^MOV\s+D21\s+\d+"))
                {
                    // Every line that starts with "MOV D21 <number>" is replaced by the call, not
                    // just the first.
                    login = Regex.Replace(login, @"(?m)^MOV\s+D21\s+\d+", jobCall);
                }
                else
                {
                    // When there is no MOV D21 line, the call is inserted before the AddTextListEx
                    // line that writes the bot's Job= entry. If that exact text isn't found,
                    // nothing is inserted.
                    login = login.Replace("AddTextListEx ..\\QuestDiary\\" + folder + "\\假人配置\\<$USERNAME>.txt Job=",
                        jobCall + "\r\nAddTextListEx ..\\QuestDiary\\" + folder + "\\假人配置\\<$USERNAME>.txt Job=");
                }
            }
            if (login.IndexOf("假人技能.txt", StringComparison.OrdinalIgnoreCase) < 0)
            {
                // The lazy match runs to the line break before the next label. If [@学习技能] is the
                // last label there is no match, and the login text keeps its old learning block.
                login = Regex.Replace(
                    login,
                    @"(?s)\[@学习技能\].*?(?=\r?\n\[@)",
                    "[@学习技能]\r\n{\r\n#IF\r\nISDUMMY\r\n#ACT\r\n" + learnCall + "\r\nBREAK\r\n}\r\n\r\n");
            }
            WriteAll(LoginFile, login);
            // Runs after the new job and skill files have been written.
            RefreshControlHeader();
            RefreshDummyConfigJobs();
            Log("职业/技能设置已应用。");
        }

        void RefreshDummyConfigJobs()
        {
            string configDir = Path.Combine(DummyDir, "假人配置");
            if (!Directory.Exists(configDir)) return;
            var jobs = SelectedJobCodes();
            // Nothing is rewritten when no job is ticked, so existing configs keep their jobs.
            if (jobs.Count == 0) return;
            var rnd = new Random();
            int changed = 0;
            foreach (string file in Directory.GetFiles(configDir, "*.txt"))
            {
                string text = ReadAll(file);
                if (Regex.IsMatch(text, @"(?m)^Job=\d+"))
                {
                    // Each file gets its own random pick from the ticked jobs; all Job= lines in
                    // one file receive that same value.
                    int job = jobs[rnd.Next(jobs.Count)];
                    text = Regex.Replace(text, @"(?m)^Job=\d+", "Job=" + job);
                    changed++;
                }
                // Sets the Level= value inside the [Info] section to the start level; the lazy
                // match can't cross a '[' into the next section.
                text = Regex.Replace(text, @"(?ms)(\[Info\][^\[]*?^Level=)\d+", "${1}" + numStart.Value);
                // Each file is written back even when neither replacement matched; the log count
                // only covers job changes.
                WriteAll(file, text);
            }
            if (changed > 0) Log("已更新 " + changed + " 个旧假人配置的职业，假人重新上线后生效。");
        }

        /// <summary>
        /// Returns a copy of the first label named label, matched by trimmed, case-insensitive
        /// comparison, up to the next line that starts with "[@". Its own brace lines are dropped
        /// and one fresh pair is wrapped around the body. Returns null when the label is absent.
        /// </summary>
        static string ExtractLabelBlock(string text, string label)
        {
            string[] lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
            string want = "[@" + label.Trim() + "]";
            int start = -1;
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Trim().Equals(want, StringComparison.OrdinalIgnoreCase))
                {
                    start = i;
                    break;
                }
            }
            if (start < 0) return null;
            int end = lines.Length;
            for (int i = start + 1; i < lines.Length; i++)
            {
                string trimmed = lines[i].TrimStart();
                if (trimmed.StartsWith("[@"))
                {
                    end = i;
                    break;
                }
            }
            var sb = new StringBuilder();
            sb.AppendLine(want);
            sb.AppendLine("{");
            for (int i = start + 1; i < end; i++)
            {
                string l = lines[i];
                if (l.Trim() == "{" || l.Trim() == "}") continue;
                sb.AppendLine(l);
            }
            sb.AppendLine("}");
            return sb.ToString();
        }

        /// <summary>
        /// Keeps only the lines that follow #ACT inside the label; lines after #IF, #ELSEACT, #SAY
        /// or #ELSESAY are dropped. It also skips blanks, MESSAGEBOX and BREAK, then wraps what is
        /// left in one ISDUMMY-guarded action ending with BREAK.
        /// </summary>
        static string ExtractActionBlock(string text, string label)
        {
            string[] lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
            string want = "[@" + label.Trim() + "]";
            int start = -1;
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Trim().Equals(want, StringComparison.OrdinalIgnoreCase))
                {
                    start = i;
                    break;
                }
            }
            if (start < 0) return null;
            int end = lines.Length;
            for (int i = start + 1; i < lines.Length; i++)
            {
                string trimmed = lines[i].TrimStart();
                if (trimmed.StartsWith("[@"))
                {
                    end = i;
                    break;
                }
            }
            var sb = new StringBuilder();
            bool inAct = false;
            for (int i = start + 1; i < end; i++)
            {
                string l = lines[i];
                string t = l.Trim();
                if (t.Equals("#ACT", StringComparison.OrdinalIgnoreCase)) { inAct = true; continue; }
                if (t.StartsWith("#IF", StringComparison.OrdinalIgnoreCase)
                    || t.StartsWith("#ELSEACT", StringComparison.OrdinalIgnoreCase)
                    || t.StartsWith("#SAY", StringComparison.OrdinalIgnoreCase)
                    || t.StartsWith("#ELSESAY", StringComparison.OrdinalIgnoreCase))
                {
                    inAct = false;
                    continue;
                }
                if (!inAct || t.Length == 0) continue;
                if (t.StartsWith("MESSAGEBOX", StringComparison.OrdinalIgnoreCase)) continue;
                if (t.Equals("BREAK", StringComparison.OrdinalIgnoreCase)) continue;
                sb.AppendLine(l);
            }
            // Returns null both when the label is missing and when it has no action lines.
            if (sb.Length == 0) return null;
            return want + "\r\n{\r\n#IF\r\nISDUMMY\r\n#ACT\r\n" + sb.ToString() + "BREAK\r\n}\r\n";
        }

        static string NormalizeScriptBraces(string text)
        {
            string[] lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
            var sb = new StringBuilder();
            bool blockOpen = false;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                string t = line.Trim();
                if (t.StartsWith("[@"))
                {
                    if (blockOpen)
                    {
                        sb.AppendLine("}");
                        blockOpen = false;
                    }
                    sb.AppendLine(line.TrimEnd());
                    int j = i + 1;
                    while (j < lines.Length && lines[j].Trim().Length == 0) j++;
                    if (j >= lines.Length || lines[j].Trim() != "{")
                    {
                        sb.AppendLine("{");
                        blockOpen = true;
                    }
                    continue;
                }
                if (t == "}")
                {
                    sb.AppendLine(line);
                    // An explicit closing brace ends the auto-opened block, so no second brace is
                    // added before the next label.
                    blockOpen = false;
                    continue;
                }
                sb.AppendLine(line);
            }
            if (blockOpen) sb.AppendLine("}");
            return sb.ToString();
        }
    }
}
