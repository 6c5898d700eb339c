using System;
using System.IO;
using Xunit;

// One display state file serves every test, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Welraro.ProjectorTool.Tests
{
    /// <summary>
    /// The display stand-in's state file: a test writes its input there and reads the result back.
    /// An empty file is the stand-in's default: 2 monitors, extend, 1920 × 1080 32-bit 60 Hz.
    /// </summary>
    internal static class DisplayState
    {
        private static readonly string FilePath = Path.Combine(Path.GetTempPath(), "projector-display-" + Guid.NewGuid().ToString("N") + ".txt");

        static DisplayState()
        {
            Environment.SetEnvironmentVariable("PROJECTOR_DISPLAY_STATE", FilePath);
        }

        public static void Write(string text) { File.WriteAllText(FilePath, text); }

        public static string Read() { return File.ReadAllText(FilePath); }
    }
}
