/*
 * Standalone Windows Forms tool for picking the host folder and saving it through
 * MpHostSelectionStore. Main reads an optional "--suggest <folder>" pair from the command line and
 * opens SelectorForm. The form fills in the folder from that suggestion, else from the saved
 * config, else from the first of a few fixed install locations holding MissionPlanner.exe. Each
 * change to the folder text reruns Detect, which caches the result in _detected and enables saving
 * only for a non-baseline version. Saving a baseline version clears the config instead, and the
 * reset button clears it unconditionally, so an absent config file stands for the 1.3.77 default.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RotateWaypointsPlugin1.MpHostSelector {
    internal static class Program {
        [STAThread]
        private static void Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string suggested = string.Empty;
            if(args != null) {
                // The loop stops one short of the end so a value after "--suggest" always exists;
                // a trailing "--suggest" with no value is ignored and the first match wins.
                for(int i = 0; i + 1 < args.Length; i++) {
                    if(string.Equals(args[i], "--suggest", StringComparison.OrdinalIgnoreCase)) {
                        suggested = args[i + 1] ?? string.Empty;
                        break;
                    }
                }
            }
            Application.Run(new SelectorForm(suggested));
        }
    }

    internal sealed class SelectorForm : Form {
        private readonly TextBox _path;
        private readonly Label _version;
        private readonly Label _status;
        private readonly Button _save;
        /// <summary>
        /// Result of the last successful Detect, or null after a failed one; Save_Click re-detects
        /// before reading it.
        /// </summary>
        private MpHostSelection _detected;

        internal SelectorForm(string suggestedDirectory) {
            Text = "Mission Planner 版本设置";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            ShowInTaskbar = true;
            ClientSize = new Size(690, 405);
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            BackColor = Color.White;
            ForeColor = Color.FromArgb(32, 36, 40);
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            Label title = new Label {
                Text = "告诉插件你正在使用哪个 Mission Planner",
                Font = new Font(Font.FontFamily, 16F, FontStyle.Bold),
                Location = new Point(28, 24),
                Size = new Size(630, 36)
            };
            Controls.Add(title);
            Label body = new Label {
                Text = "如果你使用 Mission Planner 1.3.77，不需要设置。\r\n其他版本只需要选择一次 MissionPlanner.exe 所在文件夹，以后插件会自动使用这个设置。",
                Location = new Point(30, 70),
                Size = new Size(630, 48),
                ForeColor = Color.FromArgb(75, 80, 86)
            };
            Controls.Add(body);
            Panel defaultPanel = new Panel {
                Location = new Point(30, 128),
                Size = new Size(630, 52),
                BackColor = Color.FromArgb(238, 248, 232)
            };
            defaultPanel.Controls.Add(new Label {
                Text = "✓ 1.3.77 是默认基准版本：直接使用，不需要任何配置。",
                Location = new Point(14, 15),
                Size = new Size(590, 24),
                ForeColor = Color.FromArgb(40, 110, 45),
                Font = new Font(Font, FontStyle.Bold)
            });
            Controls.Add(defaultPanel);

            Controls.Add(new Label {
                Text = "Mission Planner 文件夹",
                Location = new Point(30, 198),
                Size = new Size(220, 22),
                Font = new Font(Font, FontStyle.Bold)
            });
            _path = new TextBox {
                Location = new Point(30, 223),
                Size = new Size(500, 27)
            };
            // Browse results also set this text, so both typing and browsing rerun detection.
            _path.TextChanged += delegate { Detect(false); };
            Controls.Add(_path);
            Button browse = new Button {
                Text = "选择文件夹…",
                Location = new Point(540, 221),
                Size = new Size(120, 31)
            };
            browse.Click += Browse_Click;
            Controls.Add(browse);

            _version = new Label {
                Text = "版本：尚未检测",
                Location = new Point(30, 263),
                Size = new Size(300, 24),
                ForeColor = Color.FromArgb(70, 75, 82)
            };
            Controls.Add(_version);
            _status = new Label {
                Text = "请选择 Mission Planner 文件夹。",
                Location = new Point(30, 291),
                Size = new Size(630, 44),
                ForeColor = Color.FromArgb(90, 95, 100)
            };
            Controls.Add(_status);

            _save = new Button {
                Text = "保存这个版本",
                Location = new Point(414, 350),
                Size = new Size(150, 36),
                Enabled = false
            };
            _save.Click += Save_Click;
            Controls.Add(_save);

            Button reset = new Button {
                Text = "恢复 1.3.77 默认",
                Location = new Point(242, 350),
                Size = new Size(160, 36)
            };
            reset.Click += Reset_Click;
            Controls.Add(reset);

            Button close = new Button {
                Text = "关闭",
                Location = new Point(576, 350),
                Size = new Size(84, 36)
            };
            close.Click += delegate { Close(); };
            Controls.Add(close);
            // Pressing Enter in the form triggers the save button.
            AcceptButton = _save;

            // Fill-in order is the command-line suggestion, then the saved config directory, then
            // common install locations. Setting _path.Text already runs Detect through
            // TextChanged; the explicit call below also sets the labels when nothing was filled in
            // and the text stayed empty.
            if(!string.IsNullOrWhiteSpace(suggestedDirectory)) {
                _path.Text = suggestedDirectory;
            } else {
                MpHostSelection existing;
                string ignored;
                if(MpHostSelectionStore.TryLoad(out existing, out ignored) && existing != null)
                    _path.Text = existing.MissionPlannerDirectory;
                else
                    TrySuggestFromCommonLocations();
            }
            Detect(true);
        }

        /// <summary>
        /// The dialog opens at the current folder only if that folder exists; choosing a folder
        /// sets the text box, which triggers detection.
        /// </summary>
        private void Browse_Click(object sender, EventArgs e) {
            using(FolderBrowserDialog dialog = new FolderBrowserDialog {
                Description = "请选择 MissionPlanner.exe 所在的文件夹",
                ShowNewFolderButton = false
            }) {
                if(System.IO.Directory.Exists(_path.Text))
                    dialog.SelectedPath = _path.Text;
                if(dialog.ShowDialog(this) == DialogResult.OK)
                    _path.Text = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// A failed detection clears _detected, disables save and shows the store's reason, or a
        /// generic prompt when the box is blank. On success the baseline version disables save
        /// because it needs no config, while the certified version and any other version enable it;
        /// status text and colour are chosen in that order, baseline first.
        /// </summary>
        private void Detect(bool quiet) {
            MpHostSelection selection;
            string reason;
            if(!MpHostSelectionStore.TryDetectMissionPlanner(_path.Text, out selection, out reason)) {
                _detected = null;
                _save.Enabled = false;
                _version.Text = "版本：尚未检测";
                _status.Text = string.IsNullOrWhiteSpace(_path.Text) ? "请选择 Mission Planner 文件夹。" : reason;
                _status.ForeColor = Color.FromArgb(160, 70, 45);
                return;
            }
            _detected = selection;
            _save.Enabled = !MpHostSelectionStore.IsBaselineVersion(selection.MissionPlannerVersion);
            _version.Text = "检测到版本：" + selection.MissionPlannerVersion;
            if(MpHostSelectionStore.IsBaselineVersion(selection.MissionPlannerVersion)) {
                _status.Text = "这是默认 1.3.77，不需要保存。直接关闭这个窗口并使用插件即可。";
                _status.ForeColor = Color.FromArgb(40, 110, 45);
            } else if(MpHostSelectionStore.IsCurrentCertifiedVersion(selection.MissionPlannerVersion)) {
                _status.Text = "✓ 已识别 Mission Planner 1.3.83。点击“保存这个版本”即可。";
                _status.ForeColor = Color.FromArgb(40, 110, 45);
            } else {
                _status.Text = "这个版本不是 1.3.77/1.3.83。可以保存，插件会先检查关键接口，不能安全匹配时会停止任务写入而不是冒险写错。";
                _status.ForeColor = Color.FromArgb(145, 95, 20);
            }
        }

        /// <summary>
        /// Re-detects first so the saved selection matches the folder's current contents rather
        /// than an earlier keystroke's result. A baseline version clears any stored config instead
        /// of saving, since no file means the default. Save normalizes _detected in place, so the
        /// confirmation shows the directory and version as stored.
        /// </summary>
        private void Save_Click(object sender, EventArgs e) {
            Detect(false);
            if(_detected == null)
                return;
            if(MpHostSelectionStore.IsBaselineVersion(_detected.MissionPlannerVersion)) {
                MpHostSelectionStore.Clear();
                MessageBox.Show(this, "1.3.77 已使用默认模式，不需要保存额外设置。",
                    "设置完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string error;
            if(!MpHostSelectionStore.Save(_detected, out error)) {
                MessageBox.Show(this, error, "保存失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            _status.Text = "✓ 已保存。插件会直接使用当前 Mission Planner 进程里的对象，不复制任务数据。";
            _status.ForeColor = Color.FromArgb(40, 110, 45);
            MessageBox.Show(this,
                "设置完成。\r\n\r\nMission Planner：" + _detected.MissionPlannerVersion +
                "\r\n文件夹：" + _detected.MissionPlannerDirectory + "\r\n\r\n如果 Mission Planner 已经打开，可以直接回到插件继续使用。",
                "版本设置完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Deleting the config is the whole reset; the text box and _detected keep their values, so
        /// the shown folder can still be saved afterwards.
        /// </summary>
        private void Reset_Click(object sender, EventArgs e) {
            MpHostSelectionStore.Clear();
            _status.Text = "已恢复默认：Mission Planner 1.3.77 无需配置。";
            _status.ForeColor = Color.FromArgb(40, 110, 45);
            MessageBox.Show(this, "已恢复 1.3.77 默认模式。", "已恢复默认",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Checks, in order, this program's own folder, the Program Files and Program Files (x86)
        /// install folders and a fixed F: drive path, taking the first that contains
        /// MissionPlanner.exe. An error on any candidate is swallowed and the next is tried; if
        /// none match, the text box stays empty.
        /// </summary>
        private void TrySuggestFromCommonLocations() {
            string[] candidates = new string[] {
                AppDomain.CurrentDomain.BaseDirectory,
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Mission Planner"),
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Mission Planner"),
                @"F:\Mission Planner"
            };
            foreach(string candidate in candidates) {
                try {
                    if(!string.IsNullOrWhiteSpace(candidate) && System.IO.File.Exists(System.IO.Path.Combine(candidate, "MissionPlanner.exe"))) {
                        _path.Text = candidate;
                        return;
                    }
                } catch { }
            }
        }
    }
}
