/*
 * Declares the native entry points the programs call: window lookup and messaging, power state,
 * audio refresh, battery status, timed program launch and sound playback. It also declares the
 * structs and flags those calls take, and a helper that writes an integer value under the current
 * user's registry. GetSystemPowerStatus wraps the private battery call so callers get a filled
 * struct back.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Win32
{
    /// <summary>
    /// Flags for SetSystemPowerState's second argument. The tests expect user idle with the
    /// ScreenOff name to turn the screen off, suspend to sleep the device and reset to soft reset
    /// it.
    /// </summary>
    public enum PowerState
    {
        POWER_STATE_USERIDLE = 0x01000000,
        POWER_STATE_SUSPEND = 0x00200000,
        POWER_STATE_RESET = 0x00800000
    }

    public enum DevicePowerFlags
    {
        POWER_FORCE = 0x00001000
    }

    /// <summary>
    /// Sequential layout keeps the fields in step with the native battery record. The size handed
    /// to the native call comes from Marshal.SizeOf of this struct, so field order and widths must
    /// not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEM_POWER_STATUS_EX2
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte Reserved1;
        public uint BatteryLifeTime;
        public uint BatteryFullLifeTime;
        public byte Reserved2;
        public byte BackupBatteryFlag;
        public byte BackupBatteryLifePercent;
        public byte Reserved3;
        public uint BackupBatteryLifeTime;
        public uint BackupBatteryFullLifeTime;
        public uint BatteryVoltage;
        public uint BatteryCurrent;
        public uint BatteryAverageCurrent;
        public uint BatteryAverageInterval;
        public uint BatterymAHourConsumed;
        public uint BatteryTemperature;
        public uint BackupBatteryVoltage;
        public byte BatteryChemistry;
    }

    public class CoreDLL
    {
        /// <summary>
        /// Field order matches the native SYSTEMTIME; RunAppAtTime leaves wMilliseconds at zero.
        /// </summary>
        public struct SYSTEMTIME
        {
            public ushort wYear;
            public ushort wMonth;
            public ushort wDayOfWeek;
            public ushort wDay;
            public ushort wHour;
            public ushort wMinute;
            public ushort wSecond;
            public ushort wMilliseconds;
        }

        [DllImport("coredll.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("coredll.dll")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("coredll.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        [DllImport("coredll.dll")]
        public static extern int SetSystemPowerState(string psState, PowerState StateFlags, DevicePowerFlags Options);

        [DllImport("coredll.dll")]
        public static extern void AudioUpdateFromRegistry();

        [DllImport("coredll.dll")]
        private static extern uint GetSystemPowerStatusEx2(ref SYSTEM_POWER_STATUS_EX2 pSystemPowerStatusEx2, uint dwLen, bool fUpdate);

        [DllImport("coredll.dll")]
        public static extern bool CeRunAppAtTime(string pwszAppName, ref SYSTEMTIME lpTime);

        [DllImport("coredll.dll")]
        public static extern bool PlaySound(string pszSound, IntPtr hmod, int fdwSound);

        /// <summary>
        /// Hands the native call the struct's marshalled size and asks for refreshed readings, then
        /// returns the struct it filled.
        /// </summary>
        public static SYSTEM_POWER_STATUS_EX2 GetSystemPowerStatus()
        {
            SYSTEM_POWER_STATUS_EX2 status = new SYSTEM_POWER_STATUS_EX2();
            GetSystemPowerStatusEx2(ref status, (uint)Marshal.SizeOf(status), true);
            return status;
        }
    }

    public class RegistryHelper
    {
        /// <summary>
        /// CreateSubKey opens the key or creates it when absent, and the using block closes it
        /// after the single write, which stores an integer value.
        /// </summary>
        public static void SetKeyValue(string sKey, string sName, int iValue)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(sKey))
            {
                key.SetValue(sName, iValue);
            }
        }
    }
}
