/*
 * Rewrites and inspects a game server's script text for dummy characters. It renumbers QManage
 * timer labels and SetOffTimer lines to the configured timer numbers, swaps RANDOM chances in a
 * control script, builds per-job starting-gear blocks, and adds or updates login and experience
 * timers. Reporting methods read server files with the Gbk encoding and append readable findings
 * to a StringBuilder. Equipment detection scans player login scripts and fills the form's
 * equipment text boxes. A label block is the "[@...]" line plus every following line up to the
 * next line that starts with "[@".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace DummyConfiguratorV2
{
    public sealed partial class MainForm : Form
    {
        private string RenameQManageTimers(string text)
        {
            // CRLF is collapsed before splitting so no line keeps a trailing "\r". Without this,
            // rejoining with "\r\n" below would produce "\r\r\n". Null input becomes one empty
            // line, so the method returns "".
            List<string> lines = new List<string>((text ?? "").Replace("\r\n", "\n").Split('\n'));
            for (int i = 0; i < lines.Count; i++)
            {
                string t = lines[i].Trim();
                // Only a whole trimmed line such as "[@OnTimer12]" counts; "[@OnTimer]" or a label
                // with trailing text is skipped.
                if (!Regex.IsMatch(t, @"^\[@OnTimer\d+\]$")) continue;
                int e = i + 1;
                while (e < lines.Count && !Regex.IsMatch(lines[e].Trim(), @"^\[@")) e++;
                string body = string.Join("\n", lines.GetRange(i, e - i).ToArray());
                string replacement = null;
                if (body.IndexOf("@一号控制-A", StringComparison.OrdinalIgnoreCase) >= 0)
                    replacement = "[@OnTimer" + numTimerAI.Value + "]";
                else if (body.IndexOf("假人清包", StringComparison.OrdinalIgnoreCase) >= 0)
                    replacement = "[@OnTimer" + numTimerClear.Value + "]";
                else if (body.IndexOf("@假人回城处理", StringComparison.OrdinalIgnoreCase) >= 0)
                    replacement = "[@OnTimer" + numTimerPK.Value + "]";
                else if (body.IndexOf("SetOffTimer", StringComparison.OrdinalIgnoreCase) >= 0 &&
                         body.IndexOf("ISDUMMY", StringComparison.OrdinalIgnoreCase) >= 0 &&
                         (body.IndexOf("NOT ISONMAP", StringComparison.OrdinalIgnoreCase) >= 0 ||
                          body.IndexOf("CHECKUNDERWAR", StringComparison.OrdinalIgnoreCase) >= 0))
                    replacement = "[@OnTimer" + numTimerReturn.Value + "]";
                else if (body.IndexOf("CHANGEEXP", StringComparison.OrdinalIgnoreCase) >= 0 &&
                         body.IndexOf("ISDUMMY", StringComparison.OrdinalIgnoreCase) >= 0)
                    replacement = "[@OnTimer" + numTimerExp.Value + "]";
                if (replacement != null) lines[i] = replacement;
            }
            string q = string.Join("\r\n", lines.ToArray());
            // Runs over the whole text, not only recognised blocks. It sets every "SetOffTimer N"
            // that starts at column 0 to the return timer; indented lines are untouched.
            return Regex.Replace(q, @"(?m)^SetOffTimer\s+\d+", "SetOffTimer " + numTimerReturn.Value);
        }

        /// <summary>
        /// Numbers the column-0 "RANDOM N" lines in order of appearance and picks the replacement
        /// by position. Reordering or adding RANDOM lines in the control text changes which setting
        /// each line receives.
        /// </summary>
        private string ReplaceControlRandoms(string control)
        {
            // The counter is captured by the delegate and starts at -1, so the first match
            // increments it to index 0.
            int index = -1;
            // Only "RANDOM" plus its digits is matched, so any text after the number on that line
            // is kept.
            return Regex.Replace(control, @"(?m)^RANDOM\s+\d+", delegate(Match m)
            {
                index++;
                // Lines 0 and 1 (rush and enter the palace) share the siege chance, 2 is the random
                // return from the field, 3 the town walk and 4 hunting; later lines up to the
                // thirteenth keep their value. A fourteenth RANDOM line throws, which aborts the
                // whole replacement.
                switch (index)
                {
                    case 0:
                    case 1: return "RANDOM " + numSiegeChance.Value;
                    case 2: return "RANDOM " + numReturnChance.Value;
                    case 3: return "RANDOM " + numTownWalkChance.Value;
                    case 4: return "RANDOM " + numHuntChance.Value;
                    case 5:
                    case 6:
                    case 7:
                    case 8:
                    case 9:
                    case 10:
                    case 11:
                    case 12: return m.Value;
                    default: throw new InvalidOperationException("modify_process只应生成18个随机分支");
                }
            });
        }
        /// <summary>
        /// Splits on line breaks and "|", trims each piece, drops empty ones, and joins with "|".
        /// For example, "a | b\r\n\r\nc|" becomes "a|b|c". Duplicates are kept, and null gives "".
        /// </summary>
        private static string NormalizeClearItems(string text)
        {
            List<string> items = new List<string>();
            foreach (string line in (text ?? "").Replace("\r", "\n").Split('\n'))
                foreach (string part in line.Split('|'))
                {
                    string item = part.Trim();
                    if (item.Length > 0) items.Add(item);
                }
            return string.Join("|", items.ToArray());
        }

        private Dictionary<int, string> GetEquipment(int job)
        {
            // Job 1 selects the wizard boxes, job 0 the warrior boxes, and any other value the
            // taoist boxes.
            TextBox[] fields = job == 1 ? equipWizard : (job == 0 ? WarriorFields() : equipTaoist);
            Dictionary<int, string> result = new Dictionary<int, string>();
            // EquipSlots and the text boxes are paired by index. The loop stops at the shorter of
            // the two arrays, and blank values are still stored.
            for (int i = 0; i < EquipSlots.Length && i < fields.Length; i++)
            {
                string value = (fields[i].Text ?? "").Trim();
                // Only the item for slot 0 has "(女)" changed to "(男)".
                if (EquipSlots[i] == 0) value = value.Replace("(女)", "(男)");
                result[EquipSlots[i]] = value;
            }
            return result;
        }

        /// <summary>
        /// Emits one "#IF ISDUMMY / CHECKJOB / #ACT" block per job (0 to 2) that has at least one
        /// non-blank item. Slots 0 to 16 are visited in ascending order, and keys outside that
        /// range are ignored. For example, job 1 with slot 1 = X yields "GIVE X 1" then
        /// "&lt;EquipCommand&gt; X 1".
        /// </summary>
        private string BuildGearBlocks(Dictionary<int, string>[] equips)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(";---------------- 兜底：由配置器按职业生成 ----------------");
            int blocks = 0;
            for (int job = 0; job < 3 && job < equips.Length; job++)
            {
                List<string> acts = new List<string>();
                for (int pos = 0; pos <= 16; pos++)
                {
                    string item;
                    if (equips[job].TryGetValue(pos, out item) && !string.IsNullOrWhiteSpace(item))
                    {
                        acts.Add("GIVE " + item + " 1");
                        acts.Add(EquipCommand + " " + item + " " + pos);
                    }
                }
                if (acts.Count == 0) continue;
                sb.AppendLine("#IF");
                sb.AppendLine("ISDUMMY");
                sb.AppendLine("CHECKJOB " + JobCheckName(job));
                sb.AppendLine("#ACT");
                foreach (string act in acts) sb.AppendLine(act);
                blocks++;
            }
            // When no job produced a block, only a comment line follows the header.
            if (blocks == 0)
                sb.AppendLine("; 没有设置出生装备：假人只穿布衣(男) / 木剑，其它装备靠下图捡取自动换装。");
            return sb.ToString();
        }

        /// <summary>
        /// If a column-0 line "SetOnTimer &lt;timer&gt; &lt;n&gt;" exists, every such line gets
        /// seconds as its new value. The \s+ after the id keeps timer 5 from matching "SetOnTimer
        /// 50 3". Otherwise a new line is inserted after the last SetOnTimer line. If no SetOnTimer
        /// line exists at all, the text is returned unchanged.
        /// </summary>
        private static string EnsureLoginTimer(string login, int timer, int seconds)
        {
            string pattern = @"(?m)^SetOnTimer\s+" + timer + @"\s+\d+";
            if (Regex.IsMatch(login, pattern))
                return Regex.Replace(login, pattern, "SetOnTimer " + timer + " " + seconds);
            MatchCollection matches = Regex.Matches(login, @"(?m)^SetOnTimer[^\r\n]*");
            if (matches.Count > 0)
            {
                Match last = matches[matches.Count - 1];
                // Inserting at the end of the matched text, before its line break, places the new
                // CRLF-started line directly after it.
                return login.Insert(last.Index + last.Length, "\r\nSetOnTimer " + timer + " " + seconds);
            }
            return login;
        }

        private static string EnsureExpTimer(string q, int exp, int maxLevel, int timerId)
        {
            string marker = "[@OnTimer" + timerId + "]";
            // The first branch turns on automatic experience while the level is below maxLevel.
            // The second branch, conditioned only on ISDUMMY, switches it off and sets the level
            // to maxLevel.
            string block = marker + "\r\n#IF\r\nISDUMMY\r\nCHECKLEVELEX < " + maxLevel +
                "\r\n#ACT\r\nSETAUTOGETEXP 1 " + exp +
                " 0 * 0\r\nBREAK\r\n\r\n#IF\r\nISDUMMY\r\n#ACT\r\nSETAUTOGETEXP 1 0 0 * 0\r\nCHANGELEVEL = " +
                maxLevel + "\r\nBREAK\r\n";
            if (Regex.IsMatch(q, @"(?m)^\[@OnTimer" + timerId + @"\]"))
                return Regex.Replace(q, @"(?ms)\[@OnTimer" + timerId + @"\][\s\S]*?(?=\r?\n\[@|\z)", block);
            // A missing label is appended after trailing whitespace is trimmed, with one blank
            // line before it.
            return q.TrimEnd() + "\r\n\r\n" + block;
        }

        /// <summary>
        /// Changes the number after "CHANGEEXP + " inside the given timer's block. The match is
        /// case-sensitive and needs single spaces.
        /// </summary>
        private static string SetExpTimerValue(string q, int exp, int timerId)
        {
            if (!Regex.IsMatch(q, @"(?m)^\[@OnTimer" + timerId + @"\]")) return q;
            // The tempered (?:(?!^\[@).)*? with (?s) crosses lines but stops at a line starting
            // with "[@", so a later label's CHANGEEXP is never reached. "${1}" is used because
            // "$1" followed by digits such as 500 would read as group 1500.
            return Regex.Replace(q,
                @"(?ms)(\[@OnTimer" + timerId + @"\](?:(?!^\[@).)*?CHANGEEXP \+ )\d+",
                "${1}" + exp);
        }

        private List<string> FindDummyDirectories()
        {
            // Full paths go into a case-insensitive set, so the same folder reached twice appears
            // once.
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string[] roots = { DummyDir, Path.Combine(Quest, "烽火假人"), Path.Combine(Quest, "烽火假人"), Path.Combine(Quest, "假人脚本") };
            foreach (string root in roots)
                if (Directory.Exists(root)) set.Add(Path.GetFullPath(root));
            // If listing Quest's subfolders fails, the error is ignored and the roots already
            // found are kept.
            try
            {
                if (Directory.Exists(Quest))
                    foreach (string dir in Directory.GetDirectories(Quest))
                        if (Path.GetFileName(dir).IndexOf("假人", StringComparison.OrdinalIgnoreCase) >= 0)
                            set.Add(Path.GetFullPath(dir));
            }
            catch { }
            // The paths are sorted so the list order does not depend on the order folders were
            // found.
            return set.OrderBy(delegate(string x) { return x; }).ToList();
        }

        /// <summary>
        /// Shows a path relative to the server root. For example, with Mir200 = D:\srv\Mir200, the
        /// path D:\srv\Mir200\Envir\QManage.txt becomes "Mir200\Envir\QManage.txt". Paths outside
        /// the root, or any path error, return the input unchanged.
        /// </summary>
        private string RelativeMir(string path)
        {
            try
            {
                // Adding one separator keeps a sibling such as "Mir2000" from passing the prefix
                // test.
                string root = Path.GetFullPath(Mir200).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(path);
                if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return "Mir200\\" + full.Substring(root.Length);
            }
            catch { }
            return path;
        }

        /// <summary>
        /// Uses the same block rule as the timer renaming, but on an array and with TrimStart.
        /// index must be a valid line, and the lines are joined with "\n".
        /// </summary>
        private static string LabelBlock(string[] lines, int index)
        {
            int e = index + 1;
            while (e < lines.Length && !lines[e].TrimStart().StartsWith("[@")) e++;
            return string.Join("\n", lines.Skip(index).Take(e - index).ToArray());
        }

        /// <summary>
        /// Any text containing "DUMMY" in any case passes, which includes "isdummy".
        /// </summary>
        private static bool HasDummyWord(string text)
        {
            return text.IndexOf("ISDUMMY", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("DUMMY", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("假人", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Writes a heading, the label count, at most 40 labels, and at most 25 matching lines.
        /// Extra keys widen the dummy-word match case-insensitively, and read errors become a
        /// report line instead of an exception.
        /// </summary>
        private void AppendFileReport(StringBuilder sb, string title, string path, string[] extraKeys)
        {
            sb.AppendLine("【" + title + "】" + RelativeMir(path));
            if (!File.Exists(path)) { sb.AppendLine("  不存在"); return; }
            try
            {
                string[] lines = File.ReadAllLines(path, Gbk);
                List<string> labels = new List<string>();
                foreach (string line in lines) { string t = line.Trim(); if (t.StartsWith("[@")) labels.Add(t); }
                sb.AppendLine("  标签数：" + labels.Count);
                if (labels.Count > 0) sb.AppendLine("  标签：" + string.Join("  ", labels.Take(40).ToArray()) + (labels.Count > 40 ? " ..." : ""));
                int hit = 0;
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    bool ok = HasDummyWord(line);
                    if (!ok && extraKeys != null)
                        foreach (string key in extraKeys)
                            if (line.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0) { ok = true; break; }
                    if (ok)
                    {
                        hit++;
                        // Line numbers are 1-based. With 30 hits, 25 are listed and the line after
                        // the loop reports the remaining 5.
                        if (hit <= 25) sb.AppendLine("    L" + (i + 1) + ": " + line.Trim());
                    }
                }
                if (hit == 0) sb.AppendLine("  未发现假人相关行");
                else if (hit > 25) sb.AppendLine("    ... 还有 " + (hit - 25) + " 行");
            }
            catch (Exception ex) { sb.AppendLine("  读取失败：" + ex.Message); }
        }

        /// <summary>
        /// Lists every exact timer label, marking it as dummy or other script and flagging
        /// configured numbers. It then notes configured numbers that have no label yet. Read errors
        /// from QManage propagate to the caller.
        /// </summary>
        private void AppendTimerReport(StringBuilder sb)
        {
            sb.AppendLine("【QManage 定时器占用】");
            if (!File.Exists(QManage)) { sb.AppendLine("  QManage.txt 不存在"); return; }
            string[] lines = File.ReadAllLines(QManage, Gbk);
            List<int> current = new List<int> { numTimerAI.Value, numTimerClear.Value, numTimerReturn.Value, numTimerPK.Value, numTimerExp.Value };
            bool any = false;
            for (int i = 0; i < lines.Length; i++)
            {
                Match m = Regex.Match(lines[i].Trim(), @"^\[@OnTimer(\d+)\]$");
                if (!m.Success) continue;
                any = true;
                int id;
                // A digit string too large for int, such as 99999999999, fails to parse. Its label
                // still sets any but is not listed.
                if (!int.TryParse(m.Groups[1].Value, out id)) continue;
                string body = LabelBlock(lines, i);
                bool dummy = HasDummyWord(body);
                string kind = dummy ? "假人脚本" : "其他脚本";
                if (current.Contains(id)) kind += " | 当前配置编号";
                sb.AppendLine("  [@OnTimer" + id + "] -> " + kind);
            }
            if (!any) sb.AppendLine("  没有任何 [@OnTimerN] 标签");
            // Distinct reports a number once even when two timers share it; zero and negative ids
            // are skipped.
            foreach (int id in current.Distinct())
            {
                if (id <= 0) continue;
                bool exists = lines.Any(delegate(string l) { return l.Trim() == "[@OnTimer" + id + "]"; });
                if (!exists) sb.AppendLine("  当前配置 " + id + "：未占用，安装时会创建");
            }
        }

        /// <summary>
        /// Returns 0, 1 or 2 for warrior, wizard or taoist, and -1 for none. Warrior is tested
        /// first, so a condition naming several jobs resolves to the earliest rule.
        /// </summary>
        private static int GetJobCode(string condition)
        {
            string c = condition ?? "";
            if (Regex.IsMatch(c, @"(?i)checkjob\s+(?:warrior|warr)\b") || c.Contains("战士")) return 0;
            if (Regex.IsMatch(c, @"(?i)checkjob\s+(?:wizard|wiz)\b") || c.Contains("法师")) return 1;
            if (Regex.IsMatch(c, @"(?i)checkjob\s+(?:taoist|taos|tao)\b") || c.Contains("道士")) return 2;
            return -1;
        }
        private static bool IsNewHumanCondition(string condition)
        {
            return Regex.IsMatch(condition ?? "", @"(?i)\b(?:ISNEWHUMAN|NEWHUMAN|NEWPLAYER)\b") || (condition ?? "").Contains("新人");
        }
        private static bool HasLevelCondition(string condition)
        {
            return Regex.IsMatch(condition ?? "", @"(?i)\b(?:CHECKLEVELEX|CHECKLEVEL|LEVEL)\b");
        }
        /// <summary>
        /// Reads only the "=" form: "CHECKLEVEL = 1" gives 1, while "CHECKLEVEL &gt; 1" or a value
        /// too large for int gives -1.
        /// </summary>
        private static int GetExactLevel(string condition)
        {
            Match m = Regex.Match(condition ?? "", @"(?i)\b(?:CHECKLEVELEX|CHECKLEVEL|LEVEL)\s*=\s*(\d+)");
            int v; return m.Success && int.TryParse(m.Groups[1].Value, out v) ? v : -1;
        }
        private static bool IsFemaleCondition(string condition)
        {
            // .NET counts CJK characters as word characters, so "女" matches only when non-word
            // characters surround it, as in "GENDER 女".
            return Regex.IsMatch(condition ?? "", @"(?i)\b(?:gender\s+(?:woman|female)|女)\b");
        }
        /// <summary>
        /// Maps an item name to a slot by keyword, and the first hit wins. "木剑" gives 1, and a name
        /// matching nothing gives -1.
        /// </summary>
        private static int GuessEquipSlot(string item)
        {
            string t = item ?? "";
            if (t.Contains("衣服") || t.Contains("盔甲") || t.Contains("战衣") || t.Contains("长袍") || t.Contains("布衣")) return 0;
            if (t.Contains("剑") || t.Contains("刀") || t.Contains("杖") || t.Contains("斧") || t.Contains("锤") || t.Contains("弓") || t.Contains("刃")) return 1;
            if (t.Contains("头盔")) return 4;
            if (t.Contains("项链")) return 3;
            if (t.Contains("手镯")) return 5;
            if (t.Contains("戒指")) return 7;
            if (t.Contains("命符") || t.Contains("护符")) return 9;
            if (t.Contains("腰带")) return 10;
            if (t.Contains("靴") || t.Contains("鞋")) return 11;
            if (t.Contains("宝石")) return 12;
            if (t.Contains("斗笠")) return 13;
            if (t.Contains("军鼓") || t.Contains("战鼓")) return 14;
            if (t.Contains("盾")) return 16;
            return -1;
        }
        private List<string> GetPlayerScriptCandidates()
        {
            List<string> result = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Fixed paths are added first and in this order, followed by keyword-named .txt files
            // found recursively under Quest and Market_Def.
            string[] exact = {
                Path.Combine(Envir, "QuestDiary", "游戏登陆", "登陆脚本.txt"),
                Path.Combine(Envir, "QuestDiary", "游戏登陆", "新人礼物.txt"),
                Path.Combine(Envir, "MapQuest_Def", "QManage.txt")
            };
            foreach (string path in exact) if (File.Exists(path) && seen.Add(path)) result.Add(path);
            string[] roots = { Quest, Path.Combine(Envir, "Market_Def") };
            foreach (string root in roots)
            {
                if (!Directory.Exists(root)) continue;
                foreach (string file in Directory.GetFiles(root, "*.txt", SearchOption.AllDirectories))
                {
                    string name = Path.GetFileNameWithoutExtension(file);
                    if (name.Contains("登陆") || name.Contains("登录") || name.Contains("新人") || name.Contains("新手") || name.Contains("上线") || name.Contains("升级") || name.Contains("等级") || name.Contains("装备"))
                        if (seen.Add(file)) result.Add(file);
                }
            }
            return result;
        }
        private void DetectPlayerEquipment() { DetectPlayerEquipment(true); }
        /// <summary>
        /// The show flag controls only the message box; the report is always logged.
        /// </summary>
        private void DetectPlayerEquipment(bool show)
        {
            if (!ValidateTarget(false)) return;
            List<string> candidates = GetPlayerScriptCandidates();
            // There is one array per job, indexed like EquipSlots, so entry i is later written
            // into that job's i-th field.
            string[][] found = new string[3][] { new string[EquipSlots.Length], new string[EquipSlots.Length], new string[EquipSlots.Length] };
            bool any = false;
            foreach (string file in candidates)
            {
                if (!File.Exists(file)) continue;
                any = true;
                string[] lines = File.ReadAllLines(file, Gbk);
                for (int i = 0; i < lines.Length; i++)
                {
                    if (!lines[i].Trim().Equals("#IF", StringComparison.OrdinalIgnoreCase)) continue;
                    int act = -1;
                    // The condition is the lines between #IF and #ACT. A #IF with no #ACT before
                    // another #IF or label is skipped.
                    for (int j = i + 1; j < lines.Length; j++) {
                        string t = lines[j].Trim();
                        if (t.Equals("#ACT", StringComparison.OrdinalIgnoreCase)) { act = j; break; }
                        if (t.StartsWith("#IF", StringComparison.OrdinalIgnoreCase) || t.StartsWith("[@")) break;
                    }
                    if (act < 0) continue;
                    StringBuilder cb = new StringBuilder();
                    for (int j = i + 1; j < act; j++) cb.AppendLine(lines[j]);
                    string condition = cb.ToString();
                    if (condition.IndexOf("ISDUMMY", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    // Level-gated blocks are ignored unless they also name a new-player check. For
                    // example, "CHECKJOB WARRIOR" with "CHECKLEVEL > 10" is skipped.
                    if (!IsNewHumanCondition(condition) && HasLevelCondition(condition)) continue;
                    if (IsFemaleCondition(condition)) continue;
                    int job = GetJobCode(condition);
                    bool allJobs = job < 0;
                    // A block for all jobs that has any level condition is skipped even when it
                    // names a new-player check.
                    if (allJobs && HasLevelCondition(condition)) continue;
                    for (int j = act + 1; j < lines.Length; j++)
                    {
                        string t = lines[j].Trim();
                        // Action lines end at the next #IF, #ELSEACT, label, or closing brace.
                        if (t.StartsWith("#IF", StringComparison.OrdinalIgnoreCase) ||
                            t.StartsWith("#ELSEACT", StringComparison.OrdinalIgnoreCase) ||
                            t.StartsWith("[@") || t == "}")
                            break;
                        int comment = t.IndexOf(';');
                        if (comment >= 0) t = t.Substring(0, comment).Trim();
                        // An explicit equip command always overwrites the slot's value, so a later
                        // block or file wins.
                        Match take = Regex.Match(t, @"(?i)^(?:AutoTakeOnItem|TakeOnItem|TakeOn|EquipItem)\s+(.+?)\s+(\d+)\s*$");
                        if (take.Success)
                        {
                            string item = take.Groups[1].Value.Trim(); int pos;
                            // Names containing "$", "<" or ">" are skipped.
                            if (item.Contains("$") || item.Contains("<") || item.Contains(">")) continue;
                            if (item.Contains("药") || item.Contains("雪霜") || item.Contains("魔血石") || item.Contains("苹果") || item.Contains("勋章")) continue;
                            if (!int.TryParse(take.Groups[2].Value, out pos)) continue;
                            int slot = Array.IndexOf(EquipSlots, pos); if (slot < 0) continue;
                            // A condition with no job fills the same slot for all three jobs.
                            if (allJobs) for (int c = 0; c < 3; c++) found[c][slot] = item; else found[job][slot] = item;
                            continue;
                        }
                        // GIVE with a count of exactly 1 fills only empty slots, with the slot
                        // guessed from the name. A later take-on line can still replace it, but a
                        // later GIVE cannot.
                        Match give = Regex.Match(t, @"(?i)^(?:give|giveitem)\s+(.+?)\s+1\s*$");
                        if (give.Success)
                        {
                            string item = give.Groups[1].Value.Trim();
                            if (item.Contains("$") || item.Contains("<") || item.Contains(">")) continue;
                            int slot = GuessEquipSlot(item); int index = Array.IndexOf(EquipSlots, slot); if (index < 0) continue;
                            if (allJobs) { for (int c = 0; c < 3; c++) if (string.IsNullOrEmpty(found[c][index])) found[c][index] = item; }
                            else if (string.IsNullOrEmpty(found[job][index])) found[job][index] = item;
                        }
                    }
                }
            }
            // any is set when at least one candidate file exists. Without one, the boxes are left
            // as they are.
            if (!any) { MessageBox.Show(this, "没有找到目标服的登录脚本。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            int[] counts = new int[3]; int total = 0;
            for (int job = 0; job < 3; job++)
            {
                TextBox[] fields = EquipFields(job); if (fields == null) continue;
                for (int i = 0; i < fields.Length; i++)
                {
                    // Every field is overwritten, so slots with no detected item are cleared to
                    // "".
                    string v = found[job][i] ?? ""; fields[i].Text = v;
                    if (v.Length > 0) { counts[job]++; total++; }
                }
            }
            string report = "玩家登录装备检测结果：\r\n\r\n战士 " + counts[0] + " 件\r\n法师 " + counts[1] + " 件\r\n道士 " + counts[2] + " 件\r\n\r\n" + (total > 0 ? "已自动填入假人出生装备配置。" : "没有检测到目标服新手装备，出生装备已清空（1 级假人默认只穿布衣+木剑）。");
            Log(report); if (show) MessageBox.Show(this, report, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Calls the overload with true.
        /// </summary>
        private void DetectPlayerSkillLevels() { DetectPlayerSkillLevels(true); }
    }
}
