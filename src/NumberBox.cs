using System.Windows.Forms;

namespace DummyConfiguratorV2
{
    /// <summary>
    /// A one-line number box: digits only, at most 7 of them. Value reads the text as an int, and a
    /// blank or non-numeric text reads as 0.
    /// </summary>
    public sealed class NumberBox : UserControl
    {
        private readonly TextBox box;

        public NumberBox()
        {
            box = new TextBox();
            box.MaxLength = 7;
            box.Dock = DockStyle.Fill;
            box.KeyPress += delegate(object sender, KeyPressEventArgs e)
            {
                if (!char.IsControl(e.KeyChar) && (e.KeyChar < '0' || e.KeyChar > '9')) e.Handled = true;
            };
            Controls.Add(box);
            Height = box.PreferredHeight;
        }

        public int Value
        {
            get
            {
                int v;
                return int.TryParse((box.Text ?? "").Trim(), out v) ? v : 0;
            }
            set { box.Text = value.ToString(); }
        }

        public override string Text
        {
            get { return box.Text; }
            set { box.Text = value; }
        }

        public new bool Focus()
        {
            return box.Focus();
        }

        public void SelectAll()
        {
            box.SelectAll();
        }
    }
}
