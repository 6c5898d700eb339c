/*
 * Checks NativeDisplay against the state text written through DisplayState. Lines such as "mode W
 * H bits Hz", "current …", "monitors N" and "topology name" set what the calls see, and
 * DisplayState.Read shows what they wrote back.
 */
using System.Linq;
using Xunit;

namespace Welraro.ProjectorTool.Tests
{
    public class NativeDisplayTests
    {
        [Theory]
        [InlineData("16 60;32 75;32 60", "32 60")]
        [InlineData("16 75;32 75;16 60", "16 60")]
        [InlineData("16 75;32 85", "32 85")]
        [InlineData("16 75;8 70", "16 75")]
        public void TryFindTargetMode_Prefers32Bit60HzThen60HzThen32BitThenFirst(string listed, string expected)
        {
            // Lists a 1920 × 1080 mode first, then one 1024 × 768 mode per pair. Traces: 32/60
            // wins outright; without it, 16/60 wins as the only 60 Hz mode; without any 60 Hz
            // mode, 32/85 wins as 32-bit; with neither, the first listed mode, 16/75, wins.
            DisplayState.Write("mode 1920 1080 32 60\n" + string.Concat(listed.Split(';').Select(m => "mode 1024 768 " + m + "\n")));

            DevMode target;
            string description;
            Assert.True(NativeDisplay.TryFindTargetMode(out target, out description));

            Assert.Equal(expected, target.BitsPerPel + " " + target.DisplayFrequency);
            Assert.Equal(1024, target.PelsWidth);
            // The description must be exactly the formatted chosen mode.
            Assert.Equal(description, NativeDisplay.FormatMode(target));
        }

        [Fact]
        public void TryFindTargetMode_FailsWhenNo1024x768IsListed()
        {
            // 1024 × 600 and 800 × 768 are near misses. Both dimensions must match, so neither
            // counts.
            DisplayState.Write("mode 1920 1080 32 60\nmode 1024 600 32 60\nmode 800 768 32 60\n");

            DevMode target;
            string description;
            Assert.False(NativeDisplay.TryFindTargetMode(out target, out description));
            Assert.Equal("未找到 1024 × 768 显示模式", description);
        }

        [Fact]
        public void ApplyMode_SetsTargetAndRestoreModePutsTheOldModeBack()
        {
            DisplayState.Write("");
            // Captured before applying, so the old mode can be handed back afterwards.
            DisplaySnapshot before = NativeDisplay.Capture();
            DevMode target;
            string description;
            NativeDisplay.TryFindTargetMode(out target, out description);

            Assert.True(NativeDisplay.ApplyMode(target).Success);
            DisplaySnapshot applied = NativeDisplay.Capture();
            Assert.Equal("1024 768 32 60", applied.Width + " " + applied.Height + " " + applied.BitsPerPel + " " + applied.RefreshRate);

            DisplayOperationResult restored = NativeDisplay.RestoreMode(before.Mode);
            Assert.True(restored.Success);
            Assert.Equal("1920 × 1080 · 60 Hz · 32 位色", restored.Message);
            Assert.Contains("current 1920 1080 32 60", DisplayState.Read());
        }

        [Fact]
        public void ApplyMode_ReportsBothAttemptsWhenTheDriverLacksTheMode()
        {
            DisplayState.Write("current 1280 720 32 60\nmode 1280 720 32 60\n");

            // A DevMode with no bit depth set, asking for a mode the listed state lacks. The
            // expected message joins both attempts with "；", the second labelled as the
            // compatibility attempt.
            DisplayOperationResult result = NativeDisplay.ApplyMode(new DevMode { PelsWidth = 1024, PelsHeight = 768, DisplayFrequency = 60 });

            Assert.False(result.Success);
            Assert.Equal(-2, result.Code);
            Assert.Equal("该显示模式不受当前显卡或显示器支持；兼容模式：该显示模式不受当前显卡或显示器支持", result.Message);
            Assert.Contains("current 1280 720 32 60", DisplayState.Read());
        }

        [Fact]
        public void ApplyTopology_ClonesTwoDisplaysAndFailsWithOneMonitor()
        {
            DisplayState.Write("");
            Assert.True(NativeDisplay.ApplyTopology(ProjectionTopology.Clone).Success);
            DisplaySnapshot snapshot = NativeDisplay.Capture();
            Assert.Equal(ProjectionTopology.Clone, snapshot.Topology);
            Assert.Equal(2, snapshot.DisplayCount);

            // With one monitor the clone fails with code 1610. The message joins that failure with
            // the fallback's error, and the topology stays single.
            DisplayState.Write("monitors 1\ntopology single\n");
            DisplayOperationResult result = NativeDisplay.ApplyTopology(ProjectionTopology.Clone);
            Assert.False(result.Success);
            Assert.Equal(1610, result.Code);
            Assert.Equal("没有可用的复制显示配置；备用方式：找不到系统显示切换组件", result.Message);
            Assert.Equal(ProjectionTopology.Single, NativeDisplay.Capture().Topology);
        }

        [Fact]
        public void RestoreConfig_GivesTheCapturedConfigurationBack()
        {
            DisplayState.Write("");
            // The using block disposes the captured configuration once it has been restored. The
            // restore must bring back the extended topology, two displays and the 1920 width, even
            // after the switch to single and the 800 × 600 mode.
            using (DisplayConfigState original = NativeDisplay.CaptureActiveConfig())
            {
                NativeDisplay.ApplyTopology(ProjectionTopology.Single);
                NativeDisplay.RestoreMode(new DevMode { PelsWidth = 800, PelsHeight = 600 });

                Assert.True(NativeDisplay.RestoreConfig(original).Success);
            }
            DisplaySnapshot snapshot = NativeDisplay.Capture();
            Assert.Equal(ProjectionTopology.Extend, snapshot.Topology);
            Assert.Equal(2, snapshot.DisplayCount);
            Assert.Equal(1920, snapshot.Width);
        }
    }
}
