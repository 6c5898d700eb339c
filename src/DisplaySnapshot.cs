/*
 * Holds one captured display state: size, refresh rate, bit depth, path and source counts,
 * topology and an optional mode. DisplayCount prefers a positive PathCount, then falls back to
 * Screen.AllScreens, then to 1 on error.
 */
using System.Windows.Forms;

namespace Welraro.ProjectorTool
{
    internal sealed class DisplaySnapshot
    {
        public int Width;
        public int Height;
        public int RefreshRate;
        public int BitsPerPel;
        public int PathCount;
        public int DistinctSourceCount;
        public ProjectionTopology Topology;
        public bool HasMode;
        public DevMode Mode;
        public int DisplayCount
        {
            get
            {
                if (PathCount > 0) return PathCount;
                try { return Screen.AllScreens.Length; }
                catch { return 1; }
            }
        }
    }
}
