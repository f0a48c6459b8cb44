using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Media;
using System.Xml;
using MT.Common;
using Win32;

namespace PRIRONOR.WM
{
    public class Scheduler
    {
        #region member variables / fields / properties

        private static Declarations.DeviceSoundOptions m_DefaultSoundOptions = new Declarations.DeviceSoundOptions();
        private static Declarations.DeviceSoundOptions m_NextActionSoundOptions = null;
        private static List<Declarations.DayProfile> m_listDayProfiles = new List<MT.Common.Declarations.DayProfile>(7);
        private static String m_sAction = "";
        private static DateTime m_dtEventTime = new DateTime();
        #endregion

        #region constructors
        #endregion

        #region methods
        private static void Main(string[] args)
        {
            try
            {
                string sAction = "";

                // create instance of PT control sound wrapper...
                var oSoundLib = new SoundControl_Interop();

                string[] sActionFiles = Directory.GetFiles(MT.Common.Declarations.m_AppPath, "1_action_*");

                // Exactly one queued action file must exist; zero or several means the queue
                // cannot be trusted, so every action file is removed and the run stops without
                // scheduling a next run.
                if (sActionFiles.Length != 1)
                {
                    Methods.DeleteAnyFilesByType("action");
                    string sMessage = "Action files were incorrectly configured. Please restart PT.";
                    Logger.WriteToLog(MT.Common.Declarations.m_AppPath + "\\pt.txt", sMessage);
                    System.Windows.Forms.MessageBox.Show(sMessage);
                    System.Windows.Forms.Application.Exit();
                    return;
                }

                if (sActionFiles[0].Contains("_action_vibrate"))
                {
                    sAction = "vibrate";
                    oSoundLib.SetRingerVibrate();
                }
                else if (sActionFiles[0].Contains("_action_silent"))
                {
                    sAction = "silent";
                    oSoundLib.SetRingerOff();
                }
                else if (sActionFiles[0].Contains("_action_ring"))
                {
                    sAction = "ring";
                    // turn on ring...
                    oSoundLib.SetRingerOn();

                    //Then set the volume...
                    int iVolume = Methods.GetDesiredVolume(sActionFiles[0]);

                    // if the action file doesn't specify a volume use volume for current session
                    if (iVolume == -1)
                    {
                        // m_DefaultSoundOptions is only read from config.xml by GetNextSchedulableEvent,
                        // which runs after this branch, so here it still holds its initial volume 0
                        // and the current volume is kept.
                        iVolume = m_DefaultSoundOptions.Volume;
                    }

                    if(iVolume > 0)
                    {
                        // System
                        RegistryHelper.SetKeyValue(@"ControlPanel\Volume", "Volume", iVolume);
                        RegistryHelper.SetKeyValue(@"ControlPanel\Volume", "Volume", iVolume);

                        // Call
                        RegistryHelper.SetKeyValue(@"ControlPanel\SoundCategories\Ring", "InitVol", iVolume);

                        CoreDLL.AudioUpdateFromRegistry();
                    }

                }

                Logger.WriteToLog("*Schedule executed*\tPerformed profile action on timed schedule [" + sAction + "].");

                // Order matters: the config is read and the next action file created before the
                // performed one is deleted and the remaining names shifted down, so the new file
                // takes part in the renumbering.
                GetNextSchedulableEvent();
                DeletePerformedActionFile(sActionFiles[0]);
                Methods.PlaySound(string.Empty); // just in case a different profile sound is still playing from this process
                // Shifts the numeric prefix of the remaining action files down by one so the next
                // queued action becomes the single "1_action_*" file the next run looks for.
                Methods.DecrementFilesNames("_action_");
                // Uses m_dtEventTime as left by GetNextSessionFromList; when config.xml can't be
                // read or no session matched, GetNextSchedulableEvent has thrown and this is not
                // reached.
                SetupNextAction();
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("The following error occurred: " + ex.Message);
            }
        }

