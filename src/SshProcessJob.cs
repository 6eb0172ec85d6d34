/*
 * Ties a started process to a Windows job object that ends the job's processes once the last
 * handle to the job closes. The returned handle is then the process's lifetime: disposing it, or
 * the holder exiting, ends the process and any children it put in the same job. Elsewhere Attach
 * returns null and the caller ends its processes itself.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SoporteTalvazo;

/// <summary>A Windows job object that kills its processes when its handle closes.</summary>
internal static class SshProcessJob
{
    private const int ExtendedLimitInformation = 9;
    private const uint KillOnJobClose = 0x2000;

    /// <summary>Returns null where the system has no job objects; the caller's own kill paths then apply.</summary>
    public static SafeFileHandle? Attach(Process process)
    {
        // Job objects are Win32 only, so Mono on other systems gets no handle.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return null;
        var job = CreateJobObject(IntPtr.Zero, null);
        // The parameterless Win32Exception reads the last error, which SetLastError = true keeps
        // from CreateJobObject.
        if (job.IsInvalid) throw new System.ComponentModel.Win32Exception();
        var limits = new ExtendedLimits { LimitFlags = KillOnJobClose };
        // The kill flag is set before the process joins, so the process is never in the job
        // without it; the size tells Windows which layout of the structure it is reading.
        if (!SetInformationJobObject(job, ExtendedLimitInformation, ref limits, Marshal.SizeOf<ExtendedLimits>()) || !AssignProcessToJobObject(job, process.Handle))
        {
            // The exception is built before Dispose so that it keeps the failing call's error
            // code, not one left by closing the handle.
            var error = new System.ComponentModel.Win32Exception();
            job.Dispose();
            throw error;
        }
        // The caller now owns the handle and must keep it open for as long as the process should
        // live.
        return job;
    }

    // JOBOBJECT_EXTENDED_LIMIT_INFORMATION: the basic limits, the I/O counters, then four sizes.
    [StructLayout(LayoutKind.Sequential)]
    private struct ExtendedLimits
    {
        public long PerProcessUserTimeLimit, PerJobUserTimeLimit;
        public uint LimitFlags;
        public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize;
        public uint ActiveProcessLimit;
        public UIntPtr Affinity;
        public uint PriorityClass, SchedulingClass;
        public ulong ReadOperations, WriteOperations, OtherOperations, ReadBytes, WriteBytes, OtherBytes;
        public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern SafeFileHandle CreateJobObject(IntPtr attributes, string? name);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetInformationJobObject(SafeFileHandle job, int type, ref ExtendedLimits info, int length);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool AssignProcessToJobObject(SafeFileHandle job, IntPtr process);
}
