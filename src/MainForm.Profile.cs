/*
 * Saves and restores the form's settings as a plain key=value profile, checks the target server
 * folder and the entered numbers, and drives the install and apply actions. BuildProfileText walks
 * the controls in a fixed order and writes one line per key through AppendProfile. LoadProfile
 * reads a chosen file with ReadProfile into a case-insensitive dictionary, resets the form with
 * LoadDefaults, then pushes back only the keys that are present through ApplyInt, ApplyText and
 * ApplyCheck. The writer and the loader must build the same key names, including the indexed ones
 * made in loops, or a saved value is quietly ignored on load. InstallAndApply and ApplyOnly run a
 * chain of checks that each return early on failure, then ask for confirmation before writing to
 * the target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace DummyConfiguratorV2
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns the whole profile as text and writes nothing to disk. The reader stores keys in
        /// a dictionary, so line order does not matter to it. Check boxes are written as "1" or
        /// "0", which ApplyCheck reads back.
        /// </summary>
        private string BuildProfileText()
        {
            StringBuilder sb = new StringBuilder();
            // This comment line and the section header are skipped by ReadProfile because they
            // start with ';' and '['.
            sb.AppendLine("; 烽火假人配置器 v2 设置文件");
            sb.AppendLine("[Settings]");
            AppendProfile(sb, "ProfileVersion", "2");
            AppendProfile(sb, "ServerRoot", txtServer.Text);
            AppendProfile(sb, "Engine", SelectedEngine);

            AppendProfile(sb, "Count", numCount.Value);
            AppendProfile(sb, "Interval", numInterval.Value);
            AppendProfile(sb, "StartLevel", numStart.Value);
            AppendProfile(sb, "MaxLevel", numMax.Value);
            AppendProfile(sb, "AttackInterval", numAttack.Value);
            AppendProfile(sb, "CastInterval", numCast.Value);
            AppendProfile(sb, "MoveInterval", numMove.Value);
            AppendProfile(sb, "ExpPerSecond", numExp.Value);
            AppendProfile(sb, "HomeMap", txtHomeMap.Text);
            AppendProfile(sb, "HomeX", numHomeX.Value);
            AppendProfile(sb, "HomeY", numHomeY.Value);
            AppendProfile(sb, "GuildLevel", numGuildLevel.Value);
            AppendProfile(sb, "ActiveAttack", chkActive.Checked ? "1" : "0");

            AppendProfile(sb, "PKMap", txtPKMap.Text);
            AppendProfile(sb, "Clothes", txtClothes.Text);
            AppendProfile(sb, "Weapon", txtWeapon.Text);
            AppendProfile(sb, "Helmet", txtHelmet.Text);
            AppendProfile(sb, "Necklace", txtNecklace.Text);
            AppendProfile(sb, "BraceletL", txtBraceletL.Text);
            AppendProfile(sb, "BraceletR", txtBraceletR.Text);
            AppendProfile(sb, "RingL", txtRingL.Text);
            AppendProfile(sb, "RingR", txtRingR.Text);
            AppendProfile(sb, "Charm", txtCharm.Text);
            AppendProfile(sb, "Belt", txtBelt.Text);
            AppendProfile(sb, "Boots", txtBoots.Text);
            AppendProfile(sb, "Gem", txtGem.Text);
            AppendProfile(sb, "Hat", txtHat.Text);
            AppendProfile(sb, "Drum", txtDrum.Text);
            AppendProfile(sb, "Shield", txtShield.Text);

            // Writes three equipment groups with keys of the form Equip{group}_{field}. For
            // example, field 3 of group 2 becomes "Equip2_3". The number of fields per group comes
            // from EquipFields.
            for (int g = 0; g < 3; g++)
            {
                TextBox[] fields = EquipFields(g);
                for (int i = 0; i < fields.Length; i++)
                {
                    AppendProfile(sb, "Equip" + g + "_" + i, fields[i].Text);
                }
            }

            AppendProfile(sb, "TimerAI", numTimerAI.Value);
            AppendProfile(sb, "TimerClear", numTimerClear.Value);
            AppendProfile(sb, "TimerReturn", numTimerReturn.Value);
            AppendProfile(sb, "TimerPK", numTimerPK.Value);
            AppendProfile(sb, "TimerExp", numTimerExp.Value);

            AppendProfile(sb, "HuntChance", numHuntChance.Value);
            AppendProfile(sb, "SiegeChance", numSiegeChance.Value);
            AppendProfile(sb, "ReturnChance", numReturnChance.Value);
            AppendProfile(sb, "TownWalkChance", numTownWalkChance.Value);

            AppendProfile(sb, "AITimer", numAITimer.Value);
            AppendProfile(sb, "ReturnTimer", numReturnTimer.Value);
            AppendProfile(sb, "PKReturnTimer", numPKReturnTimer.Value);
            AppendProfile(sb, "ClearTimer", numClearTimer.Value);
            AppendProfile(sb, "ClearBagLimit", numClearBagLimit.Value);
            AppendProfile(sb, "ClearItemCount", numClearItemCount.Value);
            AppendProfile(sb, "ClearItems", txtClearItems.Text);

            // Writes ten map rows with four keys each, MapLevel0 through MapY9. The count of 10
            // matches the loops in LoadProfile and ValidateNumbers.
            for (int m = 0; m < 10; m++)
            {
                AppendProfile(sb, "MapLevel" + m, mapLevel[m].Value);
                AppendProfile(sb, "MapCode" + m, mapCode[m].Text);
                AppendProfile(sb, "MapX" + m, mapX[m].Value);
                AppendProfile(sb, "MapY" + m, mapY[m].Value);
            }

            AppendProfile(sb, "JoinLevel", numJoinLevel.Value);
            AppendProfile(sb, "GuildMin", numGuildMin.Value);
            AppendProfile(sb, "GuildMax", numGuildMax.Value);
            AppendProfile(sb, "Members", numMembers.Value);
            AppendProfile(sb, "PKLevel", numPKLevel.Value);
            AppendProfile(sb, "GuildChance", numGuildChance.Value);
            AppendProfile(sb, "JoinChance", numJoinChance.Value);
            AppendProfile(sb, "PKChance", numPKChance.Value);
            AppendProfile(sb, "Siege", chkSiege.Checked ? "1" : "0");
            AppendProfile(sb, "UpgradeRandom", numUpgrade.Value);

            AppendProfile(sb, "G471", txtG471.Text);
            AppendProfile(sb, "G478", txtG478.Text);
            AppendProfile(sb, "G479", txtG479.Text);
            AppendProfile(sb, "G391Min", txtG391Min.Text);
            AppendProfile(sb, "G391Max", txtG391Max.Text);
            AppendProfile(sb, "G417", txtG417.Text);
            AppendProfile(sb, "G364", txtG364.Text);
            AppendProfile(sb, "A78", txtA78.Text);
            AppendProfile(sb, "A92", txtA92.Text);
            AppendProfile(sb, "D21", txtD21.Text);
            AppendProfile(sb, "D22", txtD22.Text);
            AppendProfile(sb, "D23", txtD23.Text);
            AppendProfile(sb, "ResetConfig", chkResetConfig.Checked ? "1" : "0");
            AppendProfile(sb, "JobWarrior", chkJobWarrior.Checked ? "1" : "0");
            AppendProfile(sb, "JobWizard", chkJobWizard.Checked ? "1" : "0");
            AppendProfile(sb, "JobTaoist", chkJobTaoist.Checked ? "1" : "0");
            // customSkills is jagged, so each job can have its own slot count. customSkillLevels
            // is read with the same job and slot indexes, so it needs at least the same shape. For
            // example, job 1, slot 4 writes CustomSkill1_4 and CustomSkillLevel1_4.
            for (int job = 0; job < customSkills.Length; job++)
            {
                for (int slot = 0; slot < customSkills[job].Length; slot++)
                {
                    AppendProfile(sb, "CustomSkill" + job + "_" + slot, customSkills[job][slot].Text);
                    AppendProfile(sb, "CustomSkillLevel" + job + "_" + slot, customSkillLevels[job][slot].Value);
                }
            }
            // LoadProfile only accepts this value back when it parses as an integer from 0 to 3.
            AppendProfile(sb, "PickupMode", PickupModeValue);
            AppendProfile(sb, "LiveCount", numLiveCount.Value);
            // The loop length comes from extensionCalls, and the interval and chance arrays are
            // read with the same index. A null call entry is written as an empty value by
            // AppendProfile.
            for (int ex = 0; ex < extensionCalls.Length; ex++)
            {
                AppendProfile(sb, "Ext" + ex, extensionCalls[ex]);
                AppendProfile(sb, "ExtInterval" + ex, extensionIntervals[ex]);
                AppendProfile(sb, "ExtChance" + ex, extensionChances[ex]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Writes one key=value line. A null value becomes an empty string. CR and LF are each
        /// replaced by a space so the value cannot spill onto a second line, so "a\r\nb" is written
        /// as "a  b" with two spaces. Leading and trailing spaces in a value do not survive a round
        /// trip, because ReadProfile trims them.
        /// </summary>
        private static void AppendProfile(StringBuilder sb, string key, object value)
        {
            string s = value == null ? "" : value.ToString();
            s = s.Replace("\r", " ").Replace("\n", " ");
            sb.AppendLine(key + "=" + s);
        }

        /// <summary>
        /// Lets the user pick a profile file and loads it into the form. Cancelling the dialog
        /// returns before anything is read or changed.
        /// </summary>
        private void LoadProfile()
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "读取配置器设置";
                dlg.Filter = "配置文件|*.ini|所有文件|*.*";
                dlg.InitialDirectory = packageRoot;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The file is parsed before LoadDefaults runs, so an unreadable file reaches
                    // the catch with the form unchanged. After the reset, any key missing from the
                    // file leaves that control at its default, not at its previous value. An
                    // exception raised part way through applying leaves the form partly loaded.
                    Dictionary<string, string> d = ReadProfile(dlg.FileName);
                    LoadDefaults();

                    ApplyText(d, "ServerRoot", txtServer);
                    string engine;
                    // The engine is selected only when the combo box already contains that exact
                    // item. Otherwise it keeps the value set by LoadDefaults.
                    if (d.TryGetValue("Engine", out engine) && cmbEngine.Items.Contains(engine))
                    {
                        cmbEngine.SelectedItem = engine;
                    }

                    ApplyInt(d, "Count", numCount);
                    ApplyInt(d, "Interval", numInterval);
                    ApplyInt(d, "StartLevel", numStart);
                    ApplyInt(d, "MaxLevel", numMax);
                    ApplyInt(d, "AttackInterval", numAttack);
                    ApplyInt(d, "CastInterval", numCast);
                    ApplyInt(d, "MoveInterval", numMove);
                    ApplyInt(d, "ExpPerSecond", numExp);
                    ApplyText(d, "HomeMap", txtHomeMap);
                    ApplyInt(d, "HomeX", numHomeX);
                    ApplyInt(d, "HomeY", numHomeY);
                    ApplyInt(d, "GuildLevel", numGuildLevel);
                    ApplyCheck(d, "ActiveAttack", chkActive);

                    ApplyText(d, "PKMap", txtPKMap);
                    ApplyText(d, "Clothes", txtClothes);
                    ApplyText(d, "Weapon", txtWeapon);
                    ApplyText(d, "Helmet", txtHelmet);
                    ApplyText(d, "Necklace", txtNecklace);
                    ApplyText(d, "BraceletL", txtBraceletL);
                    ApplyText(d, "BraceletR", txtBraceletR);
                    ApplyText(d, "RingL", txtRingL);
                    ApplyText(d, "RingR", txtRingR);
                    ApplyText(d, "Charm", txtCharm);
                    ApplyText(d, "Belt", txtBelt);
                    ApplyText(d, "Boots", txtBoots);
                    ApplyText(d, "Gem", txtGem);
                    ApplyText(d, "Hat", txtHat);
                    ApplyText(d, "Drum", txtDrum);
                    ApplyText(d, "Shield", txtShield);

                    // Group 0 is loaded first. Groups 1 and 2 copy group 0's text, field by field,
                    // for any key missing from the file, so a profile with only group 0 fills all
                    // three groups alike.
                    for (int g = 0; g < 3; g++)
                    {
                        TextBox[] fields = EquipFields(g);
                        for (int i = 0; i < fields.Length; i++)
                        {
                            string key = "Equip" + g + "_" + i;
                            if (d.ContainsKey(key)) ApplyText(d, key, fields[i]);
                            else if (g > 0) fields[i].Text = EquipFields(0)[i].Text;
                        }
                    }

                    ApplyInt(d, "TimerAI", numTimerAI);
                    ApplyInt(d, "TimerClear", numTimerClear);
                    ApplyInt(d, "TimerReturn", numTimerReturn);
                    ApplyInt(d, "TimerPK", numTimerPK);
                    ApplyInt(d, "TimerExp", numTimerExp);

                    ApplyInt(d, "HuntChance", numHuntChance);
                    ApplyInt(d, "SiegeChance", numSiegeChance);
                    ApplyInt(d, "ReturnChance", numReturnChance);
                    ApplyInt(d, "TownWalkChance", numTownWalkChance);

                    ApplyInt(d, "AITimer", numAITimer);
                    ApplyInt(d, "ReturnTimer", numReturnTimer);
                    ApplyInt(d, "PKReturnTimer", numPKReturnTimer);
                    ApplyInt(d, "ClearTimer", numClearTimer);
                    ApplyInt(d, "ClearBagLimit", numClearBagLimit);
                    ApplyInt(d, "ClearItemCount", numClearItemCount);
                    ApplyText(d, "ClearItems", txtClearItems);

                    for (int m = 0; m < 10; m++)
                    {
                        ApplyInt(d, "MapLevel" + m, mapLevel[m]);
                        ApplyText(d, "MapCode" + m, mapCode[m]);
                        ApplyInt(d, "MapX" + m, mapX[m]);
                        ApplyInt(d, "MapY" + m, mapY[m]);
                    }

                    ApplyInt(d, "JoinLevel", numJoinLevel);
                    ApplyInt(d, "GuildMin", numGuildMin);
                    ApplyInt(d, "GuildMax", numGuildMax);
                    ApplyInt(d, "Members", numMembers);
                    ApplyInt(d, "PKLevel", numPKLevel);
                    ApplyInt(d, "GuildChance", numGuildChance);
                    ApplyInt(d, "JoinChance", numJoinChance);
                    ApplyInt(d, "PKChance", numPKChance);
                    ApplyCheck(d, "Siege", chkSiege);
                    ApplyInt(d, "UpgradeRandom", numUpgrade);

                    ApplyText(d, "G471", txtG471);
                    ApplyText(d, "G478", txtG478);
                    ApplyText(d, "G479", txtG479);
                    ApplyText(d, "G391Min", txtG391Min);
                    ApplyText(d, "G391Max", txtG391Max);
                    ApplyText(d, "G417", txtG417);
                    ApplyText(d, "G364", txtG364);
                    ApplyText(d, "A78", txtA78);
                    ApplyText(d, "A92", txtA92);
                    ApplyText(d, "D21", txtD21);
                    ApplyText(d, "D22", txtD22);
                    ApplyText(d, "D23", txtD23);
                    ApplyCheck(d, "ResetConfig", chkResetConfig);
                    ApplyCheck(d, "JobWarrior", chkJobWarrior);
                    ApplyCheck(d, "JobWizard", chkJobWizard);
                    ApplyCheck(d, "JobTaoist", chkJobTaoist);
                    for (int job = 0; job < customSkills.Length; job++)
                    {
                        for (int slot = 0; slot < customSkills[job].Length; slot++)
                        {
                            ApplyText(d, "CustomSkill" + job + "_" + slot, customSkills[job][slot]);
                            ApplyInt(d, "CustomSkillLevel" + job + "_" + slot, customSkillLevels[job][slot]);
                        }
                    }
                    string pickupText;
                    int pickupMode;
                    // Sets the pickup index only when the value parses as an integer from 0 to 3
                    // and the combo box exists. Anything else keeps the default selection.
                    if (d.TryGetValue("PickupMode", out pickupText) && int.TryParse(pickupText, out pickupMode)
                        && pickupMode >= 0 && pickupMode <= 3 && cmbPickup != null)
                        cmbPickup.SelectedIndex = pickupMode;
                    ApplyInt(d, "LiveCount", numLiveCount);
                    // The call text is replaced only when its key exists. The interval and chance
                    // are different: each is reset to 0 when its key is missing or is not an
                    // integer. For example, "ExtInterval2=abc" sets extensionIntervals[2] to 0.
                    for (int ex = 0; ex < extensionCalls.Length; ex++)
                    {
                        string callKey = "Ext" + ex;
                        if (d.ContainsKey(callKey)) extensionCalls[ex] = d[callKey];
                        string intervalKey = "ExtInterval" + ex; int tmp;
                        extensionIntervals[ex] = d.ContainsKey(intervalKey) && int.TryParse(d[intervalKey], out tmp) ? tmp : 0;
                        string chanceKey = "ExtChance" + ex;
                        extensionChances[ex] = d.ContainsKey(chanceKey) && int.TryParse(d[chanceKey], out tmp) ? tmp : 0;
                    }

                    Log("设置已读取：" + dlg.FileName);
                    lblStatus.Text = "设置已读取，确认目标目录后点“仅应用设置”。";
                    MessageBox.Show(this, "设置已读取。\r\n\r\n确认目标目录后点“仅应用设置”写入目标服。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    // Any exception from reading or applying the profile ends up here and is shown
                    // with its message. No rollback is done.
                    MessageBox.Show(this, "读取设置失败：\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Parses an ini-style file into a dictionary whose keys ignore case. Blank lines and lines
        /// starting with ';', '#' or '[' are skipped. Each remaining line is split at its first '='
        /// and both sides are trimmed, so "Count = 50 " gives key "Count" and value "50", while
        /// "a=b=c" gives key "a" and value "b=c". A later duplicate key overwrites an earlier one.
        /// A read error from File.ReadAllLines propagates to the caller.
        /// </summary>
        private static Dictionary<string, string> ReadProfile(string path)
        {
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#") || line.StartsWith("[")) continue;
                int p = line.IndexOf('=');
                // Skips lines with no '=' (p is -1) and lines that start with '=' (p is 0),
                // because those have no key.
                if (p <= 0) continue;
                d[line.Substring(0, p).Trim()] = line.Substring(p + 1).Trim();
            }
            return d;
        }

        /// <summary>
        /// Sets the box only when the key exists and its value parses as an int. A missing or
        /// non-numeric value leaves the box unchanged, and no range is checked here; that is left
        /// to ValidateNumbers.
        /// </summary>
        private static void ApplyInt(Dictionary<string, string> dict, string key, NumberBox box)
        {
            string s;
            int v;
            if (dict.TryGetValue(key, out s) && int.TryParse(s, out v)) box.Value = v;
        }

        private static void ApplyText(Dictionary<string, string> dict, string key, TextBox box)
        {
            string s;
            if (dict.TryGetValue(key, out s)) box.Text = s;
        }

        /// <summary>
        /// Sets the check box only when the key is present. "1" or "true" in any case means
        /// checked, and any other present value, including "0" or "yes", means unchecked.
        /// </summary>
        private static void ApplyCheck(Dictionary<string, string> dict, string key, CheckBox box)
        {
            string s;
            if (dict.TryGetValue(key, out s)) box.Checked = (s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Lets the user pick the server root. When LoginFile exists, the form is filled from the
        /// target with LoadFromTarget; otherwise the form is reset to defaults. Cancelling changes
        /// nothing, including txtServer.
        /// </summary>
        private void BrowseServer()
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "选择目标服务端根目录（例如 D:\\MirServer，里面要有 Mir200）";
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    // The chosen path goes into txtServer before the LoginFile check, so anything
                    // that reads txtServer during that check sees the new folder.
                    txtServer.Text = dlg.SelectedPath;
                    if (File.Exists(LoginFile))
                    {
                        LoadFromTarget();
                        lblStatus.Text = "已读取目标服当前设置。";
                        Log("已读取目标服当前设置。");
                    }
                    else
                    {
                        LoadDefaults();
                        lblStatus.Text = "目标服还没装假人，点“安装”开始。";
                        Log("目标服还没装假人，已载入默认设置。");
                    }
                }
            }
        }

        /// <summary>
        /// Runs the checks in order and stops at the first failure, showing a warning and returning
        /// false. The root must be non-empty, contain Mir200, and contain Mir200\Envir. When
        /// requireInstalled is true, LoginFile must also exist. ApplyOnly passes true, while
        /// InstallAndApply passes false because it installs the script itself.
        /// </summary>
        private bool ValidateTarget(bool requireInstalled)
        {
            string root = TargetRoot;
            if (root.Length == 0)
            {
                MessageBox.Show(this, "请先选择目标服务端根目录。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            if (!Directory.Exists(Path.Combine(root, "Mir200")))
            {
                MessageBox.Show(this, "这个目录下没有 Mir200：\r\n" + root + "\r\n\r\n请选择包含 Mir200 的那一层，例如 D:\\MirServer。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            if (!Directory.Exists(Path.Combine(root, "Mir200", "Envir")))
            {
                MessageBox.Show(this, "Mir200 下没有 Envir，目标服结构不对。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            if (requireInstalled && !File.Exists(LoginFile))
            {
                MessageBox.Show(this, "目标服还没有安装假人脚本。\r\n请先点“安装 / 修复并应用”。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks every numeric and required field in a fixed order. The first failure shows one
        /// warning and returns false, so only one problem is reported per attempt. Value
        /// comparisons between two boxes come after both boxes have passed CheckNum.
        /// </summary>
        private bool ValidateNumbers()
        {
            if (!CheckNum("假人数量", numCount, 1, 300)) return false;
            // The live count is checked for the range 0 to 300 only when its text is not blank.
            // The comparison with the total count below runs either way.
            if ((numLiveCount.Text ?? "").Trim().Length > 0 && !CheckNum("活假人数量", numLiveCount, 0, 300)) return false;
            if (numLiveCount.Value > numCount.Value)
            {
                MessageBox.Show(this, "活假人数量不能大于假人总数。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            if (!CheckNum("登录间隔", numInterval, 1, 600)) return false;
            if (!CheckNum("起始等级", numStart, 1, 255)) return false;
            if (!CheckNum("最高等级", numMax, 1, 255)) return false;
            if (numStart.Value > numMax.Value)
            {
                MessageBox.Show(this, "起始等级不能大于最高等级。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            if (!CheckNum("攻击间隔", numAttack, 1, 10000)) return false;
            if (!CheckNum("施法间隔", numCast, 1, 10000)) return false;
            if (!CheckNum("移动间隔", numMove, 1, 10000)) return false;
            if (!CheckNum("每秒提升经验", numExp, 0, 1000000000)) return false;
            if (!CheckNum("回城 X", numHomeX, 0, 9999)) return false;
            if (!CheckNum("回城 Y", numHomeY, 0, 9999)) return false;
            if (!CheckNum("建行会等级", numGuildLevel, 1, 255)) return false;
            if (!CheckNum("入会等级", numJoinLevel, 1, 255)) return false;
            if (!CheckNum("行会数量下限", numGuildMin, 0, 50)) return false;
            if (!CheckNum("行会数量上限", numGuildMax, 0, 50)) return false;
            if (numGuildMin.Value > numGuildMax.Value)
            {
                MessageBox.Show(this, "行会数量下限不能大于上限。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            if (!CheckNum("每会人数", numMembers, 1, 100)) return false;
            if (!CheckNum("土城 PK 等级", numPKLevel, 1, 255)) return false;
            if (!CheckNum("建会概率", numGuildChance, 1, 10000)) return false;
            if (!CheckNum("入会概率", numJoinChance, 1, 10000)) return false;
            if (!CheckNum("PK 概率", numPKChance, 1, 10000)) return false;
            if (!CheckNum("控制定时器编号", numTimerAI, 1, 255)) return false;
            if (!CheckNum("清包定时器编号", numTimerClear, 1, 255)) return false;
            if (!CheckNum("回城检查定时器编号", numTimerReturn, 1, 255)) return false;
            if (!CheckNum("PK回城定时器编号", numTimerPK, 1, 255)) return false;
            if (!CheckNum("经验定时器编号", numTimerExp, 1, 255)) return false;
            // The five timer numbers must all differ. For example, 5, 6, 7, 5, 8 gives 4 distinct
            // values instead of 5, so the input is rejected.
            int[] timers = new int[] { numTimerAI.Value, numTimerClear.Value, numTimerReturn.Value, numTimerPK.Value, numTimerExp.Value };
            if (timers.Distinct().Count() != timers.Length)
            {
                MessageBox.Show(this, "五个定时器编号不能重复。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            if (!CheckNum("下图概率", numHuntChance, 1, 10000)) return false;
            if (!CheckNum("攻城活跃概率", numSiegeChance, 1, 10000)) return false;
            if (!CheckNum("野外回城概率", numReturnChance, 1, 10000)) return false;
            if (!CheckNum("土城走动概率", numTownWalkChance, 1, 10000)) return false;
            if (!CheckNum("假人控制间隔", numAITimer, 1, 3600)) return false;
            if (!CheckNum("回城检查间隔", numReturnTimer, 1, 3600)) return false;
            if (!CheckNum("PK 回城间隔", numPKReturnTimer, 1, 3600)) return false;
            if (!CheckNum("清包间隔", numClearTimer, 1, 3600)) return false;
            if (!CheckNum("清包背包限制", numClearBagLimit, 1, 100)) return false;
            if (!CheckNum("清包数量", numClearItemCount, 1, 1000)) return false;
            if ((txtClearItems.Text ?? "").Trim().Length == 0)
            {
                MessageBox.Show(this, "清包物品不能为空。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            int tmp;
            // D21 must parse as an integer from 0 to 2 after trimming, and D23 must parse as an
            // integer from 0 to 99.
            if (!int.TryParse((txtD21.Text ?? "").Trim(), out tmp) || tmp < 0 || tmp > 2)
            {
                MessageBox.Show(this, "D21 职业只能是 0/1/2。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            if (!int.TryParse((txtD23.Text ?? "").Trim(), out tmp) || tmp < 0 || tmp > 99)
            {
                MessageBox.Show(this, "D23 发型只能填 0~99。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // Map rows whose code normalizes to an empty string are skipped entirely. Filled rows
            // need a level from 1 to 255, and X or Y are range-checked only when their text is not
            // blank. Messages number the rows from 1, so index 0 is shown as row 1.
            for (int i = 0; i < 10; i++)
            {
                if (NormalizeMapCode(mapCode[i].Text).Length == 0) continue;
                if (!CheckNum("下图等级" + (i + 1), mapLevel[i], 1, 255)) return false;
                if ((mapX[i].Text ?? "").Trim().Length > 0 && !CheckNum("下图 X" + (i + 1), mapX[i], 0, 9999)) return false;
                if ((mapY[i].Text ?? "").Trim().Length > 0 && !CheckNum("下图 Y" + (i + 1), mapY[i], 0, 9999)) return false;
            }
            if ((txtHomeMap.Text ?? "").Trim().Length == 0)
            {
                MessageBox.Show(this, "出生地不能为空。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            if ((txtPKMap.Text ?? "").Trim().Length == 0)
            {
                MessageBox.Show(this, "土城激情地图代号不能为空。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Validates the box's text, not its Value. The text is trimmed and must parse as an int
        /// from min to max inclusive. On failure it shows the allowed range, focuses the box and
        /// selects its text so the user can retype, then returns false.
        /// </summary>
        private bool CheckNum(string name, NumberBox box, int min, int max)
        {
            int value;
            if (!int.TryParse((box.Text ?? "").Trim(), out value) || value < min || value > max)
            {
                MessageBox.Show(this, name + " 只能填 " + min + " ~ " + max + " 的数字。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                box.Focus();
                box.SelectAll();
                return false;
            }
            return true;
        }

        /// <summary>
        /// The guards run in a fixed order and any of them can cancel: license, target folder
        /// (without requiring an installed script), numbers, job selection, server closed, install
        /// files, then maps. Only after the user answers Yes is the install script run, and only
        /// after that succeeds are the settings written.
        /// </summary>
        private void InstallAndApply()
        {
            if (!EnsureLicenseOnline()) return;
            if (!ValidateTarget(false)) return;
            if (!ValidateNumbers()) return;
            if (!ValidateJobSelection()) return;
            if (!CheckGameServerClosed()) return;
            if (!CheckInstallFiles()) return;
            if (!ValidateMaps()) return;

            DialogResult r = MessageBox.Show(this, "将安装/修复假人脚本，并写入当前设置。\r\n\r\n安装前会自动备份。继续吗？", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return;

            // Switches mainTabs to the page at index 1 before the long-running steps, when the tab
            // control exists.
            if (mainTabs != null) mainTabs.SelectedIndex = 1;
            // When the install script fails, the settings are not applied, and the message points
            // to the log file under packageRoot.
            if (!RunInstallScript())
            {
                MessageBox.Show(this, "安装脚本执行失败。\r\n\r\n日志文件：\r\n" + Path.Combine(packageRoot, "配置器运行日志.txt"), Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Passes false where ApplyOnly passes true. The confirmation message is shown only
            // when ApplySettings reports success.
            if (ApplySettings(false))
            {
                MessageBox.Show(this, "安装并应用完成。\r\n\r\n请重启 M2Server 后测试。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Writes the current settings without running the install script. It requires LoginFile to
        /// exist already and skips the install-file check that InstallAndApply performs. The same
        /// confirmation and tab switch happen before ApplySettings(true).
        /// </summary>
        private void ApplyOnly()
        {
            if (!EnsureLicenseOnline()) return;
            if (!ValidateTarget(true) || !ValidateNumbers()) return;
            if (!ValidateJobSelection()) return;
            if (!CheckGameServerClosed()) return;
            if (!ValidateMaps()) return;

            DialogResult r = MessageBox.Show(this, "将把当前设置写入目标服假人脚本。\r\n\r\n会先自动备份。继续吗？", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return;

            if (mainTabs != null) mainTabs.SelectedIndex = 1;
            if (ApplySettings(true))
            {
                MessageBox.Show(this, "设置已应用。请重启 M2Server。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
