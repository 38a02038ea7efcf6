// Stand-in for UnityEngine.SystemInfo: facts about this machine (there is no graphics device).
using System;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static string graphicsDeviceName => "Null Device";
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static string processorType => RuntimeInformation.ProcessArchitecture + " (" + Environment.ProcessorCount + " cores)";
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static bool supportsComputeShaders => false;
        public static bool supports3DRenderTextures => true;
        public static bool graphicsUVStartsAtTop => false;
        /// <summary>
        /// Every format and usage counts as supported here, whereas Unity answers by the graphics
        /// device.
        /// </summary>
        public static bool IsFormatSupported(GraphicsFormat format, FormatUsage usage) => true;
        public static bool IsFormatSupported(GraphicsFormat format, GraphicsFormatUsage usage) => true;
    }
}
