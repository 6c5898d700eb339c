/*
 * Reads and changes the resolution of the default display device (null device name) and the
 * system's multi-monitor topology through user32 calls, and falls back to DisplaySwitch.exe for
 * topology. It captures two kinds of state: a DevMode copy of the current resolution, read with
 * EnumDisplaySettingsEx and converted with FromNative/ToNative, and raw buffers of active display
 * paths and modes from QueryDisplayConfig, which RestoreConfig passes back to SetDisplayConfig
 * unchanged. TryFindTargetMode picks the best 1024 × 768 mode the driver lists, and ApplyMode and
 * RestoreMode write resolutions with ChangeDisplaySettingsEx. Operations return a
 * DisplayOperationResult with a user-facing message, and DescribeChangeResult or
 * DescribeDisplayConfigError turn failure codes into text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Welraro.ProjectorTool
{
    internal static class NativeDisplay
    {
        /// <summary>
        /// The resolution and refresh rate the tool switches to; TryFindTargetMode searches for
        /// these values, and ApplyMode's fallback forces the width and height.
        /// </summary>
        public const int TargetWidth = 1024;
        public const int TargetHeight = 768;
        public const int TargetRefresh = 60;

        /// <summary>
        /// Passed as the mode number to EnumDisplaySettingsEx to read the current mode instead of
        /// an indexed entry from the driver's mode list.
        /// </summary>
        private const int EnumCurrentSettings = -1;
        /// <summary>
        /// Limits QueryDisplayConfig and GetDisplayConfigBufferSizes to active paths; the Sdc
        /// values below are SetDisplayConfig flags combined bitwise, and the Dm values mark which
        /// DevMode fields ChangeDisplaySettingsEx reads.
        /// </summary>
        private const uint QdcOnlyActivePaths = 0x2;
        private const uint SdcTopologyInternal = 0x1;
        private const uint SdcTopologyClone = 0x2;
        private const uint SdcTopologyExtend = 0x4;
        private const uint SdcUseSuppliedDisplayConfig = 0x20;
        private const uint SdcApply = 0x80;
        private const uint SdcSaveToDatabase = 0x200;
        private const uint SdcAllowChanges = 0x400;
        private const uint CdsUpdateRegistry = 0x1;
        private const int DispChangeSuccessful = 0;
        private const int DispChangeRestart = 1;
        private const int DmBitsPerPel = 0x00040000;
        private const int DmPelsWidth = 0x00080000;
        private const int DmPelsHeight = 0x00100000;
        private const int DmDisplayFrequency = 0x00400000;
        private const int ErrorSuccess = 0;
        private const int ErrorAccessDenied = 5;
        private const int ErrorNotSupported = 50;
        private const int ErrorGenFailure = 31;
        private const int ErrorBadConfiguration = 1610;
        /// <summary>
        /// Byte stride of one path record in the QueryDisplayConfig path buffer; both the
        /// allocation and the per-path read offsets in TryQueryActivePaths use it, so it must match
        /// the native record size.
        /// </summary>
        private const int PathInfoSize = 72;
        /// <summary>
        /// Bytes reserved per mode record in the mode buffer; it only sizes the allocation and is
        /// never used to read entries.
        /// </summary>
        private const int ModeInfoAllocationSize = 256;

        /// <summary>
        /// Managed mirror of the Win32 DEVMODE layout; field order and the 32-character fixed
        /// strings must stay as they are, because the struct is passed by reference to user32 and
        /// its marshaled size is written into Size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NativeDevMode
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;
            public short SpecVersion;
            public short DriverVersion;
            public short Size;
            public short DriverExtra;
            public int Fields;
            public int PositionX;
            public int PositionY;
            public int DisplayOrientation;
            public int DisplayFixedOutput;
            public short Color;
            public short Duplex;
            public short YResolution;
            public short TTOption;
            public short Collate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string FormName;
            public short LogPixels;
            public int BitsPerPel;
            public int PelsWidth;
            public int PelsHeight;
            public int DisplayFlags;
            public int DisplayFrequency;
            public int ICMMethod;
            public int ICMIntent;
            public int MediaType;
            public int DitherType;
            public int Reserved1;
            public int Reserved2;
            public int PanningWidth;
            public int PanningHeight;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumDisplaySettingsEx(string deviceName, int modeNumber, ref NativeDevMode devMode, uint flags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int ChangeDisplaySettingsEx(string deviceName, ref NativeDevMode devMode, IntPtr hwnd, uint flags, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetDisplayConfigBufferSizes(uint flags, out uint numPathArrayElements, out uint numModeInfoArrayElements);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int QueryDisplayConfig(uint flags, ref uint numPathArrayElements, IntPtr pathArray, ref uint numModeInfoArrayElements, IntPtr modeInfoArray, IntPtr currentTopologyId);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SetDisplayConfig(uint numPathArrayElements, IntPtr pathArray, uint numModeInfoArrayElements, IntPtr modeInfoArray, uint flags);

        /// <summary>
        /// Copies the active path and mode arrays into unmanaged memory owned by the returned
        /// DisplayConfigState, so RestoreConfig can replay them later. On any failure it disposes
        /// the state and still returns it rather than null, so the caller has to check IsValid
        /// before use.
        /// </summary>
        public static DisplayConfigState CaptureActiveConfig()
        {
            DisplayConfigState state = new DisplayConfigState();
            uint pathCount;
            uint modeCount;
            // A failed size query or zero active paths means there is nothing to capture.
            if (GetDisplayConfigBufferSizes(QdcOnlyActivePaths, out pathCount, out modeCount) != ErrorSuccess
                || pathCount == 0)
            {
                state.Dispose();
                return state;
            }

            try
            {
                state.PathArray = Marshal.AllocHGlobal((int)pathCount * PathInfoSize);
                // Allocates at least one mode slot so the buffer pointer is non-zero even when no
                // mode entries are reported.
                state.ModeArray = Marshal.AllocHGlobal(Math.Max(1, (int)modeCount) * ModeInfoAllocationSize);
                uint actualPathCount = pathCount;
                uint actualModeCount = modeCount;
                // QueryDisplayConfig writes back the counts it actually filled, and those are the
                // ones stored, not the sizes from the earlier query.
                if (QueryDisplayConfig(QdcOnlyActivePaths, ref actualPathCount, state.PathArray, ref actualModeCount,
                        state.ModeArray, IntPtr.Zero) != ErrorSuccess
                    || actualPathCount == 0)
                {
                    state.Dispose();
                    return state;
                }

                state.PathCount = actualPathCount;
                state.ModeCount = actualModeCount;
                return state;
            }
            catch
            {
                // Allocation or interop exceptions also end in a disposed state instead of
                // propagating.
                state.Dispose();
                return state;
            }
        }

        /// <summary>
        /// Replays a configuration captured by CaptureActiveConfig and tries three flag sets in
        /// turn: first saving to the display database with changes allowed, then without saving,
        /// then with neither extra flag. The first call that succeeds ends the sequence; if all
        /// three fail, the last error code is described.
        /// </summary>
        public static DisplayOperationResult RestoreConfig(DisplayConfigState state)
        {
            if (state == null || !state.IsValid)
            {
                return DisplayOperationResult.Fail(0, "没有可恢复的原始显示配置");
            }

            uint flags = SdcApply | SdcUseSuppliedDisplayConfig
                | SdcSaveToDatabase | SdcAllowChanges;
            int result = SetDisplayConfig(state.PathCount, state.PathArray, state.ModeCount, state.ModeArray, flags);
            if (result != ErrorSuccess)
            {
                flags = SdcApply | SdcUseSuppliedDisplayConfig | SdcAllowChanges;
                result = SetDisplayConfig(state.PathCount, state.PathArray, state.ModeCount, state.ModeArray, flags);
            }
            if (result != ErrorSuccess)
            {
                flags = SdcApply | SdcUseSuppliedDisplayConfig;
                result = SetDisplayConfig(state.PathCount, state.PathArray, state.ModeCount, state.ModeArray, flags);
            }

            if (result == ErrorSuccess)
            {
                // Blocks the calling thread for 650 ms after a successful restore, so the caller
                // gets the result only after this delay.
                System.Threading.Thread.Sleep(650);
                return DisplayOperationResult.Ok("原始显示配置已恢复");
            }
            return DisplayOperationResult.Fail(result, DescribeDisplayConfigError(result));
        }

        /// <summary>
        /// Builds a DisplaySnapshot of the current resolution and topology. The mode comes from
        /// EnumDisplaySettingsEx; if that fails, only width and height are taken from the primary
        /// screen bounds, HasMode stays false, and refresh rate and depth are not filled in.
        /// Topology is derived from active path counts, or set to Unknown when the path query
        /// fails.
        /// </summary>
        public static DisplaySnapshot Capture()
        {
            DisplaySnapshot snapshot = new DisplaySnapshot();
            DevMode current;
            if (TryGetCurrentMode(out current))
            {
                snapshot.HasMode = true;
                snapshot.Mode = current;
                snapshot.Width = current.PelsWidth;
                snapshot.Height = current.PelsHeight;
                snapshot.RefreshRate = current.DisplayFrequency;
                snapshot.BitsPerPel = current.BitsPerPel;
            }
            else
            {
                try
                {
                    // Screen access is wrapped, so a failure here leaves width and height at the
                    // snapshot's defaults.
                    var bounds = Screen.PrimaryScreen.Bounds;
                    snapshot.Width = bounds.Width;
                    snapshot.Height = bounds.Height;
                }
                catch
                {
                }
            }

            int pathCount;
            int distinctSources;
            if (TryQueryActivePaths(out pathCount, out distinctSources))
            {
                snapshot.PathCount = pathCount;
                snapshot.DistinctSourceCount = distinctSources;
                snapshot.Topology = TopologyFromCounts(pathCount, distinctSources);
            }
            else
            {
                // Without path data, the path count falls back to the snapshot's DisplayCount
                // value.
                snapshot.PathCount = snapshot.DisplayCount;
                snapshot.Topology = ProjectionTopology.Unknown;
            }
            return snapshot;
        }

        /// <summary>
        /// Classifies topology from path and source counts: one path or none is Single; fewer
        /// distinct sources than paths means some outputs share a source, so Clone; anything else
        /// is Extend. For example, 2 paths on 1 source give Clone, 2 paths on 2 sources give
        /// Extend, and a source count of 0 with 3 paths also gives Extend.
        /// </summary>
        private static ProjectionTopology TopologyFromCounts(int pathCount, int sourceCount)
        {
            if (pathCount <= 1)
            {
                return ProjectionTopology.Single;
            }
            if (sourceCount > 0 && sourceCount < pathCount)
            {
                return ProjectionTopology.Clone;
            }
            return ProjectionTopology.Extend;
        }

        /// <summary>
        /// Reads the current mode of the default display device into a DevMode; if the call fails,
        /// it returns false with a default value.
        /// </summary>
        private static bool TryGetCurrentMode(out DevMode mode)
        {
            NativeDevMode native = NewNativeMode();
            if (!EnumDisplaySettingsEx(null, EnumCurrentSettings, ref native, 0))
            {
                mode = default(DevMode);
                return false;
            }
            mode = FromNative(native);
            return true;
        }

        /// <summary>
        /// Counts active display paths and the distinct sources they draw from, using temporary
        /// unmanaged buffers. Returns false when the size query or the path query fails, when an
        /// exception is thrown, or when zero paths come back. The out values are set to 0 first so
        /// that early returns leave them defined.
        /// </summary>
        private static bool TryQueryActivePaths(out int pathCount, out int sourceCount)
        {
            pathCount = 0;
            sourceCount = 0;
            uint pathItems;
            uint modeItems;
            if (GetDisplayConfigBufferSizes(QdcOnlyActivePaths, out pathItems, out modeItems) != ErrorSuccess
                || pathItems == 0)
            {
                return false;
            }

            IntPtr paths = IntPtr.Zero;
            IntPtr modes = IntPtr.Zero;
            try
            {
                paths = Marshal.AllocHGlobal((int)pathItems * PathInfoSize);
                modes = Marshal.AllocHGlobal(Math.Max(1, (int)modeItems) * ModeInfoAllocationSize);
                uint actualPathItems = pathItems;
                uint actualModeItems = modeItems;
                if (QueryDisplayConfig(QdcOnlyActivePaths, ref actualPathItems, paths, ref actualModeItems,
                        modes, IntPtr.Zero) != ErrorSuccess)
                {
                    return false;
                }
                pathCount = (int)actualPathItems;
                // Each source is keyed as its adapter id in 16 hex digits plus its source id; for
                // example, adapter id 5 with source 1 gives 0000000000000005:1. Equal source ids
                // on different adapters therefore stay distinct.
                HashSet<string> sources = new HashSet<string>(StringComparer.Ordinal);
                for (int i = 0; i < pathCount; i++)
                {
                    int offset = i * PathInfoSize;
                    // Within each path record, the source adapter id is the first 8 bytes and the
                    // source id is the 4 bytes after it.
                    long adapterId = Marshal.ReadInt64(paths, offset);
                    int sourceId = Marshal.ReadInt32(paths, offset + 8);
                    sources.Add(adapterId.ToString("X16") + ":" + sourceId);
                }
                sourceCount = sources.Count;
                // Zero paths after a successful query still count as failure.
                return pathCount > 0;
            }
            catch
            {
                return false;
            }
            finally
            {
                // Frees both buffers whether the method returns normally, returns early, or leaves
                // through the catch.
                if (paths != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(paths);
                }
                if (modes != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(modes);
                }
            }
        }

        /// <summary>
        /// Walks the default device's mode list by index until EnumDisplaySettingsEx returns false,
        /// and picks a 1024 × 768 mode by priority: 32-bit at 60 Hz; otherwise the first 60 Hz mode
        /// of any depth; otherwise the first 32-bit mode at any rate; otherwise the first mode at
        /// that resolution. For example, modes listed as 16-bit 75 Hz, 32-bit 75 Hz and 16-bit 60
        /// Hz yield the 16-bit 60 Hz entry. It returns false with a message only when no 1024 × 768
        /// mode is listed.
        /// </summary>
        public static bool TryFindTargetMode(out DevMode target, out string description)
        {
            DevMode exact = default(DevMode);
            DevMode fallback = default(DevMode);
            DevMode fallback32 = default(DevMode);
            DevMode firstAnyFormat = default(DevMode);
            bool hasExact = false;
            bool hasFallback = false;
            bool hasFallback32 = false;
            bool hasAnyFormat = false;

            // The loop has no bound; it ends when the index runs past the driver's list or at the
            // first exact match.
            for (int i = 0; ; i++)
            {
                NativeDevMode native = NewNativeMode();
                if (!EnumDisplaySettingsEx(null, i, ref native, 0))
                {
                    break;
                }
                if (native.PelsWidth == TargetWidth && native.PelsHeight == TargetHeight)
                {
                    DevMode mode = FromNative(native);
                    if (!hasAnyFormat)
                    {
                        firstAnyFormat = mode;
                        hasAnyFormat = true;
                    }
                    if (mode.BitsPerPel == 32 && !hasFallback32)
                    {
                        fallback32 = mode;
                        hasFallback32 = true;
                    }
                    if (mode.DisplayFrequency == TargetRefresh && !hasFallback)
                    {
                        fallback = mode;
                        hasFallback = true;
                    }
                    // An exact match stops the scan at once, because no later entry can outrank
                    // it.
                    if (mode.BitsPerPel == 32 && mode.DisplayFrequency == TargetRefresh)
                    {
                        exact = mode;
                        hasExact = true;
                        break;
                    }
                }
            }

            if (hasExact)
            {
                target = exact;
            }
            else if (hasFallback)
            {
                target = fallback;
            }
            else if (hasFallback32)
            {
                target = fallback32;
            }
            else
            {
                // Reached only when no matching entry had 60 Hz or 32 bits; firstAnyFormat holds
                // the first entry at the target resolution, if there was one.
                if (!hasAnyFormat)
                {
                    target = default(DevMode);
                    description = "未找到 1024 × 768 显示模式";
                    return false;
                }
                target = firstAnyFormat;
            }

            description = FormatMode(target);
            return true;
        }

        /// <summary>
        /// Renders a mode as width × height · refresh · depth, and substitutes default-refresh and
        /// default-depth labels when those values are zero or negative.
        /// </summary>
        public static string FormatMode(DevMode mode)
        {
            string refresh = mode.DisplayFrequency > 0 ? mode.DisplayFrequency + " Hz" : "默认刷新率";
            string depth = mode.BitsPerPel > 0 ? mode.BitsPerPel + " 位色" : "默认色深";
            return string.Format("{0} × {1} · {2} · {3}", mode.PelsWidth, mode.PelsHeight, refresh, depth);
        }

        /// <summary>
        /// Applies a mode with ChangeDisplaySettingsEx and persists it to the registry. If the
        /// driver rejects it with anything other than a restart request, it retries once from the
        /// current mode with only width and height set to 1024 × 768, which lets the system pick
        /// depth and refresh; a failure message then carries both error descriptions.
        /// </summary>
        public static DisplayOperationResult ApplyMode(DevMode mode)
        {
            NativeDevMode native = ToNative(mode);
            // Replaces the mode's own Fields value, so exactly these four fields are applied.
            native.Fields = DmPelsWidth | DmPelsHeight | DmBitsPerPel | DmDisplayFrequency;
            // A missing depth is sent as 32 bits rather than zero.
            if (native.BitsPerPel <= 0)
            {
                native.BitsPerPel = 32;
            }
            // With no known refresh rate, the frequency flag is cleared and the driver chooses the
            // rate.
            if (native.DisplayFrequency <= 0)
            {
                native.Fields &= ~DmDisplayFrequency;
            }
            int result = ChangeDisplaySettingsEx(null, ref native, IntPtr.Zero, CdsUpdateRegistry, IntPtr.Zero);
            if (result == DispChangeSuccessful)
            {
                return DisplayOperationResult.Ok(FormatMode(mode));
            }
            // A restart result is reported as a failure because the mode is stored but not active;
            // no fallback is attempted in this case.
            if (result == DispChangeRestart)
            {
                return DisplayOperationResult.Fail(result, "显示模式已保存，但需要重启 Windows 才能生效");
            }

            string description = DescribeChangeResult(result);
            DevMode current;
            if (TryGetCurrentMode(out current))
            {
                NativeDevMode fallback = ToNative(current);
                fallback.PelsWidth = TargetWidth;
                fallback.PelsHeight = TargetHeight;
                // Only width and height are flagged, so the depth and refresh copied from the
                // current mode are not applied.
                fallback.Fields = DmPelsWidth | DmPelsHeight;
                int fallbackResult = ChangeDisplaySettingsEx(null, ref fallback, IntPtr.Zero, CdsUpdateRegistry,
                    IntPtr.Zero);
                if (fallbackResult == DispChangeSuccessful)
                {
                    return DisplayOperationResult.Ok("1024 × 768（由系统选择刷新率）");
                }
                description += "；兼容模式：" + DescribeChangeResult(fallbackResult);
            }
            return DisplayOperationResult.Fail(result, description);
        }

        /// <summary>
        /// Writes a saved mode back. Width and height must be positive, and depth and refresh are
        /// flagged only when they are positive, so unknown values are left to the driver. Unlike
        /// ApplyMode, it makes no fallback attempt.
        /// </summary>
        public static DisplayOperationResult RestoreMode(DevMode mode)
        {
            if (mode.PelsWidth <= 0 || mode.PelsHeight <= 0)
            {
                return DisplayOperationResult.Fail(0, "没有可恢复的原始分辨率");
            }

            NativeDevMode native = ToNative(mode);
            native.Fields = DmPelsWidth | DmPelsHeight;
            if (native.BitsPerPel > 0)
            {
                native.Fields |= DmBitsPerPel;
            }
            if (native.DisplayFrequency > 0)
            {
                native.Fields |= DmDisplayFrequency;
            }

            int result = ChangeDisplaySettingsEx(null, ref native, IntPtr.Zero, CdsUpdateRegistry, IntPtr.Zero);
            if (result == DispChangeSuccessful)
            {
                return DisplayOperationResult.Ok(FormatMode(mode));
            }
            return DisplayOperationResult.Fail(result, DescribeChangeResult(result));
        }

        /// <summary>
        /// Switches the system topology with SetDisplayConfig, passing only a topology flag and no
        /// path arrays, first with changes allowed and then without. If both calls fail, it runs
        /// DisplaySwitch.exe with the matching argument; only when that also fails does it return
        /// the SetDisplayConfig error together with the fallback's message.
        /// </summary>
        public static DisplayOperationResult ApplyTopology(ProjectionTopology topology)
        {
            uint sdcTopology;
            string switchArgument;
            switch (topology)
            {
                case ProjectionTopology.Clone:
                    sdcTopology = SdcTopologyClone;
                    switchArgument = "/clone";
                    break;
                case ProjectionTopology.Extend:
                    sdcTopology = SdcTopologyExtend;
                    switchArgument = "/extend";
                    break;
                case ProjectionTopology.Single:
                    sdcTopology = SdcTopologyInternal;
                    switchArgument = "/internal";
                    break;
                // Any other enum value is rejected before any system call is made.
                default:
                    return DisplayOperationResult.Fail(0, "未知的投影模式");
            }

            int result = SetDisplayConfig(0, IntPtr.Zero, 0, IntPtr.Zero,
                SdcApply | sdcTopology | SdcAllowChanges);
            if (result != ErrorSuccess)
            {
                result = SetDisplayConfig(0, IntPtr.Zero, 0, IntPtr.Zero, SdcApply | sdcTopology);
            }
            if (result == ErrorSuccess)
            {
                // Blocks for 450 ms after a successful switch before returning.
                System.Threading.Thread.Sleep(450);
                return DisplayOperationResult.Ok("系统显示拓扑已切换");
            }

            string description = DescribeDisplayConfigError(result);
            DisplayOperationResult fallback = RunDisplaySwitch(switchArgument);
            if (fallback.Success)
            {
                return DisplayOperationResult.Ok("系统投影切换已调用（备用方式）");
            }
            return DisplayOperationResult.Fail(result, description + "；备用方式：" + fallback.Message);
        }

        /// <summary>
        /// Runs DisplaySwitch.exe from the system directory without a window and waits up to 5
        /// seconds. A missing file fails with code 2, a null process with 3, a timeout with 4 after
        /// the process is killed, and any exception with -1 and its message. After the process
        /// exits it waits another 1.2 seconds, and then maps exit code 0 to success and any other
        /// exit code to failure.
        /// </summary>
        private static DisplayOperationResult RunDisplaySwitch(string argument)
        {
            try
            {
                string path = Path.Combine(Environment.SystemDirectory, "DisplaySwitch.exe");
                if (!File.Exists(path))
                {
                    return DisplayOperationResult.Fail(2, "找不到系统显示切换组件");
                }
                using (Process process = Process.Start(new ProcessStartInfo(path, argument)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                }))
                {
                    if (process == null)
                    {
                        return DisplayOperationResult.Fail(3, "无法启动系统显示切换组件");
                    }
                    if (!process.WaitForExit(5000))
                    {
                        // A failure to kill the process is ignored, and the timeout is still
                        // reported.
                        try { process.Kill(); } catch { }
                        return DisplayOperationResult.Fail(4, "系统显示切换组件响应超时");
                    }
                    System.Threading.Thread.Sleep(1200);
                    if (process.ExitCode == 0)
                    {
                        return DisplayOperationResult.Ok("备用切换命令已执行");
                    }
                    return DisplayOperationResult.Fail(process.ExitCode, "系统显示切换组件返回错误");
                }
            }
            catch (Exception ex)
            {
                return DisplayOperationResult.Fail(-1, ex.Message);
            }
        }

        public static string DescribeTopology(ProjectionTopology topology)
        {
            switch (topology)
            {
                case ProjectionTopology.Clone:
                    return "复制（克隆）";
                case ProjectionTopology.Extend:
                    return "扩展";
                case ProjectionTopology.Single:
                    return "仅主屏";
                default:
                    return "未知";
            }
        }

        /// <summary>
        /// Maps negative ChangeDisplaySettingsEx results to messages; any other code, including
        /// positive ones, is reported by its number.
        /// </summary>
        private static string DescribeChangeResult(int code)
        {
            switch (code)
            {
                case -1:
                    return "显卡驱动拒绝了该显示模式";
                case -2:
                    return "该显示模式不受当前显卡或显示器支持";
                case -3:
                    return "显示模式未能写入系统配置";
                case -4:
                    return "显示模式标志无效";
                case -5:
                    return "显示模式参数无效";
                case -6:
                    return "双屏模式参数无效";
                case -7:
                    return "显示驱动不支持此操作";
                case -8:
                    return "显示设置需要重启后生效";
                default:
                    return "系统返回错误代码 " + code;
            }
        }

        /// <summary>
        /// Maps Win32 error codes returned by SetDisplayConfig to messages, and falls back to the
        /// numeric code for anything else.
        /// </summary>
        private static string DescribeDisplayConfigError(int code)
        {
            switch (code)
            {
                case ErrorAccessDenied:
                    return "当前会话无权修改显示拓扑（远程桌面中可能受限）";
                case ErrorNotSupported:
                    return "当前显卡驱动不支持系统显示拓扑接口";
                case ErrorGenFailure:
                    return "系统无法应用复制模式";
                case ErrorBadConfiguration:
                    return "没有可用的复制显示配置";
                default:
                    return "系统显示接口返回错误代码 " + code;
            }
        }

        /// <summary>
        /// Creates a native struct with Size set to its marshaled size, which EnumDisplaySettingsEx
        /// reads to know which structure it receives, and with empty strings for the fixed-length
        /// text fields.
        /// </summary>
        private static NativeDevMode NewNativeMode()
        {
            return new NativeDevMode
            {
                Size = (short)Marshal.SizeOf(typeof(NativeDevMode)),
                DeviceName = string.Empty,
                FormName = string.Empty
            };
        }

        /// <summary>
        /// Copies the native struct into the managed DevMode field by field; ToNative is its
        /// inverse, so the two must change together whenever fields are added or removed.
        /// </summary>
        private static DevMode FromNative(NativeDevMode native)
        {
            return new DevMode
            {
                DeviceName = native.DeviceName,
                SpecVersion = native.SpecVersion,
                DriverVersion = native.DriverVersion,
                Size = native.Size,
                DriverExtra = native.DriverExtra,
                Fields = native.Fields,
                PositionX = native.PositionX,
                PositionY = native.PositionY,
                DisplayOrientation = native.DisplayOrientation,
                DisplayFixedOutput = native.DisplayFixedOutput,
                Color = native.Color,
                Duplex = native.Duplex,
                YResolution = native.YResolution,
                TTOption = native.TTOption,
                Collate = native.Collate,
                FormName = native.FormName,
                LogPixels = native.LogPixels,
                BitsPerPel = native.BitsPerPel,
                PelsWidth = native.PelsWidth,
                PelsHeight = native.PelsHeight,
                DisplayFlags = native.DisplayFlags,
                DisplayFrequency = native.DisplayFrequency,
                ICMMethod = native.ICMMethod,
                ICMIntent = native.ICMIntent,
                MediaType = native.MediaType,
                DitherType = native.DitherType,
                Reserved1 = native.Reserved1,
                Reserved2 = native.Reserved2,
                PanningWidth = native.PanningWidth,
                PanningHeight = native.PanningHeight
            };
        }

        private static NativeDevMode ToNative(DevMode mode)
        {
            NativeDevMode native = NewNativeMode();
            // Null strings become empty, so the fixed-length string fields always have a value
            // when marshaled.
            native.DeviceName = mode.DeviceName ?? string.Empty;
            native.SpecVersion = mode.SpecVersion;
            native.DriverVersion = mode.DriverVersion;
            // Size is always the marshaled struct size, whatever value the DevMode carried.
            native.Size = (short)Marshal.SizeOf(typeof(NativeDevMode));
            native.DriverExtra = mode.DriverExtra;
            native.Fields = mode.Fields;
            native.PositionX = mode.PositionX;
            native.PositionY = mode.PositionY;
            native.DisplayOrientation = mode.DisplayOrientation;
            native.DisplayFixedOutput = mode.DisplayFixedOutput;
            native.Color = mode.Color;
            native.Duplex = mode.Duplex;
            native.YResolution = mode.YResolution;
            native.TTOption = mode.TTOption;
            native.Collate = mode.Collate;
            native.FormName = mode.FormName ?? string.Empty;
            native.LogPixels = mode.LogPixels;
            native.BitsPerPel = mode.BitsPerPel;
            native.PelsWidth = mode.PelsWidth;
            native.PelsHeight = mode.PelsHeight;
            native.DisplayFlags = mode.DisplayFlags;
            native.DisplayFrequency = mode.DisplayFrequency;
            native.ICMMethod = mode.ICMMethod;
            native.ICMIntent = mode.ICMIntent;
            native.MediaType = mode.MediaType;
            native.DitherType = mode.DitherType;
            native.Reserved1 = mode.Reserved1;
            native.Reserved2 = mode.Reserved2;
            native.PanningWidth = mode.PanningWidth;
            native.PanningHeight = mode.PanningHeight;
            return native;
        }
    }
}
