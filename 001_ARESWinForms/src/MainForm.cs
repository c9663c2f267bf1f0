using System.Drawing;
using System.Windows.Forms;
using ARES.WinForms.Controls;

namespace ARES.WinForms
{
    public sealed class MainForm : Form
    {
        private readonly TabControl _tabs;

        public MainForm()
        {
            Text = "ARES // ESPORTS LATENCY GOVERNOR & HARDWARE CALIBRATOR";
            Size = new Size(1180, 780);
            BackColor = ThemeHelper.AppBackground;
            ForeColor = ThemeHelper.TextPrimary;
            _tabs = new TabControl { Dock = DockStyle.Fill };
            foreach (var name in new[] { "Mission Control", "PC OS Pipeline", "BlueStacks VM", "Benchmark", "Esports Governor" })
                _tabs.TabPages.Add(new TabPage(name) { BackColor = ThemeHelper.AppBackground });
            Controls.Add(_tabs);
        }

        public void SwitchTab(int index)
        {
            if (index >= 0 && index < _tabs.TabCount) _tabs.SelectedIndex = index;
        }
    }
}
