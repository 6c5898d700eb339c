/*
 * Runs a borderless window whose buttons, tray menu and start-up flag all lead to RunInBackground,
 * which runs one display job at a time on a pool thread. RunSetup captures the original snapshot
 * and active configuration once, then applies the 1024 × 768 mode and the clone topology through
 * NativeDisplay. RunRestore hands those kept values back. Each job returns a text report that
 * BeginInvoke posts to the UI thread, which updates the status card, rereads the state card and
 * re-enables the buttons. SetVisibleCore and OnHandleCreated let a tray-only start stay hidden
 * while still owning the handle that this posting needs.
 */
using System;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Welraro.ProjectorTool
{
    /// <summary>
    /// Borderless main window with its own title bar and a tray icon. The setup and the restore
    /// run on a pool thread, one at a time, and their results come back with BeginInvoke.
    /// </summary>
    internal sealed class MainForm : Form
    {
        private readonly NotifyIcon _trayIcon;
        private readonly Label _stateLabel;
        private readonly Label _statusLabel;
        private readonly Button _setupButton;
        private readonly Button _restoreButton;
        private readonly ActivityBar _activityBar;
        /// <summary>
        /// Cleared by OnHandleCreated as soon as it queues the setup, so a re-created handle never
        /// queues a second one.
        /// </summary>
        private bool _autoApply;
        /// <summary>
        /// Keeps the window hidden, tray icon only, until ShowFromTray.
        /// </summary>
        private bool _hidden;
        /// <summary>
        /// Set and cleared only on the UI thread: by RunInBackground and by its posted completion.
        /// While it is set, any further setup or restore request does nothing and is not queued.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set by the mouse handlers that HookDrag attaches. _dragOffset holds the press point in
        /// the pressed control's own coordinates.
        /// </summary>
        private bool _dragging;
        private Point _dragOffset;
        /// <summary>
        /// The original display, kept by the first setup for the program's life.
        /// </summary>
        private DisplaySnapshot _original;
        /// <summary>
        /// Captured together with _original and disposed by this form. It stays null until the
        /// first setup; RestoreConfig then reports that there is nothing to restore.
        /// </summary>
        private DisplayConfigState _originalConfig;

        /// <summary>
        /// With autoApply set, one setup runs as soon as a handle exists. With trayOnly set, the
        /// window starts hidden. A null logo moves the title to the left edge, and a null icon
        /// makes the tray use the default application icon.
        /// </summary>
        public MainForm(bool autoApply, bool trayOnly, Image logo, Icon icon)
        {
            _autoApply = autoApply;
            _hidden = trayOnly;
            Text = "投影仪设置工具";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(460, 430);
            BackColor = Color.FromArgb(242, 246, 248);
            Font = new Font("Microsoft YaHei UI", 9f);
            if (icon != null) Icon = icon;

            Panel titleBar = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Theme.Accent };
            ChromeButton closeButton = new ChromeButton { Glyph = ChromeGlyph.Close, Dock = DockStyle.Right };
            closeButton.Click += delegate { Close(); };
            ChromeButton minimizeButton = new ChromeButton { Glyph = ChromeGlyph.Minimize, Dock = DockStyle.Right };
            minimizeButton.Click += delegate { WindowState = FormWindowState.Minimized; };
            Label title = new Label
            {
                Text = Text,
                ForeColor = Theme.White,
                BackColor = Color.Transparent,
                Font = new Font(Font.FontFamily, 10f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Bounds = new Rectangle(logo != null ? 42 : 14, 0, 280, 40)
            };
            titleBar.Controls.Add(title);
            titleBar.Controls.Add(minimizeButton);
            titleBar.Controls.Add(closeButton);
            // Mouse events go to the child under the pointer, not to the bar. Every control that
            // covers the bar must therefore be hooked for a drag to start anywhere on it.
            HookDrag(titleBar);
            HookDrag(title);
            if (logo != null)
            {
                PictureBox logoBox = new PictureBox
                {
                    Image = logo,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    BackColor = Color.Transparent,
                    Bounds = new Rectangle(12, 8, 24, 24)
                };
                titleBar.Controls.Add(logoBox);
                HookDrag(logoBox);
            }

            _stateLabel = new Label();
            // Cards start at y 56, just below the 40-pixel title bar.
            CardPanel stateCard = NewCard("当前显示状态", _stateLabel, new Rectangle(16, 56, 428, 132));
            _setupButton = NewButton("一键设置投影仪", new Rectangle(16, 204, 208, 40), Theme.Accent, Theme.White);
            _setupButton.Click += delegate { StartSetup(); };
            _restoreButton = NewButton("恢复原始设置", new Rectangle(236, 204, 208, 40), Theme.White, Theme.Accent);
            _restoreButton.Click += delegate { StartRestore(); };
            _activityBar = new ActivityBar { Bounds = new Rectangle(16, 254, 428, 4) };
            _statusLabel = new Label { Text = "就绪" };
            CardPanel statusCard = NewCard("操作结果", _statusLabel, new Rectangle(16, 268, 428, 146));
            Controls.AddRange(new Control[] { stateCard, _setupButton, _restoreButton, _activityBar, statusCard, titleBar });

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("显示主窗口", null, delegate { ShowFromTray(); });
            menu.Items.Add("一键设置投影仪", null, delegate { StartSetup(); });
            menu.Items.Add("恢复原始设置", null, delegate { StartRestore(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("退出", null, delegate { Close(); });
            _trayIcon = new NotifyIcon
            {
                Icon = icon ?? SystemIcons.Application,
                Text = Text,
                ContextMenuStrip = menu,
                Visible = true
            };
            _trayIcon.DoubleClick += delegate { ShowFromTray(); };

            // Fills the state card before the first show, so it never appears empty.
            RefreshState();
        }

        /// <summary>
        /// Shows the window, restores it from minimized and brings it to the front.
        /// </summary>
        public void ShowFromTray()
        {
            // Cleared before Show, because Show passes through SetVisibleCore, which would keep
            // the window hidden while this flag is set.
            _hidden = false;
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            BringToFront();
        }

        /// <summary>
        /// While hidden, a request to show only creates the handle, which BeginInvoke needs.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (_hidden && value)
            {
                // A tray-only start never shows the window, so without this the handle would not
                // exist. OnHandleCreated would not run, and the BeginInvoke calls from pool
                // threads would have no target.
                if (!IsHandleCreated) CreateHandle();
                value = false;
            }
            base.SetVisibleCore(value);
        }

        /// <summary>
        /// The auto setup is queued here, so it starts once the message loop runs, shown or not.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (_autoApply)
            {
                _autoApply = false;
                // Posting the call delays StartSetup until the message loop processes it, instead
                // of running it inside handle creation.
                BeginInvoke((MethodInvoker)StartSetup);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposing the NotifyIcon removes the icon from the notification area.
                _trayIcon.Dispose();
                if (_originalConfig != null) _originalConfig.Dispose();
            }
            base.Dispose(disposing);
        }

        private void StartSetup()
        {
            RunInBackground("正在设置投影仪…", RunSetup);
        }

        private void StartRestore()
        {
            RunInBackground("正在恢复原始设置…", RunRestore);
        }

        private void RunInBackground(string startText, Func<string> work)
        {
            // A second request made while a job runs is dropped, not queued.
            if (_busy) return;
            _busy = true;
            _setupButton.Enabled = false;
            _restoreButton.Enabled = false;
            _statusLabel.Text = startText;
            _activityBar.Start();
            ThreadPool.QueueUserWorkItem(delegate
            {
                string result;
                try
                {
                    // The work runs off the UI thread. An exception is turned into a failure
                    // message here, so it never escapes the pool thread.
                    result = work();
                }
                catch (Exception ex)
                {
                    result = "操作失败：" + ex.Message;
                }
                // The completion refreshes the state card before it re-enables the buttons.
                // Enabling the buttons and clearing _busy come last, so an enabled button means
                // the job has fully finished.
                BeginInvoke((MethodInvoker)delegate
                {
                    _activityBar.Stop();
                    _statusLabel.Text = result;
                    RefreshState();
                    _setupButton.Enabled = true;
                    _restoreButton.Enabled = true;
                    _busy = false;
                });
            });
        }

        /// <summary>
        /// Keeps the original before the first change, then sets 1024 × 768 and clone. Only a
        /// missing 1024 × 768 mode stops it early.
        /// </summary>
        private string RunSetup()
        {
            StringBuilder lines = new StringBuilder();
            // Only the first setup captures. A later capture would record the 1024 × 768 clone
            // state as the original and make restore useless.
            if (_original == null)
            {
                _original = NativeDisplay.Capture();
                _originalConfig = NativeDisplay.CaptureActiveConfig();
                lines.AppendLine("已保存原始显示设置");
            }
            DevMode target;
            string description;
            if (!NativeDisplay.TryFindTargetMode(out target, out description))
            {
                // Returns before any display change, so the report holds only the capture note, if
                // any, and the not-found description.
                return lines.Append(description).ToString();
            }
            // Each step is reported on its own. A failed resolution change does not stop the clone
            // attempt, and the last line uses Append, so the report has no trailing newline.
            lines.AppendLine(DescribeStep("分辨率", NativeDisplay.ApplyMode(target)));
            lines.Append(DescribeStep("复制模式", NativeDisplay.ApplyTopology(ProjectionTopology.Clone)));
            return lines.ToString();
        }

        /// <summary>
        /// Restores the kept configuration, falls back to the kept topology, then puts the kept
        /// mode back. With nothing kept, the restore methods report it themselves.
        /// </summary>
        private string RunRestore()
        {
            StringBuilder lines = new StringBuilder();
            // Called even when nothing is kept; RestoreConfig then reports the missing
            // configuration itself.
            DisplayOperationResult config = NativeDisplay.RestoreConfig(_originalConfig);
            lines.AppendLine(DescribeStep("显示配置", config));
            // The kept topology is applied only as a fallback, when the configuration restore
            // failed and a snapshot exists.
            if (!config.Success && _original != null)
            {
                lines.AppendLine(DescribeStep("投影模式", NativeDisplay.ApplyTopology(_original.Topology)));
            }
            // An empty DevMode stands for "nothing kept"; RestoreMode reports the missing original
            // resolution for it.
            lines.Append(DescribeStep("分辨率", NativeDisplay.RestoreMode(_original != null ? _original.Mode : default(DevMode))));
            return lines.ToString();
        }

        private static string DescribeStep(string step, DisplayOperationResult result)
        {
            // Example: a successful result with message "1024 × 768 · 60 Hz · 32 位色" for step
            // "分辨率" gives "成功 · 分辨率：1024 × 768 · 60 Hz · 32 位色".
            return (result.Success ? "成功 · " : "失败 · ") + step + "：" + result.Message;
        }

        private void RefreshState()
        {
            try
            {
                // Rereads the live display on every call instead of using the kept snapshot. The
                // target lookup here only supplies its description, either the formatted mode or
                // the not-found text, so its return value is ignored.
                DisplaySnapshot snapshot = NativeDisplay.Capture();
                DevMode target;
                string targetDescription;
                NativeDisplay.TryFindTargetMode(out target, out targetDescription);
                _stateLabel.Text = "当前分辨率：" + (snapshot.HasMode ? NativeDisplay.FormatMode(snapshot.Mode) : snapshot.Width + " × " + snapshot.Height)
                    + "\r\n显示器数量：" + snapshot.DisplayCount
                    + "\r\n投影模式：" + NativeDisplay.DescribeTopology(snapshot.Topology)
                    + "\r\n投影仪模式：" + targetDescription;
            }
            catch (Exception ex)
            {
                // Any failure while reading replaces the whole card text with the error message.
                _stateLabel.Text = "无法读取显示状态：" + ex.Message;
            }
        }

        private CardPanel NewCard(string heading, Label body, Rectangle bounds)
        {
            // The heading takes 24 pixels from the top at y 10, and the body fills from y 38 to 10
            // pixels above the bottom. Example: a 428 × 132 card gets a 396 × 84 body.
            CardPanel card = new CardPanel { Bounds = bounds };
            card.Controls.Add(new Label
            {
                Text = heading,
                ForeColor = Theme.Accent,
                BackColor = Color.Transparent,
                Font = new Font(Font.FontFamily, 10f, FontStyle.Bold),
                Bounds = new Rectangle(16, 10, bounds.Width - 32, 24)
            });
            body.BackColor = Color.Transparent;
            body.Bounds = new Rectangle(16, 38, bounds.Width - 32, bounds.Height - 48);
            card.Controls.Add(body);
            return card;
        }

        private static Button NewButton(string text, Rectangle bounds, Color back, Color fore)
        {
            // Setup is filled with the accent colour and restore is the inverse; both share the
            // accent border.
            Button button = new Button { Text = text, Bounds = bounds, BackColor = back, ForeColor = fore, FlatStyle = FlatStyle.Flat };
            button.FlatAppearance.BorderColor = Theme.Accent;
            return button;
        }

        /// <summary>
        /// Dragging keeps the point that was pressed under the mouse, so the window follows it.
        /// </summary>
        private void HookDrag(Control control)
        {
            control.MouseDown += delegate(object sender, MouseEventArgs e)
            {
                // Only the left button starts a drag; pressing any other button ends a drag in
                // progress.
                _dragging = e.Button == MouseButtons.Left;
                _dragOffset = e.Location;
            };
            control.MouseMove += delegate(object sender, MouseEventArgs e)
            {
                // The mouse point is in the control's own coordinates, and the control moves with
                // the form, so the press offset stays fixed. Example: press at (10, 10), move to
                // (40, 30), and the form moves by (30, 20).
                if (_dragging) Location = new Point(Left + e.X - _dragOffset.X, Top + e.Y - _dragOffset.Y);
            };
            control.MouseUp += delegate { _dragging = false; };
        }
    }
}