        private static void SetupNextAction()
        {
            try
            {
                Methods.RunAppAtTime(Declarations.m_AppPath + "\\Scheduler.exe", m_dtEventTime);
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("The following error occurred: " + ex.Message);
            }
        }

        private static void DeletePerformedActionFile(string sActionFileToDelete)
        {
            try
            {
                File.Delete(sActionFileToDelete);
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("The following error occurred: " + ex.Message);
            }

        }

        /// <summary>
        /// Expects "HH?mm": two hour digits, one separator character at index 2, then minutes to
        /// the end, e.g. "22:30" gives 22 h 30 min. Shorter or non-numeric input throws.
        /// </summary>
        internal static TimeSpan ConvertStringToTimespan(string sToConvert)
        {
            return new TimeSpan(int.Parse(sToConvert.Substring(0, 2)), int.Parse(sToConvert.Substring(3)), 0);
        }

        /// <summary>
        /// Ring takes precedence over vibrate; with neither flag set the result is silent.
        /// </summary>
        public static string WinningSoundOption(Declarations.DeviceSoundOptions options)
        {
            if (options.Ring == true)
            {
                return "ring";
            }
            else if (options.Vibrate == true)
            {
                return "vibrate";
            }
            else
            {
                return "silent";
            }
        }

        /// <summary>
        /// Finds the next change after now among today's sessions. m_listDayProfiles is taken to be
        /// in weekday order, so the entry after today's, wrapping by modulo, is treated as
        /// tomorrow. Each day needs at least one session, or indexing Sessions throws.
        /// </summary>
        private static void GetNextSessionFromList()
        {
            int i = 0;
            //go through list of DayProfiles until we hit today
            foreach (Declarations.DayProfile dayProfile in m_listDayProfiles)
            {
                //if today
                if (dayProfile.DayOfWeek == DateTime.Today.DayOfWeek)
                {
                    //if today is last session and its the end time has already passed (a last session that runs past midnight ends tomorrow)
                    if (dayProfile.Sessions[dayProfile.Sessions.Count-1].Deactivate.Ticks + DateTime.Today.Ticks < DateTime.Now.Ticks &&
                        dayProfile.Sessions[dayProfile.Sessions.Count-1].Deactivate > dayProfile.Sessions[dayProfile.Sessions.Count-1].Activate)
                    {
                        //then grab the first session on the next day
                        m_dtEventTime = DateTime.Today.AddDays(1) + m_listDayProfiles[(i + 1) % m_listDayProfiles.Count].Sessions[0].Activate;
                        m_sAction = WinningSoundOption(m_listDayProfiles[(i + 1) % m_listDayProfiles.Count].Sessions[0].SoundOptions);
                        m_NextActionSoundOptions = m_listDayProfiles[(i + 1) % m_listDayProfiles.Count].Sessions[0].SoundOptions;
                        return;
                    }

                    //else loop through that days sessions
                    foreach (Declarations.Session session in dayProfile.Sessions)
                    {
                        //if the time now is less than activation time then of course return the time for this pull from the session
                        m_dtEventTime = DateTime.Today + session.Activate;
                        if (m_dtEventTime > DateTime.Now)
                        {
                            m_sAction = WinningSoundOption(session.SoundOptions);
                            m_NextActionSoundOptions = session.SoundOptions;
                            return;
                        }
                        //else, if its in the session, still
                        m_dtEventTime = DateTime.Today + session.Deactivate;
                        // Now is inside this session, so the next event is its end, which returns
                        // the phone to the default mode.
                        if (m_dtEventTime > DateTime.Now)
                        {
                            //if it's in the session, that means the current action is that the alerts need to start watching for profile changes again (i.e. the default snooze value)
                            m_sAction = WinningSoundOption(m_DefaultSoundOptions);
                            //and the sound options we set for the file are the defaults too
                            m_NextActionSoundOptions = m_DefaultSoundOptions;
                            return;
                        }
                        //lastly, if its after both the activate time and deactivate time, then we are in a night wrap in which the session started 
                        //today before midnight and needs to end tomorrow...
                        if (session.Activate > session.Deactivate)
                        {
                            m_sAction = WinningSoundOption(m_DefaultSoundOptions);
                            //and the sound options we set for the file are the defaults too
                            m_NextActionSoundOptions = m_DefaultSoundOptions;
                            m_dtEventTime = m_dtEventTime.AddDays(1);
                            return;
                        }
                    }
                }
                // i tracks the index of the current profile so the following day can be found when
                // today has no sessions left.
                i++;
            }
        }

