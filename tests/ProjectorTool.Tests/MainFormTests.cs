/*
 * Drives MainForm on the test thread. Each test writes display state through DisplayState, opens
 * the form with Start, finds and presses buttons by their text, then pumps messages with WaitIdle
 * until the pool-thread job has posted its result. Shown then collects every control's text for
 * the assertions. Because results arrive through BeginInvoke, they reach the labels only while
 * this thread runs Application.DoEvents. Checks made after the using block read DisplayState to
 * see what the display calls left behind.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Welraro.ProjectorTool.Tests
{
    /// <summary>
    /// Drives MainForm as Program creates and shows it, on the display stand-in's state file.
    /// </summary>
    public class MainFormTests
    {
        /// <summary>
        /// These must match MainForm's button texts exactly, because Click finds the button with
        /// Single and throws when no button matches.
        /// </summary>
        private const string Setup = "一键设置投影仪";
        private const string Restore = "恢复原始设置";

        [Fact]
        public void Start_ShowsTheCurrentStateAndTheTargetMode()
        {
            // An empty state reads as one 1920 × 1080, 32-bit, 60 Hz mode on two extended
            // monitors, as the assertions below expect.
            DisplayState.Write("");
            using (MainForm form = Start(false, false))
            {
                Assert.True(form.Visible);
                string shown = Shown(form);
                Assert.Contains("当前分辨率：1920 × 1080 · 60 Hz · 32 位色", shown);
                Assert.Contains("显示器数量：2", shown);
                Assert.Contains("投影模式：扩展", shown);
                Assert.Contains("投影仪模式：1024 × 768 · 60 Hz · 32 位色", shown);
            }
        }

        [Fact]
        public void TitleBar_DragsAndCloses()
        {
            DisplayState.Write("");
            // Not in a using block, because pressing the close button disposes the form.
            MainForm form = Start(false, false);
            Label title = All(form).OfType<Label>().Single(label => label.Text == "投影仪设置工具");
            Point start = form.Location;
            // Press at (10, 10), then move to (40, 30), so the expected move is (+30, +20).
            Raise(title, "OnMouseDown", 10, 10);
            Raise(title, "OnMouseMove", 40, 30);
            Raise(title, "OnMouseUp", 40, 30);
            Assert.Equal(new Point(start.X + 30, start.Y + 20), form.Location);

            // A form opened with Show is disposed by Close, so IsDisposed confirms the press
            // closed it.
            Press(All(form).OfType<ChromeButton>().Single(button => button.Glyph == ChromeGlyph.Close));
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void Setup_KeepsTheOriginalThenSets1024x768AndClone()
        {
            DisplayState.Write("");
            using (MainForm form = Start(false, false))
            {
                Click(form, Setup);
                string shown = Shown(form);
                Assert.Contains("已保存原始显示设置", shown);
                Assert.Contains("成功 · 分辨率：1024 × 768 · 60 Hz · 32 位色", shown);
                Assert.Contains("成功 · 复制模式：系统显示拓扑已切换", shown);
                Assert.Contains("投影模式：复制（克隆）", shown);
            }
            // Read after the form is disposed, to see the clone topology and the 1024 × 768 mode
            // that setup left behind.
            Assert.Contains("topology clone\ncurrent 1024 768 32 60\n", DisplayState.Read());
        }

        [Fact]
        public void Setup_StopsWhenNo1024x768IsListed()
        {
            // Only 1280 × 720 is listed, so the search for the target mode finds nothing.
            const string state = "current 1280 720 32 60\nmode 1280 720 32 60\n";
            DisplayState.Write(state);
            using (MainForm form = Start(false, false))
            {
                Click(form, Setup);
                // The capture note ends with AppendLine's Environment.NewLine, and the not-found
                // description follows it directly.
                Assert.Contains("已保存原始显示设置" + Environment.NewLine + "未找到 1024 × 768 显示模式", Shown(form));
            }
            // The state text is unchanged, so nothing was applied.
            Assert.Equal(state, DisplayState.Read());
        }

        [Fact]
        public void Setup_ShowsTheCloneFailureWithOneMonitor()
        {
            // With one monitor, cloning fails while the resolution step still runs, and the
            // topology stays single.
            DisplayState.Write("monitors 1\ntopology single\n");
            using (MainForm form = Start(false, false))
            {
                Click(form, Setup);
                Assert.Contains("失败 · 复制模式：没有可用的复制显示配置", Shown(form));
            }
            Assert.Contains("topology single", DisplayState.Read());
        }

        [Fact]
        public void Restore_GivesTheKeptOriginalBack()
        {
            DisplayState.Write("");
            using (MainForm form = Start(false, false))
            {
                // Setup runs first so that restore has a kept original to give back.
                Click(form, Setup);
                Click(form, Restore);
                string shown = Shown(form);
                Assert.Contains("成功 · 显示配置：原始显示配置已恢复", shown);
                Assert.Contains("成功 · 分辨率：1920 × 1080 · 60 Hz · 32 位色", shown);
            }
            Assert.Contains("topology extend\ncurrent 1920 1080 32 60\n", DisplayState.Read());
        }

        [Fact]
        public void Restore_WithNothingKeptShowsWhatIsMissing()
        {
            DisplayState.Write("");
            using (MainForm form = Start(false, false))
            {
                // Restore without a prior setup, so both restore steps report what is missing.
                Click(form, Restore);
                string shown = Shown(form);
                Assert.Contains("失败 · 显示配置：没有可恢复的原始显示配置", shown);
                Assert.Contains("失败 · 分辨率：没有可恢复的原始分辨率", shown);
            }
        }

        [Fact]
        public void AutoApply_RunsTheSetupWhileHiddenInTheTray()
        {
            DisplayState.Write("");
            // Show goes through SetVisibleCore, which creates the handle while keeping the form
            // hidden. OnHandleCreated then queues the setup, and WaitIdle pumps it to completion.
            using (MainForm form = Start(true, true))
            {
                WaitIdle(form);
                Assert.False(form.Visible);
            }
            Assert.Contains("topology clone\ncurrent 1024 768 32 60\n", DisplayState.Read());
        }

        [Fact]
        public void Main_WithoutTheAutoSwitchLeavesTheDisplayAlone()
        {
            DisplayState.Write("");
            // Closes the window once the start has settled, after a queued auto setup would have run.
            EventHandler close = null;
            // Main blocks in its message loop, so the test can only close the form from an Idle
            // handler.
            close = delegate
            {
                MainForm form = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
                // Skips the first idle passes while the form does not exist yet or a job is still
                // running.
                if (form == null || !All(form).OfType<Button>().First().Enabled) return;
                // Detaches first so that later idle passes do not close the form again.
                Application.Idle -= close;
                form.Close();
            };
            Application.Idle += close;
            // Main is private, so it is found by reflection and called with no arguments.
            typeof(MainForm).Assembly.GetType("Welraro.ProjectorTool.Program")
                .GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { new string[0] });
            // The state text is still empty, so nothing was written to the display.
            Assert.Equal("", DisplayState.Read());
        }

        [Fact]
        public void TrayOnly_StaysHiddenUntilTheSecondStartShowsIt()
        {
            DisplayState.Write("");
            using (MainForm form = Start(false, true))
            {
                // Lets any pending messages run; the form still must not appear.
                Application.DoEvents();
                Assert.False(form.Visible);
                // As Program's listener does when a second start signals.
                form.BeginInvoke((MethodInvoker)form.ShowFromTray);
                Application.DoEvents();
                Assert.True(form.Visible);
            }
        }

        /// <summary>
        /// Show is what Application.Run does to the main form.
        /// </summary>
        private static MainForm Start(bool autoApply, bool trayOnly)
        {
            // Null logo and icon exercise the title-offset and tray-icon fallbacks.
            MainForm form = new MainForm(autoApply, trayOnly, null, null);
            form.Show();
            return form;
        }

        private static IEnumerable<Control> All(Control parent)
        {
            // Depth-first and parent before children, so controls inside cards and the title bar
            // are reached too.
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control inner in All(child)) yield return inner;
            }
        }

        private static string Shown(Form form)
        {
            // The labels keep their own "\r\n" breaks, so each Contains check matches within one
            // label line.
            return string.Join("\n", All(form).Select(control => control.Text));
        }

        private static void Click(Form form, string text)
        {
            All(form).OfType<Button>().Single(button => button.Text == text).PerformClick();
            WaitIdle(form);
        }

        /// <summary>
        /// Pumps messages until the buttons are enabled again, that is until the work is done.
        /// </summary>
        private static void WaitIdle(Form form)
        {
            Button button = All(form).OfType<Button>().First();
            DateTime deadline = DateTime.Now.AddSeconds(20);
            // The do-while pumps at least once before testing, which lets a queued start run and
            // disable the buttons before the loop first checks them.
            do
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            while (!button.Enabled && DateTime.Now < deadline);
        }

        private static void Raise(Control control, string method, int x, int y)
        {
            // Calls the protected On* method through reflection, which fires the events HookDrag
            // listens to, as a single left-button event at the given point.
            typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
        }

        private static void Press(ChromeButton button)
        {
            Raise(button, "OnMouseDown", 5, 5);
            Raise(button, "OnMouseUp", 5, 5);
        }
    }
}
