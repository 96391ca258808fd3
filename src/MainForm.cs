/*
 * Builds the main configurator window and turns the server folder typed at the top into a fixed
 * set of file paths below Mir200 and Envir. BuildUi lays out a top bar with the path box and the
 * browse and install buttons, then a tab control whose settings page is filled group by group.
 * Each group builder creates its controls and stores them in fields. ClearUserDefaults then blanks
 * those fields, so it must run after every builder. Equipment boxes exist for three jobs, indexed
 * 0 to 2, and EquipFields returns one job's boxes in a shared slot order.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace DummyConfiguratorV2
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Number of skill name and level pairs built for each of the three jobs; every row of
        /// customSkills and customSkillLevels has this length.
        /// </summary>
        private const int SkillSlots = 20;
        private readonly string packageRoot;
        private string lastBackup;
        private TextBox txtServer; private TabControl mainTabs; private Label lblStatus;
        private Label lblBugReport; private ToolTip tipBug;
        private Label lblNameInfo;
        private TextBox txtEnvReport;
        private TextBox txtLog;
        private ComboBox cmbEngine;
        private NumberBox numCount; private NumberBox numInterval; private NumberBox numStart;
        private NumberBox numMax; private NumberBox numAttack; private NumberBox numCast;
        private NumberBox numMove; private NumberBox numExp; private TextBox txtHomeMap;
        private NumberBox numHomeX; private NumberBox numHomeY; private NumberBox numGuildLevel;
        private CheckBox chkActive; private TextBox txtPKMap;
        private TextBox txtClothes, txtWeapon, txtHelmet, txtNecklace;
        private TextBox txtBraceletL, txtBraceletR, txtRingL, txtRingR;
        private TextBox txtCharm, txtBelt, txtBoots, txtGem, txtHat;
        private TextBox txtDrum, txtShield;
        private TextBox[] equipWizard;
        private TextBox[] equipTaoist;
        /// <summary>
        /// These four arrays are parallel, one entry per map slot, and are created empty here.
        /// ClearUserDefaults reads indexes 0 to 9, so every element must be filled before it runs.
        /// </summary>
        private readonly NumberBox[] mapLevel = new NumberBox[10];
        private readonly TextBox[] mapCode = new TextBox[10];
        private readonly NumberBox[] mapX = new NumberBox[10];
        private readonly NumberBox[] mapY = new NumberBox[10];
        private NumberBox numTimerAI, numTimerClear, numTimerReturn, numTimerPK, numTimerExp;
        private NumberBox numHuntChance, numSiegeChance, numReturnChance, numTownWalkChance;
        private NumberBox numAITimer, numReturnTimer, numPKReturnTimer, numClearTimer;
        private NumberBox numClearBagLimit, numClearItemCount; private TextBox txtClearItems;
        private NumberBox numJoinLevel, numGuildMin, numGuildMax, numMembers, numPKLevel;
        private NumberBox numGuildChance, numJoinChance, numPKChance;
        private CheckBox chkSiege, chkResetConfig;
        private TextBox txtG471, txtG478, txtG479, txtG391Min, txtG391Max;
        private TextBox txtG417, txtG364, txtA78, txtA92;
        private TextBox txtD21, txtD22, txtD23;
        private CheckBox chkJobWarrior, chkJobWizard, chkJobTaoist;
        private TextBox[][] customSkills;
        private NumberBox[][] customSkillLevels;
        private ComboBox cmbPickup;
        private NumberBox numLiveCount;
        private NumberBox numUpgrade;

        /// <summary>
        /// Parallel slots for the target-server feature dialog: the script call, its interval and
        /// its chance share an index. The dialog may replace all three arrays together.
        /// </summary>
        private string[] extensionCalls = new string[10];
        private int[] extensionIntervals = new int[10];
        private int[] extensionChances = new int[10];

        public MainForm()
        {
            // Resolved first, before any control is created.
            packageRoot = FindPackageRoot();
            Text = "fenvolix - 烽火假人配置器 v" + typeof(MainForm).Assembly.GetName().Version.ToString(3);
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1100, 820);
            MinimumSize = new Size(960, 720);
            // The font and DPI scaling are set before BuildUi, so the controls it creates inherit
            // them.
            Font = new Font("Microsoft YaHei", 9F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BuildUi();
            Log("配置器 v" + typeof(MainForm).Assembly.GetName().Version.ToString(3) + " 已启动。");
        }

        private static string FindPackageRoot()
        {
            // Trailing backslashes are removed because Directory.GetParent on a path ending in a
            // separator returns the same folder rather than its parent.
            string current = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            // If the executable sits in the package folder, that folder is returned. If it sits
            // one level below, the parent is returned. Otherwise the base folder is still returned
            // even though no 01_Mir200 folder was found.
            if (Directory.Exists(Path.Combine(current, "01_Mir200"))) return current;
            DirectoryInfo parent = Directory.GetParent(current);
            if (parent != null && Directory.Exists(Path.Combine(parent.FullName, "01_Mir200"))) return parent.FullName;
            return current;
        }
        private string TargetRoot
        {
            get
            {
                // The value is re-read from the text box on every access, so all path properties
                // below follow the user's edits without caching.
                string t = (txtServer.Text ?? "").Trim().TrimEnd('\\');
                if (t.Length == 0) return "";
                // The user may pick either the server root or its Mir200 folder. For example,
                // "D:\Srv\Mir200\" is trimmed to "D:\Srv\Mir200", and its parent "D:\Srv" is
                // returned. The match ignores case.
                if (string.Equals(Path.GetFileName(t), "Mir200", StringComparison.OrdinalIgnoreCase))
                {
                    DirectoryInfo p = Directory.GetParent(t); if (p != null) return p.FullName;
                }
                return t;
            }
        }
        /// <summary>
        /// Every path below is built from TargetRoot. When the box is empty, they become relative
        /// paths such as "Mir200\Envir".
        /// </summary>
        private string Mir200 { get { return Path.Combine(TargetRoot, "Mir200"); } }
        private string Envir { get { return Path.Combine(Mir200, "Envir"); } }
        private string Quest { get { return Path.Combine(Envir, "QuestDiary"); } }
        private string DummyDir { get { return Path.Combine(Quest, "烽火假人"); } }
        private string LoginFile { get { return Path.Combine(DummyDir, "假人登录.txt"); } }
        private string ControlFile { get { return Path.Combine(DummyDir, "假人控制.txt"); } }
        private string MapFile { get { return Path.Combine(Path.Combine(DummyDir, "自定义功能"), "假人地图.txt"); } }
        private string QManage { get { return Path.Combine(Path.Combine(Envir, "MapQuest_Def"), "QManage.txt"); } }
        private string RobotManage { get { return Path.Combine(Path.Combine(Envir, "Robot_def"), "RobotManage.txt"); } }
        private string AutoRunRobot { get { return Path.Combine(Path.Combine(Envir, "Robot_def"), "AutoRunRobot.txt"); } }
        private string QFunction { get { return Path.Combine(Path.Combine(Envir, "Market_Def"), "QFunction-0.txt"); } }
        private string SetupFile { get { return Path.Combine(Mir200, "!Setup.txt"); } }

        // ------------------------------------------------------------ UI

        private void BuildUi()
        {
            // Layout is suspended while dozens of controls are added and resumed once at the end,
            // which avoids a re-layout after each Add.
            SuspendLayout();

            Panel topPanel = new Panel { Dock = DockStyle.Top, Height = 136,
                Padding = new Padding(12, 8, 12, 6), BackColor = Color.FromArgb(245, 246, 248) };
            TableLayoutPanel top = new TableLayoutPanel();
            top.Dock = DockStyle.Fill;
            // There are two 50% columns that share whatever width remains after the two fixed
            // 120-pixel button columns. The rows are 22 + 42 + 24 + 24 = 112 pixels, which fits in
            // the panel's 136-pixel height minus 14 pixels of vertical padding.
            top.ColumnCount = 4;
            top.RowCount = 4;
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
            top.RowStyles.Add(new RowStyle(SizeType.Absolute, 22F));
            top.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            top.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            top.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));

            Label lblServer = MakeLabel("目标服务端根目录：");
            top.Controls.Add(lblServer, 0, 0);
            top.SetColumnSpan(lblServer, 4);
            txtServer = new TextBox();
            txtServer.Dock = DockStyle.Fill;
            top.Controls.Add(txtServer, 0, 1);
            // The path box spans the two percentage columns, leaving columns 2 and 3 of the same
            // row for the browse and install buttons.
            top.SetColumnSpan(txtServer, 2);
            Button btnBrowse = MakeButton("浏览...", delegate { BrowseServer(); });
            btnBrowse.Dock = DockStyle.Fill;
            btnBrowse.AutoSize = false;
            btnBrowse.Font = new Font("Microsoft YaHei", 10F);
            top.Controls.Add(btnBrowse, 2, 1);
            Button btnApply = MakeButton("安装", delegate { InstallAndApply(); });
            btnApply.Dock = DockStyle.Fill;
            btnApply.AutoSize = false;
            btnApply.Font = new Font("Microsoft YaHei", 11F, FontStyle.Bold);
            top.Controls.Add(btnApply, 3, 1);
            lblStatus = MakeLabel("");
            lblStatus.ForeColor = Color.FromArgb(90, 90, 90);
            top.Controls.Add(lblStatus, 0, 2);
            top.SetColumnSpan(lblStatus, 4);
            lblBugReport = MakeLabel("BUG 请提交至  support@vendor.example");
            lblBugReport.ForeColor = Color.FromArgb(30, 90, 160);
            lblBugReport.Font = new Font("Microsoft YaHei", 9F, FontStyle.Underline);
            lblBugReport.TextAlign = ContentAlignment.MiddleRight;
            lblBugReport.Cursor = Cursors.Hand;
            lblBugReport.Dock = DockStyle.Fill;
            // Clicking the label calls CopyBugMail, and the tooltip set below tells the user about
            // that click action.
            lblBugReport.Click += delegate { CopyBugMail(); };
            top.Controls.Add(lblBugReport, 0, 3);
            top.SetColumnSpan(lblBugReport, 4);
            tipBug = new ToolTip();
            tipBug.SetToolTip(lblBugReport, "点击复制邮箱");
            topPanel.Controls.Add(top);

            mainTabs = new TabControl();
            mainTabs.Dock = DockStyle.Fill;
            mainTabs.Padding = new Point(14, 6);
            mainTabs.TabPages.Add(BuildSettingsPage());
            mainTabs.TabPages.Add(BuildInstallPage());

            // WinForms docks controls in reverse z-order, so topPanel, added last, claims the top
            // strip first. mainTabs with Fill then takes the remaining area. Swapping these two
            // Adds would let the tabs cover the top bar.
            Controls.Add(mainTabs);
            Controls.Add(topPanel);
            ResumeLayout(false);
            ClearUserDefaults();   // 所有参数默认留空，待用户填写
        }

        /// <summary>
        /// Overwrites the starting values that the group builders passed to MakeNum and MakeCheck,
        /// such as "20" and checked warrior. Those values therefore exist only during construction,
        /// and the labels keep the suggestions. Every control listed must already exist, or the
        /// loops throw NullReferenceException.
        /// </summary>
        private void ClearUserDefaults()
        {
            NumberBox[] nums = new NumberBox[]
            {
                numCount, numInterval, numStart, numMax, numAttack, numCast, numMove, numExp,
                numHomeX, numHomeY, numGuildLevel,
                numJoinLevel, numGuildMin, numGuildMax, numMembers, numPKLevel,
                numGuildChance, numJoinChance, numPKChance, numUpgrade,
                numTimerAI, numTimerClear, numTimerReturn, numTimerPK, numTimerExp,
                numHuntChance, numSiegeChance, numReturnChance, numTownWalkChance,
                numAITimer, numReturnTimer, numPKReturnTimer, numClearTimer,
                numClearBagLimit, numClearItemCount
            };
            foreach (NumberBox n in nums) n.Text = "";

            TextBox[] texts = new TextBox[]
            {
                txtClothes, txtWeapon, txtHelmet, txtNecklace, txtBraceletL, txtBraceletR,
                txtRingL, txtRingR, txtCharm, txtBelt, txtBoots, txtGem, txtHat, txtDrum, txtShield,
                txtClearItems, txtPKMap, txtHomeMap
            };
            foreach (TextBox tb in texts) tb.Text = "";

            if (equipWizard != null) foreach (TextBox tb in equipWizard) tb.Text = "";
            if (equipTaoist != null) foreach (TextBox tb in equipTaoist) tb.Text = "";

            if (customSkills != null)
                foreach (TextBox[] row in customSkills)
                    foreach (TextBox tb in row) tb.Text = "";
            // Skill levels reset to "1", not to blank, so an unfilled slot still carries a
            // learning level.
            if (customSkillLevels != null)
                foreach (NumberBox[] row in customSkillLevels)
                    foreach (NumberBox nb in row) nb.Text = "1";

            for (int i = 0; i < 10; i++)
            {
                mapLevel[i].Text = ""; mapCode[i].Text = ""; mapX[i].Text = ""; mapY[i].Text = "";
            }

            chkJobWarrior.Checked = false;
            chkJobWizard.Checked = false;
            chkJobTaoist.Checked = false;
            // Index 0 is the first pickup choice in the list built by BuildBehaviorGroup.
            if (cmbPickup != null) cmbPickup.SelectedIndex = 0;
            numLiveCount.Text = "";
            // The loop is bounded by extensionCalls.Length but also writes the interval and chance
            // arrays. Those two must be at least as long as the call array, including after the
            // dialog has replaced them.
            for (int ei = 0; ei < extensionCalls.Length; ei++)
            {
                extensionCalls[ei] = "";
                extensionIntervals[ei] = 0;
                extensionChances[ei] = 0;
            }
            // This also overrides the checked state that BuildBasicGroup gave chkActive.
            chkActive.Checked = false;
            chkSiege.Checked = false;
            txtEnvReport.Text = "";
            lblStatus.Text = "";
        }

        private TabPage BuildSettingsPage()
        {
            TabPage page = new TabPage("假人设置");
            page.AutoScroll = true;
            page.Padding = new Padding(6, 22, 6, 6);
            TableLayoutPanel stack = new TableLayoutPanel();
            stack.ColumnCount = 1;
            stack.Dock = DockStyle.Top;
            stack.AutoSize = true;
            stack.Padding = new Padding(4);
            stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The call order sets the top-to-bottom order of the groups, because AddStack appends
            // each one as a new row.
            AddStack(stack, BuildEnvironmentGroup());
            AddStack(stack, BuildBasicGroup());
            AddStack(stack, BuildJobSkillGroup());
            AddStack(stack, BuildBehaviorGroup());
            // This call creates the equipment text boxes that ClearUserDefaults and EquipFields
            // read. Without it, txtClothes and the other equipment fields stay null and
            // ClearUserDefaults throws.
            BuildEquipGroup();
            AddStack(stack, BuildMapGroup());
            AddStack(stack, BuildGuildGroup());
            AddStack(stack, BuildControlGroup());
            AddStack(stack, BuildVarsGroup());
            page.Controls.Add(stack);
            return page;
        }
        /// <summary>
        /// Appends the group as a new AutoSize row. Because the stack itself is AutoSize and docked
        /// to the top of a scrolling page, the page's scroll range grows with each added group.
        /// </summary>
        private static void AddStack(TableLayoutPanel stack, Control group)
        {
            // RowCount is read before it is increased, so the new group lands in the row just
            // added. For example, with 3 rows the group goes into row 3 and RowCount becomes 4.
            int row = stack.RowCount;
            stack.RowCount = row + 1;
            stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            group.Dock = DockStyle.Top;
            group.Margin = new Padding(3);
            stack.Controls.Add(group, 0, row);
        }

        private GroupBox BuildBasicGroup()
        {
            GroupBox box = MakeGroup("基础参数");
            TableLayoutPanel table = MakeTable();
            // These starting values are later cleared by ClearUserDefaults, which runs at the end
            // of BuildUi.
            numCount = MakeNum("20");
            AddRow(table, "1. 假人数量（建议 15-30，最多300）", numCount);
            numInterval = MakeNum("15");
            AddRow(table, "2. 登录间隔（秒/个，建议 10-20）", numInterval);
            numStart = MakeNum("40");
            AddRow(table, "3. 假人起始等级（建议 40-60，参考目标服）", numStart);
            numMax = MakeNum("80");
            AddRow(table, "4. 假人最高等级（建议 70-90）", numMax);
            numAttack = MakeNum("100");
            AddRow(table, "5. 攻击间隔（毫秒，参照M2/基本功能/游戏速度来设置）", numAttack);
            numCast = MakeNum("300");
            AddRow(table, "6. 施法间隔（毫秒，参照M2/基本功能/游戏速度来设置）", numCast);
            numMove = MakeNum("500");
            AddRow(table, "7. 移动间隔（毫秒，参照M2/基本功能/游戏速度来设置）", numMove);
            numExp = MakeNum("5000000");
            AddRow(table, "8. 每秒提升经验（点/秒，100万=1000000；到经验引擎自动升级，0=不泡点）", numExp);
            txtHomeMap = new TextBox(); txtHomeMap.Text = "3";
            AddRow(table, "9. 出生地（建议 3=土城）", txtHomeMap);
            numHomeX = MakeNum("330");
            AddRow(table, "10. 回城坐标 X（建议 330 左右）", numHomeX);
            numHomeY = MakeNum("331");
            AddRow(table, "11. 回城坐标 Y（建议 331 左右）", numHomeY);
            numGuildLevel = MakeNum("60");
            AddRow(table, "12. 创建行会所需等级", numGuildLevel);
            chkActive = MakeCheck("25. 假人主动攻击（土城 PK）", true);
            AddRow(table, "主动攻击（建议开启）", chkActive);
            txtPKMap = new TextBox(); txtPKMap.Text = "3";
            AddRow(table, "26. 土城激情地图代号（建议 3）", txtPKMap);
            AddSpanRow(table, MakeNote("数值框只填数字，最大 7 位。地图代号必须是目标服 MapInfo 里存在的地图。"));
            box.Controls.Add(table);
            return box;
        }

        private GroupBox BuildJobSkillGroup()
        {
            GroupBox box = MakeGroup("职业 / 技能设置");
            TableLayoutPanel table = MakeTable();
            chkJobWarrior = MakeCheck("战士", true);
            chkJobWizard = MakeCheck("法师", false);
            chkJobTaoist = MakeCheck("道士", false);
            FlowLayoutPanel jobs = new FlowLayoutPanel();
            jobs.AutoSize = true;
            jobs.WrapContents = false;
            jobs.Margin = new Padding(0);
            jobs.Controls.Add(chkJobWarrior);
            jobs.Controls.Add(chkJobWizard);
            jobs.Controls.Add(chkJobTaoist);
            AddRow(table, "职业（可多选）", jobs);

            // Job index 0 is the warrior, 1 the wizard and 2 the Taoist, matching titles below and
            // the numbering used by EquipFields.
            customSkills = new TextBox[3][];
            customSkillLevels = new NumberBox[3][];
            string[] titles = new string[] { "战士", "法师", "道士" };
            for (int job = 0; job < 3; job++)
            {
                TextBox[] fields = new TextBox[SkillSlots];
                NumberBox[] levels = new NumberBox[SkillSlots];
                FlowLayoutPanel panel = new FlowLayoutPanel();
                // A fixed 104-pixel height with wrapping lets the 20 pairs of a 90-pixel name box
                // and a 34-pixel level box flow into several lines instead of one very wide row.
                panel.AutoSize = false;
                panel.Height = 104;
                panel.MinimumSize = new Size(0, 104);
                panel.WrapContents = true;
                panel.Margin = new Padding(0);
                for (int i = 0; i < SkillSlots; i++)
                {
                    fields[i] = MakeWideText("");
                    fields[i].Width = 90;
                    // Each level box starts at "1", the same value that ClearUserDefaults
                    // restores.
                    levels[i] = MakeNum("1");
                    levels[i].Width = 34;
                    fields[i].Margin = new Padding(1);
                    levels[i].Margin = new Padding(1);
                    panel.Controls.Add(fields[i]);
                    panel.Controls.Add(levels[i]);
                }
                customSkills[job] = fields;
                customSkillLevels[job] = levels;
                AddRow(table, titles[job] + "自定义技能 / 学习等级", panel);
            }
            AddSpanRow(table, MakeNote("每个职业填 3 个技能和对应学习等级，目标服必须有这个技能，留空不学。三个都打钩=随机三职业；只打钩一个=固定该职业；打钩两个=在这两个职业里随机。"));
            box.Controls.Add(table);
            return box;
        }

        private GroupBox BuildBehaviorGroup()
        {
            GroupBox box = MakeGroup("假人行为开关");
            TableLayoutPanel table = MakeTable();
            cmbPickup = new ComboBox();
            cmbPickup.DropDownStyle = ComboBoxStyle.DropDownList;
            // ClearUserDefaults relies on this item order, because it selects index 0 as the
            // default choice.
            cmbPickup.Items.AddRange(new object[] { "自动拾取到背包（推荐，996）",
                "走到物品上捡取（996）", "两种都要（996）", "不拾取" });
            cmbPickup.SelectedIndex = 0;
            AddRow(table, "拾取方式", cmbPickup);
            AddNoteRow(table, "996PC 有效：自动=怪物爆出后附近物品直接进假人背包；走路=只捡假人脚下/身边的物品；两种都要=两个都开。其它引擎请在假人配置里用 AutoPickUpItem 控制。");

            numLiveCount = MakeNum("");
            AddRow(table, "活假人数量（留空=全部，建议 5-20）", numLiveCount);

            AddRow(table, "目标服功能", MakeButton("填写目标服脚本路径和间隔", delegate
            {
                // The current arrays are handed to the dialog, and the using block disposes the
                // dialog after it closes. On OK, the three result arrays replace the fields
                // together. On cancel or close, the previous arrays stay in place.
                using (ExtensionForm form = new ExtensionForm(extensionCalls, extensionIntervals, extensionChances))
                {
                    if (form.ShowDialog(this) == DialogResult.OK)
                    {
                        extensionCalls = form.Result;
                        extensionIntervals = form.Intervals;
                        extensionChances = form.Chances;
                    }
                }
            }));
            AddSpanRow(table, MakeNote("自动回收、狂暴之力、自动充值、赞助、称号、宝宝、锻造、转生、礼包、活动都在“目标服功能”里填写脚本路径和间隔。"));

            box.Controls.Add(table);
            return box;
        }

        private GroupBox BuildEquipGroup()
        {
            GroupBox box = MakeGroup("出生装备（留空=不发放；1 级假人建议只填布衣、木剑）");
            // The wizard and Taoist arrays are sized from EquipLabels and filled by
            // BuildEquipPage. The warrior page passes null instead and fills the named txt fields
            // through WarriorField.
            equipWizard = new TextBox[EquipLabels.Length];
            equipTaoist = new TextBox[EquipLabels.Length];
            TabControl jobs = new TabControl();
            jobs.Dock = DockStyle.Top;
            // The tab page order matches job indexes 0, 1 and 2.
            jobs.Height = 560;
            jobs.TabPages.Add(BuildEquipPage("战士", null));
            jobs.TabPages.Add(BuildEquipPage("法师", equipWizard));
            jobs.TabPages.Add(BuildEquipPage("道士", equipTaoist));
            box.Controls.Add(jobs);
            return box;
        }

        private TabPage BuildEquipPage(string title, TextBox[] fields)
        {
            TabPage page = new TabPage(title);
            page.AutoScroll = true;
            TableLayoutPanel table = MakeTable();
            for (int index = 0; index < EquipLabels.Length; index++)
            {
                TextBox field;
                // A null array selects the warrior path, so the warrior boxes go into named fields
                // rather than an array slot.
                if (fields == null)
                    field = WarriorField(index);
                else
                {
                    field = MakeWideText("");
                    fields[index] = field;
                }
                AddRow(table, EquipLabels[index], field);
            }
            page.Controls.Add(table);
            return page;
        }
        /// <summary>
        /// Maps an equipment row index to the named warrior field it creates. Indexes 0 to 13 each
        /// have their own field, and any other index, such as 14, creates txtShield. The order of
        /// EquipLabels must follow this mapping, or labels and fields will not match.
        /// </summary>
        private TextBox WarriorField(int index)
        {
            if (index == 0) { txtClothes = MakeWideText(""); return txtClothes; }
            if (index == 1) { txtWeapon = MakeWideText(""); return txtWeapon; }
            if (index == 2) { txtHelmet = MakeWideText(""); return txtHelmet; }
            if (index == 3) { txtNecklace = MakeWideText(""); return txtNecklace; }
            if (index == 4) { txtBraceletL = MakeWideText(""); return txtBraceletL; }
            if (index == 5) { txtBraceletR = MakeWideText(""); return txtBraceletR; }
            if (index == 6) { txtRingL = MakeWideText(""); return txtRingL; }
            if (index == 7) { txtRingR = MakeWideText(""); return txtRingR; }
            if (index == 8) { txtCharm = MakeWideText(""); return txtCharm; }
            if (index == 9) { txtBelt = MakeWideText(""); return txtBelt; }
            if (index == 10) { txtBoots = MakeWideText(""); return txtBoots; }
            if (index == 11) { txtGem = MakeWideText(""); return txtGem; }
            if (index == 12) { txtHat = MakeWideText(""); return txtHat; }
            if (index == 13) { txtDrum = MakeWideText(""); return txtDrum; }
            txtShield = MakeWideText(""); return txtShield;
        }
        private TextBox[] WarriorFields()
        {
            // The slot order is the same as WarriorField's index order, so slot 1 means the weapon
            // for every job. This array always has 15 entries. The wizard and Taoist arrays have
            // EquipLabels.Length entries, so the slots line up only when EquipLabels has 15
            // labels.
            return new TextBox[] { txtClothes, txtWeapon, txtHelmet, txtNecklace, txtBraceletL,
                txtBraceletR, txtRingL, txtRingR, txtCharm, txtBelt, txtBoots, txtGem, txtHat, txtDrum, txtShield };
        }
        private TextBox[] EquipFields(int job)
        {
            // Only 0 and 1 are matched explicitly. Any other value, such as 2 or an out-of-range
            // 5, returns the Taoist boxes.
            if (job == 0) return WarriorFields();
            if (job == 1) return equipWizard;
            return equipTaoist;
        }
    }
}