        private static void GetNextSchedulableEvent()
        {
            try
            {
                // Profiles are appended to the static list, so this method is meant to run once per
                // process. The reader is closed once the loop ends or throws.
                using (XmlReader reader = XmlReader.Create(Declarations.m_AppPath + "\\config.xml"))
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        switch (reader.Name)
                        {
                            case "dayProfile":
                                Declarations.DayProfile dayProfile = new MT.Common.Declarations.DayProfile();
                                // The first attribute of a dayProfile element is taken as the day
                                // name, parsed case-insensitively; an unknown name throws.
                                reader.MoveToFirstAttribute();
                                string dayOfWeek = reader.Value;
                                dayProfile.DayOfWeek = (DayOfWeek)Enum.Parse(typeof(DayOfWeek), dayOfWeek, true);
                                while (reader.Read())
                                {
                                    // Any node named dayProfile ends this day, including its end
                                    // tag.
                                    if (reader.Name == "dayProfile") break;
                                    if (reader.Name == "session" && reader.IsStartElement())
                                    {
                                        Declarations.Session session = new MT.Common.Declarations.Session();
                                        while (reader.MoveToNextAttribute())
                                            switch (reader.Name)
                                            {
                                                case "activate":
                                                    session.Activate = Methods.ConvertStringToTimespan(reader.Value);
                                                    break;
                                                case "deactivate":
                                                    session.Deactivate = Methods.ConvertStringToTimespan(reader.Value);
                                                    break;
                                                case "vibrate":
                                                    // Any value other than exactly "on" turns the option
                                                    // off, and so does a missing attribute if the type's
                                                    // default is false.
                                                    session.SoundOptions.Vibrate = (reader.Value == "on" ? true : false);
                                                    break;
                                                case "ring":
                                                    session.SoundOptions.Ring = (reader.Value == "on" ? true : false);
                                                    break;
                                                case "volume":
                                                    // Volume must be an integer string, or int.Parse
                                                    // throws and the whole schedule read ends in the
                                                    // catch below.
                                                    session.SoundOptions.Volume = int.Parse(reader.Value);
                                                    break;
                                            }
                                        dayProfile.Sessions.Add(session);
                                    }
                                }
                                m_listDayProfiles.Add(dayProfile);
                                break;
                            case "default":
                                m_DefaultSoundOptions = new MT.Common.Declarations.DeviceSoundOptions();
                                while (reader.MoveToNextAttribute())
                                    switch (reader.Name)
                                    {
                                        case "vibrate":
                                            m_DefaultSoundOptions.Vibrate = ((reader.Value == "on") ? true : false);
                                            break;
                                        case "ring":
                                            m_DefaultSoundOptions.Ring = (reader.Value == "on") ? true : false;
                                            break;
                                        case "volume":
                                            m_DefaultSoundOptions.Volume = int.Parse(reader.Value);
                                            break;
                                    }
                                break;
                        }
                    }
                }
                // Needs both the day profiles and the default options read first, since a
                // mid-session result uses the default mode.
                GetNextSessionFromList();

                // The action file's name comes from the winning mode, while the volume comes from
                // m_NextActionSoundOptions; when leaving a session, that is the default's volume.
                Methods.CreateActionFile(Methods.GetActionFileName(m_sAction), m_NextActionSoundOptions.Volume);

            }
            catch (Exception ex)
            {
                Logger.WriteToLog("The following error occurred: " + ex.Message);
                throw; // Main then keeps the performed action file and schedules nothing
            }
        }
        #endregion
    }
}
