/*
 * A modal dialog that edits ten script-call rows, each with a repeat interval in seconds and a
 * 1-in-N chance. The constructor fills the boxes from the caller's arrays. The Save handler copies
 * the trimmed, parsed values into the public Result, Intervals and Chances arrays and closes with
 * DialogResult.OK. Cancel, Esc or the close box leave those arrays untouched, so callers should
 * read them only after OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DummyConfiguratorV2
{
    public sealed class ExtensionForm : Form
    {
        /// <summary>
        /// The three box arrays are filled by row index in the constructor loop, so entry i of each
        /// matches Names[i] and entry i of the public arrays.
        /// </summary>
        private readonly TextBox[] callBoxes = new TextBox[10];
        private readonly TextBox[] intervalBoxes = new TextBox[10];
        private readonly TextBox[] chanceBoxes = new TextBox[10];
        /// <summary>
        /// Written only by the Save handler; until then every Result entry is null and every
        /// interval and chance is 0.
        /// </summary>
        public string[] Result = new string[10];
        public int[] Intervals = new int[10];
        public int[] Chances = new int[10];

        /// <summary>
        /// Its length drives the row loop, but the box and result arrays are fixed at 10, so adding
        /// a name needs all six arrays enlarged too.
        /// </summary>
        private static readonly string[] Names = new string[]
        {
            "自动赞助", "自动称号", "自动宝宝", "自动充值", "自动NPC锻造", "自动转生", "自动群礼包", "自动参加活动", "自动回收", "狂暴之力"
        };

        /// <summary>
        /// Passes null chances, so every chance box starts empty.
        /// </summary>
        public ExtensionForm(string[] initial, int[] initialIntervals)
            : this(initial, initialIntervals, null)
        {
        }

        /// <summary>
        /// Any initial array may be null or shorter than ten; rows without a value start with an
        /// empty box.
        /// </summary>
        public ExtensionForm(string[] initial, int[] initialIntervals, int[] initialChances)
        {
            Text = "目标服功能路径、间隔和几率";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1030, 650);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Microsoft YaHei", 9f);

            var note = new Label();
            note.Text = "只填目标服已有的功能，不知道就留空。格式：脚本路径 @标签\r\n例如：\\自定义功能\\假人充值.txt @开始充值\r\n如果路径不在 QuestDiary 下面，就直接写 XXX.TXT @命令（执行命令，而不是 @MAIN）\r\n例：狂暴之力.txt @开启\r\n间隔：留空=登录执行一次；填秒数=按这个秒数循环执行。\r\n几率：填 1/N 的 N，留空=100%执行；例如 10=1/10。";
            note.AutoSize = false;
            note.Location = new Point(18, 8);
            note.Size = new Size(990, 104);
            note.ForeColor = Color.FromArgb(80, 80, 80);
            Controls.Add(note);

            var header = new Label();
            header.Text = "脚本路径 @标签";
            header.Location = new Point(130, 118);
            header.AutoSize = true;
            Controls.Add(header);
            var headerInterval = new Label();
            headerInterval.Text = "间隔(秒)";
            headerInterval.Location = new Point(720, 118);
            headerInterval.AutoSize = true;
            Controls.Add(headerInterval);
            var headerChance = new Label();
            headerChance.Text = "几率 1/N";
            headerChance.Location = new Point(845, 118);
            headerChance.AutoSize = true;
            Controls.Add(headerChance);

            for (int i = 0; i < Names.Length; i++)
            {
                var label = new Label();
                label.Text = Names[i];
                label.AutoSize = true;
                // Rows are 46 pixels apart, and the label sits 4 pixels below its boxes; for
                // example, row 2's label is at y=236 and its boxes at y=232.
                label.Location = new Point(20, 144 + i * 46);
                Controls.Add(label);

                var callBox = new TextBox();
                callBox.Location = new Point(130, 140 + i * 46);
                callBox.Size = new Size(565, 26);
                callBox.Text = initial != null && i < initial.Length ? (initial[i] ?? "") : "";
                Controls.Add(callBox);
                callBoxes[i] = callBox;

                var intervalBox = new TextBox();
                intervalBox.Location = new Point(720, 140 + i * 46);
                intervalBox.Size = new Size(90, 26);
                // Zero or negative intervals show as empty, matching the 0 that Save stores for an
                // empty box.
                intervalBox.Text = (initialIntervals != null && i < initialIntervals.Length && initialIntervals[i] > 0)
                    ? initialIntervals[i].ToString() : "";
                Controls.Add(intervalBox);
                intervalBoxes[i] = intervalBox;

                var chanceBox = new TextBox();
                chanceBox.Location = new Point(845, 140 + i * 46);
                chanceBox.Size = new Size(90, 26);
                chanceBox.Text = (initialChances != null && i < initialChances.Length && initialChances[i] > 0)
                    ? initialChances[i].ToString() : "";
                Controls.Add(chanceBox);
                chanceBoxes[i] = chanceBox;
            }

            var ok = new Button();
            ok.Text = "保存";
            ok.Location = new Point(770, 600);
            ok.Size = new Size(100, 32);
            ok.Click += delegate
            {
                for (int i = 0; i < callBoxes.Length; i++)
                {
                    Result[i] = callBoxes[i].Text.Trim();
                    int v;
                    // Non-numeric, zero or negative text stores 0, the same value an empty box
                    // gives; "30" stores 30.
                    Intervals[i] = int.TryParse(intervalBoxes[i].Text.Trim(), out v) && v > 0 ? v : 0;
                    int c;
                    // The chance must be above 1: "10" stores 10, but "1", "0" or "abc" store 0,
                    // the value an empty box gives. A loaded chance of 1 is shown as "1" yet saved
                    // as 0.
                    Chances[i] = int.TryParse(chanceBoxes[i].Text.Trim(), out c) && c > 1 ? c : 0;
                }
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(ok);

            var cancel = new Button();
            cancel.Text = "取消";
            cancel.Location = new Point(890, 600);
            cancel.Size = new Size(100, 32);
            cancel.Click += delegate
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            Controls.Add(cancel);

            // Enter triggers Save and Esc triggers Cancel, from anywhere in the dialog.
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
