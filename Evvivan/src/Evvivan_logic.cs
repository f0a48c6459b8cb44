/*
 * Carries out one queued task: it takes the first app-folder file matching "1_task_*" and reads
 * the command after its last underscore. That command starts a wireless utility, forces suspend,
 * or sends a close message to a window of that name. Afterwards it deletes the task file and calls
 * a shared helper with "_task_". Errors are only logged.
 */
using System;
using System.IO;
using System.Diagnostics;
using PRIRONOR.WM;
using Win32;

namespace Evvivan
{
	class Evvivan_logic
	{
		const string m_Wifi = "wifi";
		const string m_WifiUtil = "\\Windows\\WirelessOnOff.exe";
		const string m_Sleep = "sleep";

		static void Main(string[] args)
		{
			try
			{
				string [] tasks = Directory.GetFiles(MT.Common.Declarations.m_AppPath, "1_task_*");
				string sFirstTask = tasks[0];
				// For "...\1_task_sleep" this yields "sleep", while "1_task_my_app" yields only
				// "app".
				string sProcessName = sFirstTask.Substring( sFirstTask.LastIndexOf('_') +1 );
				switch (sProcessName.ToLower())
				{
					case m_Wifi:
						if(File.Exists(m_WifiUtil))
						{
							Process wifi = new Process();
                            wifi.StartInfo.FileName = m_WifiUtil;
							wifi.StartInfo.UseShellExecute = true;
							wifi.StartInfo.WorkingDirectory = MT.Common.Declarations.m_AppPath;
							wifi.Start();
							Logger.WriteToLog("Evvivan disconnected wifi using '\\Windows\\WirelessOnOff.exe'.");
						}
						else
						{
							Logger.WriteToLog("Evvivan couldnt disconnect wifi - '\\Windows\\WirelessOnOff.exe' not present on device.");
						}
						break;
					case m_Sleep:
						// Deleted before suspending, so the file is already gone while the device
						// sleeps.
						DeleteCommandFile(sFirstTask);
						Logger.WriteToLog("Evvivan is setting device into Sleep mode as per task request.");
						CoreDLL.SetSystemPowerState(null,PowerState.POWER_STATE_SUSPEND, DevicePowerFlags.POWER_FORCE);
						break;
					default:
					{
						// Tries the text as a window class first, then as a window title.
						IntPtr hwnd = CoreDLL.FindWindow(sProcessName, null);
						if (hwnd == IntPtr.Zero)
						{
							hwnd=CoreDLL.FindWindow(null,sProcessName);
						}			
						IntPtr ret = CoreDLL.SendMessage(hwnd, 0x0010, 0, 0); // WM_CLOSE asks the window to close
						Logger.WriteToLog("Evvivan attempted to close '"+sProcessName+"', return code was '"+ret+"'.");
						break;
					}
				}
				DeleteCommandFile(sFirstTask);
				MT.Common.Methods.DecrementFilesNames("_task_");
			}
			catch(Exception e)
			{
				// No matching task file makes tasks[0] throw, ending here without deleting
				// anything or calling the helper.
				Logger.WriteToLog("Evvivan Error : " + e.Message);
			}
		}

		static private void DeleteCommandFile(string sFileToDelete)
		{	
			File.Delete(sFileToDelete);
			Logger.WriteToLog("Evvivan deleted cmd file '"+sFileToDelete+"'.");
		}
	}
}
