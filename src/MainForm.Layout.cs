/*
 * Builds the main form's settings panels and the install/log tab with Windows Forms controls: ten
 * map-hunting tiers, guild/PK/siege options, timers and intervals, environment detection,
 * read-only runtime variables, and the action buttons. Each input control is stored in a form
 * field that other methods read. Helper factories create labels, number boxes, buttons and
 * two-column tables. AddRow, AddSpanRow and AddNoteRow grow a table one row at a time, so rows
 * appear in the order they are called. LoadDefaults puts the builders' values back into those
 * fields, and SaveProfile writes BuildProfileText output to a file the user picks.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace DummyConfiguratorV2
{
    public sealed partial class MainForm : Form
    {
        // ================================================================
        // ── UI 构建：下图打怪 ─────────────────────────────────
        // ================================================================
        private GroupBox BuildMapGroup()
        {
            // The table has twelve rows: row 0 holds the headers, rows 1-10 hold the ten tiers and
            // row 11 holds the spanning note. The five absolute column widths add up to 540
            // pixels.
            GroupBox group = MakeGroup("下图打怪（十档）");
            TableLayoutPanel table = new TableLayoutPanel();
            table.ColumnCount = 5;
            table.AutoSize = true;
            table.Dock = DockStyle.Top;
            table.Padding = new Padding(8);
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            // RowCount and the twelve AutoSize row styles are fixed up front because every cell
            // below is placed at an explicit column and row.
            table.RowCount = 12;
            for (int r = 0; r < 12; r++) table.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // 表头
            table.Controls.Add(MakeHeader("阶段"), 0, 0);
            table.Controls.Add(MakeHeader("等级"), 1, 0);
            table.Controls.Add(MakeHeader("地图代号"), 2, 0);
            table.Controls.Add(MakeHeader("X"), 3, 0);
            table.Controls.Add(MakeHeader("Y"), 4, 0);

            // 默认数据
            int[] defLevels = new int[] { 1, 10, 20, 30, 40, 50, 60, 70, 78, 80 };
            string[] defCodes = new string[] { "lttx", "abm206", "D024", "D717", "D2002", "tdm", "D011", "D5061", "D2013", "D2079" };
            int[] defX = new int[] { 62, 103, 50, 100, 25, 50, 50, 50, 50, 50 };
            int[] defY = new int[] { 67, 105, 50, 100, 25, 50, 50, 50, 50, 50 };
            string[] ladders = new string[] { "一", "二", "三", "四", "五", "六", "七", "八", "九", "十" };

            for (int i = 0; i < 10; i++)
            {
                // Tier i goes one row below its index because row 0 holds the headers: tier 0
                // lands on row 1 and tier 9 on row 10.
                int row = i + 1;
                table.Controls.Add(MakeLabel("等级" + ladders[i]), 0, row);

                mapLevel[i] = MakeNum(defLevels[i].ToString());
                table.Controls.Add(mapLevel[i], 1, row);

                // The map code is a plain TextBox rather than a NumberBox because it holds free
                // text, such as the letter codes in the defaults or a pasted line.
                mapCode[i] = new TextBox();
                mapCode[i].Text = defCodes[i];
                mapCode[i].Dock = DockStyle.Fill;
                table.Controls.Add(mapCode[i], 2, row);

                mapX[i] = MakeNum(defX[i].ToString());
                table.Controls.Add(mapX[i], 3, row);

                mapY[i] = MakeNum(defY[i].ToString());
                table.Controls.Add(mapY[i], 4, row);
            }

            Label note = MakeNote("地图代号留空=这一档不下图；X/Y 留空=随机坐标；可以直接粘贴 MapInfo.txt 里的整行，例如 [0150 沙巴克皇宫]。建议等级：1/10/20/30/40/50/60/70/78/80。");
            // The note goes on the last reserved row and spans all five columns so its long text
            // is not squeezed into the 80-pixel first column.
            table.Controls.Add(note, 0, 11);
            table.SetColumnSpan(note, 5);
            group.Controls.Add(table);
            return group;
        }

        // ================================================================
        // ── UI 构建：行会 / PK / 攻城 ──────────────────────────
        // ================================================================
        private GroupBox BuildGuildGroup()
        {
            GroupBox group = MakeGroup("行会 / PK / 攻城");
            // MakeTable starts with no rows, so each AddRow below appends at the next index in
            // call order.
            TableLayoutPanel table = MakeTable();

            numJoinLevel = MakeNum("20");
            AddRow(table, "入会等级（建议 20-30）", numJoinLevel);
            numGuildMin = MakeNum("2");
            AddRow(table, "随机建会数量下限（建会逻辑在假人控制.txt，行会名字读 QuestDiary\\行会名称.txt）", numGuildMin);
            numGuildMax = MakeNum("3");
            AddRow(table, "随机建会数量上限（建议 2-5，建会逻辑在假人控制.txt，行会名字读 QuestDiary\\行会名称.txt）", numGuildMax);
            numMembers = MakeNum("8");
            AddRow(table, "每个行会最多拉人（建议 8-12）", numMembers);
            numPKLevel = MakeNum("25");
            AddRow(table, "土城 PK 等级（建议 25-35）", numPKLevel);
            // The three chance boxes are read as 1-in-N, so a smaller N fires more often: 3 gives
            // about 33% and 8 gives 12.5%.
            numGuildChance = MakeNum("3");
            AddRow(table, "建会概率 RANDOM（1/N，建议 3-5，数值越小越容易）", numGuildChance);
            numJoinChance = MakeNum("4");
            AddRow(table, "入会概率 RANDOM（1/N，建议 3-6，数值越小越容易）", numJoinChance);
            numPKChance = MakeNum("8");
            AddRow(table, "土城 PK 概率 RANDOM（1/N，建议 5-15，数值越小越容易）", numPKChance);
            chkSiege = MakeCheck("启用沙巴克攻城行为", true);
            AddRow(table, "攻城（建议开启）", chkSiege);
            numUpgrade = MakeNum("0");
            AddSpanRow(table, MakeNote("概率是 1/N：3≈33%，5=20%，10=10%，40≈2.5%，数值越小越容易触发。关闭主动攻击时，土城 PK 等级会写成 9999；攻城开关写 G471。行会名字从 QuestDiary\\行会名称.txt 随机读取。"));
            group.Controls.Add(table);
            return group;
        }

        // ================================================================
        // ── UI 构建：控制定时器 / 间隔 ──────────────────────────────
        // ================================================================
        private GroupBox BuildControlGroup()
        {
            // This panel uses the same two-column pattern as the guild panel. Timer numbers,
            // RANDOM chances and intervals in seconds are each one AddRow, in the order shown.
            GroupBox group = MakeGroup("假人控制 / 清包");
            TableLayoutPanel table = MakeTable();

            numTimerAI = MakeNum("210");
            AddRow(table, "控制定时器编号（默认210，一般不用改）", numTimerAI);
            numTimerClear = MakeNum("211");
            AddRow(table, "清包定时器编号（默认211，一般不用改）", numTimerClear);
            numTimerReturn = MakeNum("91");
            AddRow(table, "回城检查定时器编号（默认91，一般不用改）", numTimerReturn);
            numTimerPK = MakeNum("93");
            AddRow(table, "PK回城定时器编号（默认93，一般不用改）", numTimerPK);
            numTimerExp = MakeNum("212");
            AddRow(table, "经验定时器编号（默认212，一般不用改）", numTimerExp);
            numHuntChance = MakeNum("8");
            AddRow(table, "下图打怪概率 RANDOM（建议 5-12）", numHuntChance);
            numSiegeChance = MakeNum("3");
            AddRow(table, "攻城活跃概率 RANDOM（建议 3）", numSiegeChance);
            numReturnChance = MakeNum("60");
            AddRow(table, "野外随机回城概率 RANDOM（建议 50-70）", numReturnChance);
            numTownWalkChance = MakeNum("15");
            AddRow(table, "土城安全区走动概率 RANDOM（建议 10-20）", numTownWalkChance);
            numAITimer = MakeNum("5");
            AddRow(table, "假人控制间隔（秒，建议 3-8；控制下图/打怪/PK/行会/攻沙主循环，不是攻击速度）", numAITimer);
            numReturnTimer = MakeNum("15");
            AddRow(table, "回城检查间隔（秒，建议 10-20）", numReturnTimer);
            numPKReturnTimer = MakeNum("60");
            AddRow(table, "PK 结束回城间隔（秒，建议 45-90）", numPKReturnTimer);
            numClearTimer = MakeNum("15");
            AddRow(table, "清包间隔（秒，建议 10-20）", numClearTimer);
            numClearBagLimit = MakeNum("20");
            AddRow(table, "背包空格低于多少开始清包（建议 15-25）", numClearBagLimit);
            numClearItemCount = MakeNum("99");
            AddRow(table, "清包一次清理数量", numClearItemCount);
            // AddRow docks a TextBox to fill its cell, so the explicit 64-pixel height is what
            // gives this multiline list its taller row under the AutoSize row style.
            txtClearItems = new TextBox();
            txtClearItems.Multiline = true;
            txtClearItems.Height = 64;
            txtClearItems.ScrollBars = ScrollBars.Vertical;
            txtClearItems.WordWrap = false;
            // The default list is the same string LoadDefaults writes back, with items separated
            // by '|'.
            txtClearItems.Text = "木剑|青铜剑|铁剑|短剑|布衣(男)|布衣(女)|轻型盔甲(男)|轻型盔甲(女)|中型盔甲(男)|中型盔甲(女)|古铜戒指|铁手镯|小手镯|金项链|传统项链|青铜头盔|魔法头盔|道士头盔|布鞋|鹿皮靴|兽皮腰带|铁腰带";
            AddRow(table, "清包物品（|分隔）", txtClearItems);
            AddSpanRow(table, MakeNote("攻城活跃概率建议填 3，约 1/3；冲皇宫和进皇宫统一使用这个概率，不再分开设置。"));
            AddSpanRow(table, MakeNote("这些值直接写进 假人控制.txt、假人清包.txt 和登录定时器，不需要再手改脚本。"));
            group.Controls.Add(table);
            return group;
        }

        // ================================================================
        // ── UI 构建：环境检测 & 快速适配 ──────────────────────────────
        // ================================================================
        private GroupBox BuildEnvironmentGroup()
        {
            GroupBox group = MakeGroup("环境检测（先点这里）");
            TableLayoutPanel table = MakeTable();

            cmbEngine = new ComboBox();
            // DropDownList stops free typing, so the engine can only be one of the EngineNames
            // entries. Setting SelectedIndex to 4 requires at least five entries, or it throws
            // ArgumentOutOfRangeException.
            cmbEngine.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbEngine.Items.AddRange(EngineNames);
            cmbEngine.SelectedIndex = 4;
            AddRow(table, "目标服引擎", cmbEngine);

            FlowLayoutPanel engineButtons = new FlowLayoutPanel();
            engineButtons.AutoSize = true;
            engineButtons.WrapContents = false;
            string[] engines = new string[] { "996PC引擎", "GOM引擎", "翎风/GEE引擎", "新GOM引擎", "BLUE/LEG引擎", "ET引擎" };
            foreach (string engine in engines)
            {
                // Each button's handler captures its own copy of the engine string, so a click
                // passes the matching name to SelectEngine.
                string target = engine;
                // The button caption drops the "引擎" suffix, while SelectEngine still receives the
                // full name from the array.
                Button button = MakeButton(engine.Replace("引擎", ""), delegate { SelectEngine(target); });
                // MakeButton turns on AutoSize, and a Button's default GrowOnly sizing treats the
                // 108-pixel width as a minimum, so every quick-select button is at least that
                // wide.
                button.Width = 108;
                engineButtons.Controls.Add(button);
            }
            AddRow(table, "快速适配", engineButtons);

            lblNameInfo = MakeNote("安装/应用时自动生成；账号不足时自动补齐。");
            AddSpanRow(table, lblNameInfo);

            AddRow(table, "目标服环境", MakeButton("检测假人环境", delegate { CheckDummyEnvironment(); }));
            AddRow(table, "清理旧脚本", MakeButton("删除目标版本假人脚本", delegate { DeleteDummyScripts(); }));
            AddRow(table, "玩家登录装备", MakeButton("检测玩家登录装备", delegate { DetectPlayerEquipment(); }));
            // AddNoteRow puts this note in column 1 only, so it lines up under the buttons and
            // column 0 stays empty.
            AddNoteRow(table, "注释：检测出的登录装备、等级技能、等级装备，会自动添加给假人，即跟随版本玩家登录脚本设置。");
            AddRow(table, "玩家等级技能", MakeButton("检测玩家等级技能", delegate { DetectPlayerSkillLevels(); }));
            AddRow(table, "玩家等级装备", MakeButton("检测玩家等级装备", delegate { DetectPlayerLevelEquipment(); }));

            txtEnvReport = new TextBox();
            txtEnvReport.Multiline = true;
            txtEnvReport.ReadOnly = true;
            txtEnvReport.ScrollBars = ScrollBars.Both;
            txtEnvReport.WordWrap = false;
            txtEnvReport.Dock = DockStyle.Fill;
            txtEnvReport.Font = new Font("Consolas", 9);
            txtEnvReport.BackColor = Color.FromArgb(248, 250, 252);
            txtEnvReport.Text = "点“检测假人环境”查看目标服假人目录、定时器、Robot_def、QFunction-0、QManage 占用情况。";
            // The report box fills a fixed-height panel. A multiline TextBox docked Fill in an
            // AutoSize row would otherwise give the row no useful height.
            Panel reportPanel = new Panel();
            reportPanel.Dock = DockStyle.Top;
            reportPanel.Height = 156;
            reportPanel.Margin = new Padding(3, 6, 3, 3);
            reportPanel.Controls.Add(txtEnvReport);
            AddSpanRow(table, reportPanel);
            // AddSpanRow has just raised RowCount and appended an AutoSize style at the same
            // index, so RowCount - 1 is that row's style. Replacing it gives the report row a
            // fixed 162-pixel height. This only holds while every row of this table is added
            // through the Add* helpers.
            table.RowStyles[table.RowCount - 1] = new RowStyle(SizeType.Absolute, 162);
            AddSpanRow(table, MakeNote("“删除目标版本假人脚本”会先自动备份，再删除检测到的假人目录和挂接块。"));

            group.Controls.Add(table);
            return group;
        }

        // ================================================================
        // ── UI 构建：高级 / 调试 变量 ─────────────────────────────────
        // ================================================================
        private GroupBox BuildVarsGroup()
        {
            // The boxes below only display values and are set read-only. txtD21, txtD22 and txtD23
            // are created here without being put in the table; LoadDefaults still resets them.
            GroupBox group = MakeGroup("高级信息（只读，程序自动生成，不用改）");
            TableLayoutPanel table = MakeTable();
            AddSpanRow(table, MakeNote("这些不是功能开关，是脚本运行时占用的变量。上面设置好后程序会自动写，不需要手动改。"));
            AddSpanRow(table, MakeNote("G471=攻城开关；G478=已登录计数；G479=总登录数；G391=随机行会数量；G417/G364=运行时统计；A78=当前行会名；A92=每会人数。"));
            txtG471 = MakeText("1");
            txtG471.ReadOnly = true;
            AddRow(table, "G471 攻城开关（1开/0关）", txtG471);
            txtG478 = MakeText("0");
            txtG478.ReadOnly = true;
            AddRow(table, "G478 已登录计数（服务器累加）", txtG478);
            txtG479 = MakeText("20");
            txtG479.ReadOnly = true;
            AddRow(table, "G479 总登录数（自动等于假人数量）", txtG479);
            txtG391Min = MakeText("2");
            txtG391Min.ReadOnly = true;
            AddRow(table, "G391 随机行会数量下限", txtG391Min);
            txtG391Max = MakeText("3");
            txtG391Max.ReadOnly = true;
            AddRow(table, "G391 随机行会数量上限", txtG391Max);
            txtG417 = MakeText("0");
            txtG417.ReadOnly = true;
            AddRow(table, "G417 已建行会数（运行时统计）", txtG417);
            txtG364 = MakeText("0");
            txtG364.ReadOnly = true;
            AddRow(table, "G364 已入会人数（运行时统计）", txtG364);
            txtA78 = MakeText("");
            txtA78.ReadOnly = true;
            AddRow(table, "A78 当前行会名（运行时写入）", txtA78);
            txtA92 = MakeText("8");
            txtA92.ReadOnly = true;
            AddRow(table, "A92 每会最多人数（自动等于拉人上限）", txtA92);
            txtD21 = MakeText("0");
            txtD22 = MakeText("0");
            txtD22.ReadOnly = true;
            txtD23 = MakeText("3");
            group.Controls.Add(table);
            return group;
        }

        // ================================================================
        // ── UI 构建：安装 & 日志标签页 ───────────────────────────────
        // ================================================================
        private TabPage BuildInstallPage()
        {
            // The tab stacks a fill-docked log box above a 100-pixel bottom panel. Inside that
            // panel, the reset checkbox sits at an absolute position and the button strip docks to
            // the bottom.
            TabPage page = new TabPage("安装 / 日志");
            page.Padding = new Padding(10);

            Panel bottom = new Panel();
            bottom.Dock = DockStyle.Bottom;
            bottom.Height = 100;

            // The checkbox sits at a fixed point near the top of the bottom panel. The 60-pixel
            // button strip docks to that panel's bottom, leaving the upper part for the checkbox.
            chkResetConfig = MakeCheck("安装/修复时重置旧假人配置", true);
            chkResetConfig.Location = new Point(4, 6);
            chkResetConfig.AutoSize = true;
            bottom.Controls.Add(chkResetConfig);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Bottom;
            buttons.Height = 60;
            buttons.FlowDirection = FlowDirection.LeftToRight;
            // WrapContents lets the eight buttons move onto a second line inside the 60-pixel
            // strip when the window is too narrow for one line.
            buttons.WrapContents = true;
            buttons.Controls.Add(MakeButton("安装 / 修复并应用", delegate { InstallAndApply(); }));
            buttons.Controls.Add(MakeButton("仅应用设置", delegate { ApplyOnly(); }));
            buttons.Controls.Add(MakeButton("保存设置", delegate { SaveProfile(); }));
            buttons.Controls.Add(MakeButton("读取设置", delegate { LoadProfile(); }));
            buttons.Controls.Add(MakeButton("仅备份", delegate { BackupOnly(); }));
            buttons.Controls.Add(MakeButton("还原最近备份", delegate { RestoreLatest(); }));
            buttons.Controls.Add(MakeButton("打开备份目录", delegate { OpenBackup(); }));
            buttons.Controls.Add(MakeButton("打开运行日志", delegate { OpenRunLog(); }));
            bottom.Controls.Add(buttons);

            // The log box is read-only with light-on-dark colors and a monospaced font. Other code
            // fills it, for example through Log.
            txtLog = new TextBox();
            txtLog.Dock = DockStyle.Fill;
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.Font = new Font("Consolas", 9);
            txtLog.BackColor = Color.FromArgb(20, 20, 24);
            txtLog.ForeColor = Color.FromArgb(225, 225, 230);

            // WinForms docks controls starting from the last one in the collection. Adding the
            // fill-docked log first means the bottom panel claims its 100 pixels before the log
            // takes what is left.
            page.Controls.Add(txtLog);
            page.Controls.Add(bottom);
            return page;
        }

        // ================================================================
        // ── UI 辅助静态方法 ──────────────────────────────────────────
        // ================================================================
        private static Label MakeLabel(string text)
        {
            return new Label { Text = text, AutoSize = true, TextAlign = ContentAlignment.MiddleLeft };
        }

        /// <summary>
        /// Headers reuse MakeLabel's auto-sizing and add a bold font plus a 6-pixel top margin that
        /// lines them up with cells in the rows below.
        /// </summary>
        private static Label MakeHeader(string text)
        {
            Label l = MakeLabel(text);
            l.Font = new Font("Microsoft YaHei", 9, FontStyle.Bold);
            l.Margin = new Padding(3, 6, 3, 3);
            return l;
        }

        /// <summary>
        /// Notes use a muted grey and AutoSize without a maximum width. When placed through
        /// AddSpanRow they are docked to fill both columns.
        /// </summary>
        private static Label MakeNote(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                ForeColor = Color.FromArgb(90, 90, 90),
                Padding = new Padding(2, 4, 2, 4)
            };
        }

        private static TextBox MakeWideText(string text)
        {
            return new TextBox { Text = text, Dock = DockStyle.Fill };
        }

        private static TextBox MakeText(string text)
        {
            return new TextBox { Text = text };
        }

        /// <summary>
        /// Defaults are passed as strings and assigned through Text after Value is set to 0, the
        /// same way every number field in this form is created.
        /// </summary>
        private static NumberBox MakeNum(string value)
        {
            return new NumberBox { Value = 0, Text = value };
        }

        private static CheckBox MakeCheck(string text, bool value)
        {
            return new CheckBox { Text = text, Checked = value, AutoSize = true };
        }

        /// <summary>
        /// AutoSize sizes each button to its caption. The handler is attached here, so each call
        /// site only supplies the delegate to run on Click.
        /// </summary>
        private static Button MakeButton(string text, EventHandler handler)
        {
            Button b = new Button();
            b.Text = text;
            b.AutoSize = true;
            b.Padding = new Padding(6, 3, 6, 3);
            b.Click += handler;
            return b;
        }

        /// <summary>
        /// Groups dock to the top and auto-size, so several groups in one container stack
        /// vertically in the order they are added and grow with their tables.
        /// </summary>
        private static GroupBox MakeGroup(string text)
        {
            return new GroupBox
            {
                Text = text,
                Dock = DockStyle.Top,
                AutoSize = true,
                Padding = new Padding(10)
            };
        }

        /// <summary>
        /// Column 0 is fixed at 230 pixels for labels and column 1 takes all remaining width. A new
        /// TableLayoutPanel starts with RowCount 0, so the first AddRow uses row 0.
        /// </summary>
        private static TableLayoutPanel MakeTable()
        {
            return new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                Dock = DockStyle.Top,
                Padding = new Padding(8),
                ColumnStyles = 
                {
                    new ColumnStyle(SizeType.Absolute, 230),
                    new ColumnStyle(SizeType.Percent, 100)
                }
            };
        }

        private static void AddRow(TableLayoutPanel table, string label, Control control)
        {
            // The new row's index is the current RowCount. RowCount is raised and a matching
            // AutoSize style is appended, keeping RowStyles index-aligned with rows as
            // BuildEnvironmentGroup expects.
            int r = table.RowCount;
            table.RowCount = r + 1;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            Label lbl = MakeLabel(label);
            lbl.Dock = DockStyle.Fill;
            lbl.Margin = new Padding(3, 6, 3, 3);
            table.Controls.Add(lbl, 0, r);

            control.Margin = new Padding(3, 3, 3, 3);
            // TextBox and Panel controls, including FlowLayoutPanel since it derives from Panel,
            // fill the value cell. Other controls dock left at a fixed width: 80 pixels for a
            // NumberBox and 200 for a ComboBox, CheckBox or Button.
            if (control is TextBox || control is Panel)
                control.Dock = DockStyle.Fill;
            else
            {
                control.Dock = DockStyle.Left;
                control.Width = control is NumberBox ? 80 : 200;
            }
            table.Controls.Add(control, 1, r);
        }

        /// <summary>
        /// This works like AddRow but places a single control in column 0 and spans it across both
        /// columns with a fill dock, so notes and the report panel use the full table width.
        /// </summary>
        private static void AddSpanRow(TableLayoutPanel table, Control control)
        {
            int r = table.RowCount;
            table.RowCount = r + 1;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            control.Dock = DockStyle.Fill;
            control.Margin = new Padding(3, 6, 3, 3);
            table.Controls.Add(control, 0, r);
            table.SetColumnSpan(control, 2);
        }

        private static void AddNoteRow(TableLayoutPanel table, string text)
        {
            int r = table.RowCount;
            table.RowCount = r + 1;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label note = new Label();
            note.Text = text;
            note.AutoSize = true;
            // A maximum height of 0 means no height limit, so the auto-sized note wraps at 740
            // pixels and grows downward instead of stretching the table.
            note.MaximumSize = new Size(740, 0);
            note.ForeColor = Color.FromArgb(90, 90, 90);
            note.Padding = new Padding(2, 0, 2, 4);
            note.Margin = new Padding(3, 0, 3, 6);
            note.Dock = DockStyle.Top;
            table.Controls.Add(note, 1, r);
        }

        // ================================================================
        // ── 业务逻辑：默认值 / 保存 / 加载 ───────────────────────────
        // ================================================================
        private void LoadDefaults()
        {
            // Only cmbEngine is null-checked. Every other field here is dereferenced directly, so
            // calling this before the panels are built throws NullReferenceException. The ten map
            // tiers are not touched here and keep whatever they hold.
            if (cmbEngine != null) cmbEngine.SelectedIndex = 4;

            // txtG479 is reset to the same 20 as numCount, so the shown login total agrees with
            // the bot count default.
            numCount.Value = 20;
            numInterval.Value = 15;
            numStart.Value = 40;
            numMax.Value = 80;
            numAttack.Value = 100;
            numCast.Value = 300;
            numMove.Value = 500;
            numExp.Value = 5000000;

            // Of the equipment slots, only clothes and weapon get values; every other slot is
            // cleared to an empty string.
            txtHomeMap.Text = "3";
            numHomeX.Value = 330;
            numHomeY.Value = 331;
            numGuildLevel.Value = 60;
            chkActive.Checked = true;
            txtPKMap.Text = "3";
            txtClothes.Text = "布衣(男)";
            txtWeapon.Text = "木剑";
            txtHelmet.Text = "";
            txtNecklace.Text = "";
            txtBraceletL.Text = ""; txtBraceletR.Text = "";
            txtRingL.Text = ""; txtRingR.Text = "";
            txtCharm.Text = ""; txtBelt.Text = ""; txtBoots.Text = "";
            txtGem.Text = ""; txtHat.Text = "";
            txtDrum.Text = ""; txtShield.Text = "";

            // From here on the values match the defaults the builders assign. After this method
            // runs, the panels look the same as on a freshly built form.
            numTimerAI.Value = 210;
            numTimerClear.Value = 211;
            numTimerReturn.Value = 91;
            numTimerPK.Value = 93;
            numTimerExp.Value = 212;
            numHuntChance.Value = 8;
            numSiegeChance.Value = 3;
            numReturnChance.Value = 60;
            numTownWalkChance.Value = 15;
            numAITimer.Value = 5;
            numReturnTimer.Value = 15;
            numPKReturnTimer.Value = 60;
            numClearTimer.Value = 15;
            numClearBagLimit.Value = 20;
            numClearItemCount.Value = 99;
            txtClearItems.Text = "木剑|青铜剑|铁剑|短剑|布衣(男)|布衣(女)|轻型盔甲(男)|轻型盔甲(女)|中型盔甲(男)|中型盔甲(女)|古铜戒指|铁手镯|小手镯|金项链|传统项链|青铜头盔|魔法头盔|道士头盔|布鞋|鹿皮靴|兽皮腰带|铁腰带";

            numJoinLevel.Value = 20;
            numGuildMin.Value = 2;
            numGuildMax.Value = 3;
            numMembers.Value = 8;
            numPKLevel.Value = 25;
            numGuildChance.Value = 3;
            numJoinChance.Value = 4;
            numPKChance.Value = 8;
            chkSiege.Checked = true;
            numUpgrade.Value = 0;
            // These display-only boxes are reset as text, not numbers. txtA92 goes back to 8,
            // matching numMembers, and the G391 bounds go back to 2 and 3, matching numGuildMin
            // and numGuildMax.
            txtG471.Text = "1";
            txtG478.Text = "0";
            txtG479.Text = "20";
            txtG391Min.Text = "2";
            txtG391Max.Text = "3";
            txtG417.Text = "0";
            txtG364.Text = "0";
            txtA78.Text = "";
            txtA92.Text = "8";
            txtD21.Text = "0";
            txtD22.Text = "0";
            txtD23.Text = "3";
        }

        private void SaveProfile()
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "保存配置器设置";
                dialog.Filter = "配置文件|*.ini|所有文件|*.*";
                dialog.FileName = "配置器配置.ini";
                dialog.InitialDirectory = packageRoot;
                // If the user cancels the dialog, the method returns without writing anything,
                // logging or changing the status text.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The profile is written as UTF-8 without a byte order mark and replaces any
                    // existing file at that path. An exception from BuildProfileText or the write
                    // skips the log, status and success message and shows only the error dialog.
                    File.WriteAllText(dialog.FileName, BuildProfileText(), new UTF8Encoding(false));
                    Log("设置已保存：" + dialog.FileName);
                    lblStatus.Text = "设置已保存。";
                    MessageBox.Show(this, "设置已保存：\r\n" + dialog.FileName, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex) { MessageBox.Show(this, "保存设置失败：\r\n" + ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }
    }
}
