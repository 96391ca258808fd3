/*
 * Writes the form's current settings into the dummy script files of a target server. ApplySettings
 * is the entry point: it reads timer ids from QManage first, then rewrites the login, pickup,
 * control, QManage, robot, auto-run, setup, map and bag-clear files in turn. Most edits are regex
 * substitutions on lines that are already there. ApplyBehaviorSettings regenerates the behavior
 * script and hooks it into the login file. ExtensionCall turns each configured "file@label" entry
 * into a #CALL line, copying market scripts into the Quest folder when needed.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;

namespace DummyConfiguratorV2
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Carries values from ApplySettings into the MatchEvaluator callbacks of Regex.Replace,
        /// which take only the match as an argument.
        /// </summary>
        private sealed class SettingsContext
        {
            /// <summary>
            /// Gives the callbacks access to the form's numeric controls and to BuildGearBlocks.
            /// </summary>
            public MainForm Owner;
            public int guildLevel;
            public int joinLevel;
            /// <summary>
            /// Set by ApplySettings to 9999 when chkActive is unchecked.
            /// </summary>
            public int pkLevel;
            /// <summary>
            /// Holds three equipment maps, from GetEquipment(0), (1) and (2), which BuildGearBlocks
            /// turns into script text.
            /// </summary>
            public Dictionary<int, string>[] equips;
            /// <summary>
            /// Counts matches seen by ReplaceLevelRandom; it must be reset to -1 before each
            /// Regex.Replace so that the first match gets index 0.
            /// </summary>
            public int levelIndex;

            // Matches 0, 1 and 2 are the guild creation, guild join and town PK branches, in the
            // order LoadFromTarget reads them back; later matches stay as they are.
            public string ReplaceLevelRandom(Match m)
            {
                // Increments before the branch test, so the -1 set by ApplySettings makes the
                // first match index 0.
                levelIndex++;
                int level, chance;
                if (levelIndex == 0) { level = guildLevel; chance = Owner.numGuildChance.Value; }
                else if (levelIndex == 1) { level = joinLevel; chance = Owner.numJoinChance.Value; }
                else if (levelIndex == 2) { level = pkLevel; chance = Owner.numPKChance.Value; }
                else return m.Value;
                // Rebuilds the line with the level test lowered by one, so a level of 35 gives
                // "CHECKLEVELEX > 34" and passes at level 35 and above. Group 1, the text up to
                // and including "RANDOM ", is kept, and the chance is appended after it.
                return "CHECKLEVELEX > " + (level - 1) + m.Groups[1].Value + chance;
            }

            /// <summary>
            /// Ignores the matched text and replaces the whole fallback gear section with freshly
            /// built blocks.
            /// </summary>
            public string ReplaceFallbackEquipment(Match m)
            {
                return Owner.BuildGearBlocks(equips);
            }
        }

        /// <summary>
        /// Turns a "file@label" spec into a #CALL line, or into an empty string when the spec is
        /// blank or has no file part or no label. The result is checked in this order: a script
        /// already under Quest is called in place; a script under Envir\Market_Def is copied into
        /// Quest and the copy is called; otherwise the call points at the relative path unchanged.
        /// </summary>
        private string ExtensionCall(string spec)
        {
            spec = (spec ?? "").Trim();
            if (spec.Length == 0) return "";
            // Splits on the last '@' so a file name containing '@' keeps it. An '@' at index 0
            // means there is no file, and one at the end means there is no label.
            int at = spec.LastIndexOf('@');
            if (at <= 0 || at >= spec.Length - 1) return "";
            string file = spec.Substring(0, at).Trim();
            string label = spec.Substring(at + 1).Trim();
            // Replaces a leading Mir200\Envir, Envir or QuestDiary folder with a single backslash.
            // For example, "Envir\Market_Def\a.txt" becomes "\Market_Def\a.txt", and the next two
            // steps reduce it to "a.txt".
            file = Regex.Replace(file, "^\\\\?(?:Mir200\\\\Envir|Envir|QuestDiary)\\\\?", "\\", RegexOptions.IgnoreCase);
            string relative = file.TrimStart('\\');
            if (relative.StartsWith("Market_Def\\", StringComparison.OrdinalIgnoreCase))
                relative = relative.Substring("Market_Def\\".Length);
            string questPath = Path.Combine(Quest, relative);
            if (File.Exists(questPath))
                return "#CALL [\\" + relative + "] @" + label;
            string marketDir = Path.Combine(Envir, "Market_Def");
            string marketPath = Path.Combine(marketDir, relative);
            if (!File.Exists(marketPath))
            {
                string baseName = Path.GetFileNameWithoutExtension(marketPath);
                // Falls back to a recursive search for "<base>*.txt" and keeps the shortest full
                // path, so "a" prefers "Market_Def\a.txt" over "Market_Def\sub\abc.txt".
                string found = Directory.Exists(marketDir)
                    ? Directory.GetFiles(marketDir, baseName + "*.txt", SearchOption.AllDirectories).OrderBy(x => x.Length).FirstOrDefault()
                    : null;
                if (found != null)
                {
                    marketPath = found;
                    // Recomputes the relative path from the file that was found, so the flattened
                    // copy name reflects its subfolder.
                    relative = marketPath.Substring(marketDir.Length).TrimStart('\\');
                }
            }
            if (File.Exists(marketPath))
            {
                // Flattens the subfolder path into one file name, so "sub\a.txt" becomes
                // "烽火假人外部_sub_a.txt" in the Quest root.
                string flatName = relative.Replace("\\", "_").Replace("/", "_");
                if (!flatName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                    flatName += ".txt";
                string targetName = "烽火假人外部_" + flatName;
                string targetPath = Path.Combine(Quest, targetName);
                string script = ReadAll(marketPath);
                // Drops a leading "()" line and then a leading "%<digits>" line, in that order,
                // before the label's block is extracted.
                script = Regex.Replace(script, "^\\s*\\(\\)\\s*\\r?\\n", "");
                script = Regex.Replace(script, "^\\s*%\\d+\\s*\\r?\\n", "");
                string block = ExtractActionBlock(script, label);
                // Writes just the labelled block when ExtractActionBlock finds it, and otherwise
                // the whole script after brace normalization. Each call rewrites the copy again.
                WriteAll(targetPath, block ?? NormalizeScriptBraces(script));
                Log("已生成目标服外部功能兼容规则。");
                return "#CALL [\\" + targetName + "] @" + label;
            }
            // Returns a path that was found in neither folder; the #CALL is still written.
            return "#CALL [\\" + relative + "] @" + label;
        }

        /// <summary>
        /// Rebuilds the behavior script from scratch, then patches the login file so that it calls
        /// the login and level sections. It does nothing when DummyDir is missing. It reads
        /// LoginFile itself, so it sees whatever ApplySettings has just written there.
        /// </summary>
        private void ApplyBehaviorSettings()
        {
            if (!Directory.Exists(DummyDir)) return;
            string behaviorFile = Path.Combine(DummyDir, "假人行为.txt");
            string dirName = Path.GetFileName(DummyDir);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("[@登录行为]");
            sb.AppendLine("{");
            sb.AppendLine("#IF");
            sb.AppendLine("ISDUMMY");
            sb.AppendLine("#ACT");
            sb.AppendLine("SET [222] 0");
            // First pass: entries with an interval of zero or less are called once at login, each
            // guarded by ISDUMMY and an optional RANDOM.
            for (int i = 0; i < extensionCalls.Length; i++)
            {
                string call = ExtensionCall(extensionCalls[i]);
                if (call.Length != 0 && extensionIntervals[i] <= 0)
                {
                    sb.AppendLine("#IF");
                    sb.AppendLine("ISDUMMY");
                    if (extensionChances[i] > 0)
                        sb.AppendLine("RANDOM " + extensionChances[i]);
                    sb.AppendLine("#ACT");
                    sb.AppendLine(call);
                }
            }
            // Second pass: entries with a positive interval are scheduled instead of called. The
            // delay is capped at 86400 seconds and converted to milliseconds, so 30 seconds gives
            // "DELAYGOTO 30000 @目标服功能<i>".
            for (int i = 0; i < extensionCalls.Length; i++)
            {
                string call = ExtensionCall(extensionCalls[i]);
                if (call.Length != 0 && extensionIntervals[i] > 0)
                {
                    int seconds = Math.Min(extensionIntervals[i], 86400);
                    sb.AppendLine("#IF");
                    sb.AppendLine("ISDUMMY");
                    if (extensionChances[i] > 0)
                        sb.AppendLine("RANDOM " + extensionChances[i]);
                    sb.AppendLine("#ACT");
                    sb.AppendLine("DELAYGOTO " + (seconds * 1000) + " @目标服功能" + i);
                }
            }
            sb.AppendLine("}");
            sb.AppendLine();
            sb.AppendLine("[@定时行为]");
            sb.AppendLine("{");
            sb.AppendLine("#IF");
            sb.AppendLine("ISDUMMY");
            sb.AppendLine("#ACT");
            sb.AppendLine("; 定时走动，避免假人站桩");
            sb.AppendLine("MOVR P1 321 339");
            sb.AppendLine("MOVR P2 321 339");
            sb.AppendLine("DUMMYGOTO <$STR(P1)> <$STR(P2)>");
            sb.AppendLine("DUMMYSTART");
            sb.AppendLine("}");
            sb.AppendLine();
            sb.AppendLine("[@假人升级]");
            sb.AppendLine("{");
            sb.AppendLine("#IF");
            sb.AppendLine("ISDUMMY");
            // Clamps any dummy above numMax back down to numMax.
            sb.AppendLine("CHECKLEVELEX > " + numMax.Value);
            sb.AppendLine("#ACT");
            sb.AppendLine("CHANGELEVEL = " + numMax.Value);
            sb.AppendLine("SETAUTOGETEXP 1 0 0 * 0");
            sb.AppendLine("#IF");
            sb.AppendLine("ISDUMMY");
            sb.AppendLine("#ACT");
            // The following three commands remove the S12 line from the dummy's own config file
            // and add "Level=<current level>" in its place.
            sb.AppendLine("; 等级写回假人配置，避免重登/重启被旧 Level 重置");
            sb.AppendLine("GetRandomText ..\\QuestDiary\\" + dirName + "\\假人配置\\<$USERNAME>.txt S12 12");
            sb.AppendLine("DelTextList ..\\QuestDiary\\" + dirName + "\\假人配置\\<$USERNAME>.txt <$STR(S12)>");
            sb.AppendLine("AddTextListEx ..\\QuestDiary\\" + dirName + "\\假人配置\\<$USERNAME>.txt Level=<$LEVEL> 12");
            sb.AppendLine("}");
            // Emits one self-rescheduling section per interval entry. It uses the same condition
            // and the same index i as the second pass, so every DELAYGOTO target emitted there has
            // a matching section here.
            for (int i = 0; i < extensionCalls.Length; i++)
            {
                string call = ExtensionCall(extensionCalls[i]);
                if (call.Length != 0 && extensionIntervals[i] > 0)
                {
                    int seconds = Math.Min(extensionIntervals[i], 86400);
                    sb.AppendLine();
                    sb.AppendLine("[@目标服功能" + i + "]");
                    sb.AppendLine("{");
                    sb.AppendLine("#IF");
                    sb.AppendLine("ISDUMMY");
                    if (extensionChances[i] > 0)
                        sb.AppendLine("RANDOM " + extensionChances[i]);
                    sb.AppendLine("#ACT");
                    sb.AppendLine(call);
                    // Re-arms the same label after each run, so the call repeats every interval
                    // for as long as the dummy exists.
                    sb.AppendLine("DELAYGOTO " + (seconds * 1000) + " @目标服功能" + i);
                    sb.AppendLine("}");
                }
            }
            WriteAll(behaviorFile, sb.ToString());
            RefreshControlHeader();
            // These exact strings are also used as substrings below, to detect and place the
            // hooks.
            string loginCall = "#CALL [\\" + dirName + "\\假人行为.txt] @登录行为";
            string levelCall = "#CALL [\\" + dirName + "\\假人行为.txt] @假人升级";
            string login = ReadAll(LoginFile);
            bool changed = false;
            // Inserts the login hook only once: directly after the first "MOV D23 <n>" line, or at
            // the end of the text when that line has no newline. Nothing is inserted when there is
            // no such line.
            if (login.IndexOf("@登录行为", StringComparison.OrdinalIgnoreCase) < 0)
            {
                Match match = Regex.Match(login, "(?m)^MOV\\s+D23\\s+\\d+\\s*$");
                if (match.Success)
                {
                    int lineEnd = login.IndexOf('\n', match.Index);
                    int insertAt = lineEnd >= 0 ? lineEnd + 1 : login.Length;
                    login = login.Insert(insertAt, loginCall + "\r\n");
                    changed = true;
                }
            }
            if (login.IndexOf("@假人升级", StringComparison.OrdinalIgnoreCase) < 0)
            {
                // The level hook goes after every bare DUMMYSTART line. If there is none, it goes
                // just before the login hook, when that hook exists.
                if (Regex.IsMatch(login, "(?m)^DUMMYSTART\\s*$"))
                {
                    login = Regex.Replace(login, "(?m)^DUMMYSTART\\s*$", "DUMMYSTART\r\n" + levelCall);
                    changed = true;
                }
                else if (login.IndexOf(loginCall, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    login = login.Replace(loginCall, levelCall + "\r\n" + loginCall);
                    changed = true;
                }
            }
            // Rewrites the login file only when a hook was actually added.
            if (changed)
                WriteAll(LoginFile, login);
            Log("行为开关已应用。");
        }

        /// <summary>
        /// Applies every setting to the target and returns whether it succeeded. Any exception is
        /// logged in full, shown in a message box and turned into false. Files written before the
        /// failure stay written, apart from the optional backup taken first.
        /// </summary>
        private bool ApplySettings(bool backup)
        {
            if (!ValidateTarget(true)) return false;
            try
            {
                SettingsContext context = new SettingsContext();
                context.Owner = this;
                if (backup)
                {
                    lastBackup = BackupTarget();
                    Log("备份完成：" + lastBackup);
                }
                int startLevel = numStart.Value;
                context.guildLevel = numGuildLevel.Value;
                context.joinLevel = numJoinLevel.Value;
                context.pkLevel = chkActive.Checked ? numPKLevel.Value : 9999;
                string homeMap = NormalizeMapCode(txtHomeMap.Text);
                int homeX = numHomeX.Value;
                int homeY = numHomeY.Value;
                string pkMap = NormalizeMapCode(txtPKMap.Text);
                context.equips = new Dictionary<int, string>[] { GetEquipment(0), GetEquipment(1), GetEquipment(2) };
                // QManage is read before anything is written. The timer ids found in it drive the
                // renumbering of timers in the login, control and QManage files.
                string qmanage = ReadAll(QManage);
                int aiTimerId, clearTimerId, pkTimerId, returnTimerId, expTimerId;
                GetQManageTimerIds(qmanage, out aiTimerId, out clearTimerId, out pkTimerId, out returnTimerId, out expTimerId);

                string login = ReadAll(LoginFile);
                login = ReplaceTimerId(login, aiTimerId, numTimerAI.Value);
                // The fixed ids 210, 211 and 212 are the same defaults GetQManageTimerIds falls
                // back to, so timers still carrying a default id are renumbered too.
                login = ReplaceTimerId(login, 210, numTimerAI.Value);
                login = ReplaceTimerId(login, clearTimerId, numTimerClear.Value);
                login = ReplaceTimerId(login, 211, numTimerClear.Value);
                login = ReplaceTimerId(login, expTimerId, numTimerExp.Value);
                login = ReplaceTimerId(login, 212, numTimerExp.Value);
                login = Regex.Replace(login, "(?m)^MOV\\s+D22\\s+\\d+", "MOV D22 0");
                // Turns AutoPickUpItem off (0) for pickup mode 3 and on (1) for every other mode.
                login = Regex.Replace(login, "(?m)^(AddTextListEx [^\\r\\n]*?AutoPickUpItem=)\\d+", "${1}" + (PickupModeValue == 3 ? "0" : "1"));
                // Empties the UseSkill= value and keeps the trailing number.
                login = Regex.Replace(login, "(?m)^(AddTextListEx [^\\r\\n]*?UseSkill=)[^\\r\\n]*?(\\s+\\d+\\s*)$", "${1}${2}");
                login = Regex.Replace(login, "(?m)^MOV\\s+D23\\s+\\d+", "MOV D23 " + txtD23.Text.Trim());
                login = login.Replace("重盔甲(女)", "重盔甲(男)");
                login = login.Replace("布衣(女)", "布衣(男)");
                login = Regex.Replace(login, "(?m)^CHANGELEVEL\\s*=\\s*\\d+", "CHANGELEVEL = " + startLevel);
                login = Regex.Replace(login, "(?m)^(AddTextListEx [^\\r\\n]*? Level=)\\d+( 12)$", "${1}" + startLevel + "${2}");
                // Empties each UseItems<n>= value and keeps the trailing count. Group 2 is all
                // digits, so TryParse fails only on overflow, and then the line is left as it was.
                login = Regex.Replace(login, "(?m)^(\\s*AddTextListEx [^\\r\\n]*?UseItem[sS](\\d+)=)([^\\r\\n]*?)(\\s+\\d+)\\r?$", m =>
                {
                    int slot;
                    return int.TryParse(m.Groups[2].Value, out slot) ? m.Groups[1].Value + m.Groups[4].Value : m.Value;
                });
                // Lazily replaces everything from the ";----------------" line mentioning 兜底 up
                // to, but not including, the "#IF / ISDUMMY / NOT CHECKUSEITEM 0" block with the
                // gear blocks built from context.equips.
                login = Regex.Replace(login, "(?s);----------------\\s*兜底[^\\r\\n]*\\r?\\n.*?(?=#IF\\r?\\nISDUMMY\\r?\\nNOT CHECKUSEITEM 0)", context.ReplaceFallbackEquipment);
                login = Regex.Replace(login, "(?m)^MAPMOVE\\s+\\S+\\s+\\d+\\s+\\d+", "MAPMOVE " + homeMap + " " + homeX + " " + homeY);
                // Renames any remaining New33 references after the MAPMOVE lines have been
                // rewritten with explicit coordinates.
                login = login.Replace("New33", homeMap);
                login = Regex.Replace(login, "(?m)^SetOnTimer\\s+" + numTimerAI.Value + "\\s+\\d+", "SetOnTimer " + numTimerAI.Value + " " + numAITimer.Value);
                login = Regex.Replace(login, "(?m)^SetOnTimer\\s+" + numTimerClear.Value + "\\s+\\d+", "SetOnTimer " + numTimerClear.Value + " " + numClearTimer.Value);
                if (numExp.Value > 0)
                    login = EnsureLoginTimer(login, numTimerExp.Value, 1);
                string timerLines = "SetOnTimer " + numTimerAI.Value + " " + numAITimer.Value
                    + "\r\nSetOnTimer " + numTimerClear.Value + " " + numClearTimer.Value
                    + "\r\nSetOnTimer " + numTimerExp.Value + " 1\r\n";
                string dirName = Path.GetFileName(DummyDir);
                // Replaces every bare DUMMYSTART line with the timer starts, DUMMYSTART and both
                // #CALL hooks. This happens only while the control call is absent, so a second
                // apply does not duplicate it. It also means ApplyBehaviorSettings later finds
                // @假人升级 already present.
                string startBlock = timerLines + "DUMMYSTART\r\n#CALL [\\" + dirName + "\\假人行为.txt] @假人升级\r\n#CALL [\\" + dirName + "\\假人控制.txt] @一号控制-A";
                if (login.IndexOf("#CALL [\\" + dirName + "\\假人控制.txt] @一号控制-A") < 0)
                    login = Regex.Replace(login, "(?m)^DUMMYSTART\\s*$", startBlock);
                WriteAll(LoginFile, login);

                string pickupFile = Path.Combine(DummyDir, "假人拾取.txt");
                WriteAll(pickupFile, BuildPickupScript(PickupModeValue));
                Log("拾取方式已应用：" + (cmbPickup == null ? "" : cmbPickup.Text));

                string control = ReadAll(ControlFile);
                control = ReplaceTimerId(control, aiTimerId, numTimerAI.Value);
                control = ReplaceTimerId(control, pkTimerId, numTimerPK.Value);
                control = ReplaceTimerId(control, 93, numTimerPK.Value);
                // Resets the match counter so the three level branches map to guild, join and PK
                // in order.
                context.levelIndex = -1;
                // The lazy gap of up to 250 characters ties each "CHECKLEVELEX >" to the nearest
                // following RANDOM. A branch with no RANDOM within range is not matched and does
                // not advance the counter.
                control = Regex.Replace(control, "(?m)^CHECKLEVELEX\\s*>\\s*\\d+([\\s\\S]{0,250}?RANDOM\\s+)\\d+", context.ReplaceLevelRandom);
                // Every "CHECKLEVELEX < n" branch that has a RANDOM within 100 characters is
                // rewritten to "CHECKLEVELEX < 0" with a RANDOM of 1000000.
                control = Regex.Replace(control, "(?m)^CHECKLEVELEX\\s*<\\s*\\d+([\\s\\S]{0,100}?RANDOM\\s+)\\d+", "CHECKLEVELEX < 0${1}1000000");
                control = Regex.Replace(control, "(?m)^MOV\\s+A92\\s+\\d+", "MOV A92 " + numMembers.Value);
                control = Regex.Replace(control, "(?m)^SetOnTimer\\s+" + numTimerAI.Value + "\\s+\\d+", "SetOnTimer " + numTimerAI.Value + " " + numAITimer.Value);
                // Only MAPMOVE lines whose X coordinate is <$STR(P1)> get the PK map;
                // fixed-coordinate moves are handled on the next line.
                control = Regex.Replace(control, "(?m)^(MAPMOVE\\s+)\\S+(\\s+<\\$STR\\(P1\\)>)", "${1}" + pkMap + "${2}");
                control = Regex.Replace(control, "(?m)^MAPMOVE\\s+New33\\s+\\d+\\s+\\d+", "MAPMOVE " + homeMap + " " + homeX + " " + homeY);
                control = Regex.Replace(control, "(?m)^SetOnTimer\\s+" + numTimerPK.Value + "\\s+\\d+", "SetOnTimer " + numTimerPK.Value + " " + numPKReturnTimer.Value);
                control = ReplaceControlRandoms(control);
                control = control.Replace("New33", homeMap);
                WriteAll(ControlFile, control);

                ApplyJobAndSkillSettings();
                ApplyBehaviorSettings();

                // Mirrors the numeric controls into the G/A text boxes and defaults blank ones to
                // "0". The QManage substitutions below read from these boxes, not from the numeric
                // controls.
                txtG471.Text = chkSiege.Checked ? "1" : "0";
                txtG479.Text = numCount.Value.ToString();
                txtG391Min.Text = numGuildMin.Value.ToString();
                txtG391Max.Text = numGuildMax.Value.ToString();
                txtA92.Text = numMembers.Value.ToString();
                if ((txtG478.Text ?? "").Trim().Length == 0) txtG478.Text = "0";
                if ((txtG417.Text ?? "").Trim().Length == 0) txtG417.Text = "0";
                if ((txtG364.Text ?? "").Trim().Length == 0) txtG364.Text = "0";

                qmanage = Regex.Replace(qmanage, "(?m)^MOV\\s+G471\\s+\\d+", "MOV G471 " + txtG471.Text.Trim());
                qmanage = Regex.Replace(qmanage, "(?m)^MOV\\s+G478\\s+\\d+", "MOV G478 " + txtG478.Text.Trim());
                qmanage = Regex.Replace(qmanage, "(?m)^MOV\\s+G479\\s+\\d+", "MOV G479 " + txtG479.Text.Trim());
                qmanage = Regex.Replace(qmanage, "(?m)^MOVR\\s+G391\\s+\\d+\\s+\\d+", "MOVR G391 " + txtG391Min.Text.Trim() + " " + txtG391Max.Text.Trim());
                qmanage = Regex.Replace(qmanage, "(?m)^MOV\\s+G417\\s+\\d+", "MOV G417 " + txtG417.Text.Trim());
                qmanage = Regex.Replace(qmanage, "(?m)^MOV\\s+G364\\s+\\d+", "MOV G364 " + txtG364.Text.Trim());
                qmanage = Regex.Replace(qmanage, "(?m)^MOV\\s+A92\\s+\\d+", "MOV A92 " + txtA92.Text.Trim());
                // P1 and P2 become a 20-tile range around home, with each bound at least 1. With
                // homeX 5 the result is "MOVR P1 1 14".
                qmanage = Regex.Replace(qmanage, "(?m)^MOVR\\s+P1\\s+\\d+\\s+\\d+", "MOVR P1 " + Math.Max(1, homeX - 10) + " " + Math.Max(1, homeX + 9));
                qmanage = Regex.Replace(qmanage, "(?m)^MOVR\\s+P2\\s+\\d+\\s+\\d+", "MOVR P2 " + Math.Max(1, homeY - 10) + " " + Math.Max(1, homeY + 9));
                qmanage = Regex.Replace(qmanage, "(?m)^MAPMOVE\\s+New33\\s+\\d+\\s+\\d+", "MAPMOVE " + homeMap + " " + homeX + " " + homeY);
                qmanage = qmanage.Replace("New33", homeMap);
                qmanage = ReplaceTimerId(qmanage, aiTimerId, numTimerAI.Value);
                qmanage = ReplaceTimerId(qmanage, returnTimerId, numTimerReturn.Value);
                // Runs after the id renumbering above, so it works on the renumbered text.
                qmanage = RenameQManageTimers(qmanage);
                qmanage = EnsureExpTimer(qmanage, numExp.Value, numMax.Value, numTimerExp.Value);
                WriteAll(QManage, qmanage);

                string robot = ReadAll(RobotManage);
                robot = Regex.Replace(robot, "(?m)^EQUAL\\s+G478\\s+\\d+", "EQUAL G478 " + txtG478.Text.Trim());
                robot = Regex.Replace(robot, "(?m)^MOVR\\s+P1\\s+\\d+\\s+\\d+", "MOVR P1 " + Math.Max(1, homeX - 10) + " " + Math.Max(1, homeX + 9));
                robot = Regex.Replace(robot, "(?m)^MOVR\\s+P2\\s+\\d+\\s+\\d+", "MOVR P2 " + Math.Max(1, homeY - 10) + " " + Math.Max(1, homeY + 9));
                robot = Regex.Replace(robot, "(?m)^DUMMYLOGON\\s+\\S+\\s+", "DUMMYLOGON " + homeMap + " ");
                WriteAll(RobotManage, robot);

                string autoRun = ReadAll(AutoRunRobot);
                autoRun = Regex.Replace(autoRun, "SEC\\s+\\d+\\s+@假人系统触发", "SEC " + numInterval.Value + " @假人系统触发");
                WriteAll(AutoRunRobot, autoRun);

                string setup = ReadAll(SetupFile);
                setup = SetIni(setup, "DummyHomeMap", homeMap);
                setup = SetIni(setup, "DummyHomeX", homeX.ToString());
                setup = SetIni(setup, "DummyHomeY", homeY.ToString());
                setup = SetIni(setup, "DummyMapName", homeMap);
                setup = SetIni(setup, "DummyMapX", homeX.ToString());
                setup = SetIni(setup, "DummyMapY", homeY.ToString());
                setup = SetIni(setup, "DummyWarrorAttackTime", numAttack.Value.ToString());
                setup = SetIni(setup, "DummyWizardAttackTime", numCast.Value.ToString());
                setup = SetIni(setup, "DummyTaoistAttackTime", numCast.Value.ToString());
                setup = SetIni(setup, "DummyWarrorWalkTime", numMove.Value.ToString());
                setup = SetIni(setup, "DummyWizardWalkTime", numMove.Value.ToString());
                setup = SetIni(setup, "DummyTaoistWalkTime", numMove.Value.ToString());
                // Job and gender are written as 0 on every apply, whatever the form shows.
                setup = SetIni(setup, "DummyJob", "0");
                setup = SetIni(setup, "DummyGender", "0");
                WriteAll(SetupFile, setup);

                string mapText = BuildMapFile(GetMapRules(), chkActive.Checked, numReturnTimer.Value, numTimerReturn.Value);
                WriteAll(MapFile, mapText);

                // The bag-clear script is optional and is edited only if it already exists.
                string clearFile = Path.Combine(DummyDir, "自定义功能", "假人清包.txt");
                if (File.Exists(clearFile))
                {
                    string clearText = ReadAll(clearFile);
                    clearText = Regex.Replace(clearText, "(?m)^NOT CHECKBAGSIZE \\d+", "NOT CHECKBAGSIZE " + numClearBagLimit.Value);
                    string clearItems = NormalizeClearItems(txtClearItems.Text);
                    // Rewrites the item list and count on TakeBagItem lines that end in "0 0 0 0
                    // N1 0", keeping the separating whitespace.
                    clearText = Regex.Replace(clearText, "(?m)^(TakeBagItem\\s+)[^\\r\\n]*?(\\s+)\\d+(\\s+0 0 0 0 N1 0)$", "${1}" + clearItems + "${2}" + numClearItemCount.Value + "${3}");
                    WriteAll(clearFile, clearText);
                }
                // Runs last, after every file above has been written.
                EnsureDummyFiles(false);
                Log("设置已应用。");
                return true;
            }
            catch (Exception ex)
            {
                Log("应用设置失败：" + ex.ToString());
                MessageBox.Show(this, "应用设置失败：\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }
        }

        /// <summary>
        /// Collects up to ten map rows, skipping rows whose normalized map code is empty. A blank X
        /// or Y text box marks that coordinate as random rather than using the numeric value.
        /// </summary>
        private List<MapRule> GetMapRules()
        {
            List<MapRule> rules = new List<MapRule>();
            for (int i = 0; i < 10; i++)
            {
                string map = NormalizeMapCode(mapCode[i].Text);
                if (map.Length != 0)
                {
                    string name = "等级" + (i + 1);
                    bool randomX = (mapX[i].Text ?? "").Trim().Length == 0;
                    bool randomY = (mapY[i].Text ?? "").Trim().Length == 0;
                    rules.Add(new MapRule(name, mapLevel[i].Value, map, mapX[i].Value, mapY[i].Value, randomX, randomY));
                }
            }
            return rules;
        }

        /// <summary>
        /// Emits one branch per rule, highest level first, each ending in BREAK so the first
        /// passing branch wins. Every branch except the last is guarded by "CHECKLEVELEX &gt;
        /// Level-1", which means level ≥ Level. The last, lowest-level branch is unconditional and
        /// catches everyone else. With rules at levels 40, 20 and 1, a level 25 dummy fails "&gt;
        /// 39", passes "&gt; 19" and goes to the level 20 map. An empty list yields only the
        /// braces.
        /// </summary>
        private static string BuildMapFile(List<MapRule> rules, bool active, int returnTimer, int returnTimerId)
        {
            List<MapRule> ordered = rules.OrderByDescending(r => r.Level).ToList();
            // Attack mode 5 is used when chkActive is checked, and 6 otherwise.
            int attackMode = active ? 5 : 6;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("[@假人地图选择]");
            sb.AppendLine("{");
            for (int i = 0; i < ordered.Count; i++)
            {
                MapRule rule = ordered[i];
                sb.AppendLine("#IF");
                sb.AppendLine("ISDUMMY");
                if (i < ordered.Count - 1)
                    sb.AppendLine("CHECKLEVELEX > " + (rule.Level - 1));
                sb.AppendLine("#ACT");
                // Random coordinates are drawn from 1 to 300 into N$ variables just before the
                // move.
                if (rule.RandomX)
                    sb.AppendLine("MOVR N$假人目标X 1 300");
                if (rule.RandomY)
                    sb.AppendLine("MOVR N$假人目标Y 1 300");
                string x = rule.RandomX ? "<$STR(N$假人目标X)>" : rule.X.ToString();
                string y = rule.RandomY ? "<$STR(N$假人目标Y)>" : rule.Y.ToString();
                sb.AppendLine("MAPMOVE " + rule.Map + " " + x + " " + y);
                sb.AppendLine("CHANGEATTATCKMODE " + attackMode);
                sb.AppendLine("DUMMYSTART");
                sb.AppendLine("SetOnTimer " + returnTimerId + " " + returnTimer);
                sb.AppendLine("BREAK");
                sb.AppendLine();
            }
            sb.AppendLine("}");
            return sb.ToString();
        }

        private void GetQManageTimerIds(string text, out int ai, out int clear, out int pk, out int ret, out int exp)
        {
            ai = 210;
            clear = 211;
            pk = 93;
            ret = 91;
            exp = 212;
            List<string> lines = new List<string>((text ?? "").Replace("\r\n", "\n").Split('\n'));
            for (int i = 0; i < lines.Count; i++)
            {
                Match header = Regex.Match(lines[i].Trim(), "^\\[@OnTimer(\\d+)\\]$");
                if (!header.Success) continue;
                int end = i + 1;
                while (end < lines.Count && !Regex.IsMatch(lines[end].Trim(), "^\\[@"))
                    end++;
                string block = string.Join("\n", lines.GetRange(i, end - i).ToArray());
                int id;
                if (!int.TryParse(header.Groups[1].Value, out id)) continue;
                if (block.IndexOf("@一号控制-A", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    ai = id;
                }
                else if (block.IndexOf("假人清包", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    clear = id;
                }
                else if (block.IndexOf("@假人回城处理", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    pk = id;
                }
                else
                {
                    // A section is a return timer when it stops a timer, checks ISDUMMY and tests
                    // either NOT ISONMAP or CHECKUNDERWAR. It is only treated as the exp timer
                    // when it is not a return timer.
                    if (block.IndexOf("SetOffTimer", StringComparison.OrdinalIgnoreCase) >= 0
                        && block.IndexOf("ISDUMMY", StringComparison.OrdinalIgnoreCase) >= 0
                        && (block.IndexOf("NOT ISONMAP", StringComparison.OrdinalIgnoreCase) >= 0
                            || block.IndexOf("CHECKUNDERWAR", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        ret = id;
                        continue;
                    }
                    if (block.IndexOf("CHANGEEXP", StringComparison.OrdinalIgnoreCase) >= 0
                        && block.IndexOf("ISDUMMY", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        exp = id;
                    }
                }
            }
        }

        /// <summary>
        /// Renumbers SetOnTimer and SetOffTimer lines at the start of a line, and returns the text
        /// unchanged when the ids are equal. Whitespace must follow the id, so old id 21 does not
        /// match "SetOnTimer 210". For example, 210 → 300 turns "SetOnTimer 210 5" into "SetOnTimer
        /// 300 5".
        /// </summary>
        private static string ReplaceTimerId(string text, int oldId, int newId)
        {
            if (oldId == newId) return text;
            return Regex.Replace(text, "(?m)^(Set(?:On|Off)Timer\\s+)" + oldId + "(\\s+)", "${1}" + newId + "${2}");
        }
    }
}
