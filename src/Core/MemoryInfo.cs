/*
 * Reads total and available physical memory through the Win32 GlobalMemoryStatusEx call and
 * reports them in megabytes.
 */
using System.Runtime.InteropServices;

namespace MCLauncher.Core;

/// <summary>本机物理内存（MB）；读取失败时为 (0, 0)。</summary>
public readonly record struct MemoryInfo(int TotalMb, int AvailableMb)
{
    public static MemoryInfo Get()
    {
        try
        {
            // The API needs Length set to the struct size before the call, and the fields must
            // stay in native order.
            var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            // Bytes become MB by two divisions by 1024: 17,179,869,184 bytes gives 16384.
            if (GlobalMemoryStatusEx(ref status))
                return new((int)(status.TotalPhys / 1024 / 1024), (int)(status.AvailPhys / 1024 / 1024));
        }
        catch { /* 非 Windows 或调用失败 */ }
        return new(0, 0);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
}
