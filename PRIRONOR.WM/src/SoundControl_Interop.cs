/*
 * Sets the ringer mode through aygshell's SndSetSound. Each public method picks a sound type, and
 * the shared private method sends it for all sound events with the UI suppressed, leaving the path
 * and display name empty.
 */
using System;
using System.Runtime.InteropServices;

namespace PRIRONOR.WM
{
    /// <summary>
    /// PT control sound wrapper: sets the ringer's sound type through the device's sound API.
    /// </summary>
    public class SoundControl_Interop
    {
        private enum SND_SOUNDTYPE
        {
            On = 0,
            File = 1,
            Vibrate = 2,
            None = 3
        }

        /// <summary>
        /// Passed by reference to SndSetSound. Both strings are marshalled as fixed 260-character
        /// buffers held inside the struct rather than as pointers, so the layout must stay as it
        /// is.
        /// </summary>
        private struct SNDFILEINFO
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szPathName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            public SND_SOUNDTYPE sstType;
        }

        private const int SND_EVENT_ALL = 0;

        [DllImport("aygshell.dll")]
        private static extern uint SndSetSound(int seSoundEvent, ref SNDFILEINFO pSoundFileInfo, bool fSuppressUI);

        public void SetRingerOn()
        {
            SetRinger(SND_SOUNDTYPE.On);
        }

        public void SetRingerOff()
        {
            SetRinger(SND_SOUNDTYPE.None);
        }

        public void SetRingerVibrate()
        {
            SetRinger(SND_SOUNDTYPE.Vibrate);
        }

        private void SetRinger(SND_SOUNDTYPE type)
        {
            SNDFILEINFO info = new SNDFILEINFO();
            info.sstType = type;
            SndSetSound(SND_EVENT_ALL, ref info, true);
        }
    }
}
