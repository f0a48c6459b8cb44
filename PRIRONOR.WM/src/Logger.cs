/*
 * Appends one line per message to a log file: the local date and time, a tab, then the text. The
 * one-argument form writes to pt.txt in the program folder.
 */
using System;
using System.IO;

namespace PRIRONOR.WM
{
    public class Logger
    {
        public static void WriteToLog(string sMessage)
        {
            WriteToLog(MT.Common.Declarations.m_AppPath + "\\pt.txt", sMessage);
        }

        public static void WriteToLog(string sLogFile, string sMessage)
        {
            File.AppendAllText(sLogFile, DateTime.Now.ToString() + "\t" + sMessage + Environment.NewLine);
        }
    }
}
