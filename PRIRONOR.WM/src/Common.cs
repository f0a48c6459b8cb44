using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Win32;

namespace MT.Common
{
    public class Declarations
    {
        // The folder of the running program; the three programs, config.xml, pt.txt and the
        // queue files all sit in it.
        public static string m_AppPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        public enum Action
        {
            AT_ACTIVATE,
            AT_DEACTIVATE
        }

        public class DeviceSoundOptions
        {
            public bool Ring;
            public bool Vibrate;
            public int Volume;
        }

        public class Session
        {
            public TimeSpan Activate;
            public TimeSpan Deactivate;
            public DeviceSoundOptions SoundOptions = new DeviceSoundOptions();
        }

        public class DayProfile
        {
            public DayOfWeek DayOfWeek;
            public List<Session> Sessions = new List<Session>();
        }
    }

    public class Methods
    {
        private const int SND_ASYNC = 0x0001;
        private const int SND_FILENAME = 0x00020000;

        public static TimeSpan ConvertStringToTimespan(string sToConvert)
        {
            return PRIRONOR.WM.Scheduler.ConvertStringToTimespan(sToConvert);
        }

        /// <summary>
        /// AT_DEACTIVATE while now is inside the session on its own day; a session whose
        /// deactivate is earlier than its activate runs on past midnight. Anything else, a
        /// profile for another day included, waits for its activation.
        /// </summary>
        public static Declarations.Action DetermineNextAction(TimeSpan activate, TimeSpan deactivate, DayOfWeek dayOfWeek)
        {
            TimeSpan now = DateTime.Now.TimeOfDay;
            if ((dayOfWeek == DateTime.Today.DayOfWeek) && (now >= activate) &&
                ((deactivate < activate) || (now < deactivate)))
            {
                return Declarations.Action.AT_DEACTIVATE;
            }
            return Declarations.Action.AT_ACTIVATE;
        }

        /// <summary>
        /// Queued files are named N_task_key or N_action_mode; the next one takes the number after
        /// the highest queued, or 1 when none of that kind is queued.
        /// </summary>
        public static string GetNextActionFilePrefix(string sFolder, string sFileType)
        {
            int iLast = 0;
            foreach (string sFile in Directory.GetFiles(sFolder, "*" + sFileType + "*"))
            {
                iLast = Math.Max(iLast, GetFilePrefix(sFile));
            }
            return (iLast + 1).ToString();
        }

        private static int GetFilePrefix(string sFile)
        {
            string sName = Path.GetFileName(sFile);
            return int.Parse(sName.Substring(0, sName.IndexOf('_')));
        }

        public static string GetActionFileName(string sAction)
        {
            return "_action_" + sAction;
        }

        public static void CreateActionFile(string sActionFileName, int iVolume)
        {
            string sFile = Declarations.m_AppPath + "\\" + GetNextActionFilePrefix(Declarations.m_AppPath, "_action_") + sActionFileName;
            File.WriteAllText(sFile, iVolume.ToString());
        }

        public static int GetDesiredVolume(string sActionFile)
        {
            int iVolume;
            return int.TryParse(File.ReadAllText(sActionFile).Trim(), out iVolume) ? iVolume : -1;
        }

        public static void DeleteAnyFilesByType(string sFileType)
        {
            foreach (string sFile in Directory.GetFiles(Declarations.m_AppPath, "*_" + sFileType + "_*"))
            {
                File.Delete(sFile);
            }
        }

        /// <summary>
        /// Renames N_type_x to (N-1)_type_x, lowest first, so the next queued file becomes 1_type_x.
        /// </summary>
        public static void DecrementFilesNames(string sFileType)
        {
            List<string> files = new List<string>(Directory.GetFiles(Declarations.m_AppPath, "*" + sFileType + "*"));
            files.Sort((a, b) => GetFilePrefix(a).CompareTo(GetFilePrefix(b)));
            foreach (string sFile in files)
            {
                string sName = Path.GetFileName(sFile);
                File.Move(sFile, Declarations.m_AppPath + "\\" + (GetFilePrefix(sFile) - 1) + sName.Substring(sName.IndexOf('_')));
            }
        }

        public static void RunAppAtTime(string sApp, TimeSpan tsDelay)
        {
            RunAppAtTime(sApp, DateTime.Now + tsDelay);
        }

        public static void RunAppAtTime(string sApp, DateTime dtTime)
        {
            CoreDLL.SYSTEMTIME st = new CoreDLL.SYSTEMTIME();
            st.wYear = (ushort)dtTime.Year;
            st.wMonth = (ushort)dtTime.Month;
            st.wDayOfWeek = (ushort)dtTime.DayOfWeek;
            st.wDay = (ushort)dtTime.Day;
            st.wHour = (ushort)dtTime.Hour;
            st.wMinute = (ushort)dtTime.Minute;
            st.wSecond = (ushort)dtTime.Second;
            CoreDLL.CeRunAppAtTime(sApp, ref st);
        }

        public static void PlaySound(string sFile)
        {
            CoreDLL.PlaySound((sFile == string.Empty) ? null : sFile, IntPtr.Zero, SND_ASYNC | SND_FILENAME);
        }
    }
}
