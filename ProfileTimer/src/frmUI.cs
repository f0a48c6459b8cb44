/*
 * Loads a weekly schedule of ringer sessions and device-default sound options from config.xml into
 * a tree view and a list of day profiles. It then drives the device's ringer mode and volume from
 * that schedule. Startup parses the file, picks today's profile and calls SetNextSession, which
 * chooses the session still ahead and assigns NextEventTime. On initial load that setter writes an
 * action file and schedules Scheduler.exe for the next change; PerformProfileActionImmediately
 * applies sound options at once. A minute timer repeats the session choice and refreshes the
 * labels. Menu and picture clicks switch the ringer directly, and a selected adhoc task can be
 * queued to launch after a chosen number of minutes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using MT.Common;
using System.Collections.Generic;
using System.Diagnostics;
using CENative;
using PRIRONOR.WM;
using Win32;
using PowerState = Win32.PowerState; // System.Windows.Forms has a PowerState of its own off the device

namespace ProfileTimer
{
	public class frmUI : System.Windows.Forms.Form
	{
		private System.Windows.Forms.MainMenu mnuPt;
		private System.Windows.Forms.TreeView tvTimerProfiles;
		private System.Windows.Forms.Timer m_TimerForProfile;
		private System.Windows.Forms.Label lblNextEvent;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem miOn;
		private System.Windows.Forms.MenuItem miOff;
		private System.Windows.Forms.MenuItem miVibrate;
		private System.Windows.Forms.MenuItem miKillPT;
		private System.Windows.Forms.MenuItem miLightOff;
		private System.Windows.Forms.PictureBox picVibrate;
		private System.Windows.Forms.PictureBox picOff;
		private System.Windows.Forms.PictureBox picRingOn;
		private System.Windows.Forms.PictureBox picLight;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.MenuItem miSoftReset;
		private System.Windows.Forms.MenuItem miAbout;
		private System.Windows.Forms.Label lblToday;
		private System.Windows.Forms.MenuItem miViewLog;
		private System.Windows.Forms.Label lblBattery; //bottom
		private System.Windows.Forms.Label lblInfoPanel;
		private System.Windows.Forms.Button butSet;
		private System.Windows.Forms.NumericUpDown numMins;
		/// <summary>
		/// coredll imports used by BuildTrayIcon: GetModuleHandle(null) yields the running
		/// executable's module, from which LoadIcon takes the tray icon.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("coredll.dll")]
		internal extern static IntPtr LoadIcon(IntPtr hInst, String IconName);
		[System.Runtime.InteropServices.DllImport("coredll.dll")]
		internal extern static IntPtr GetModuleHandle(String lpModuleName);

		private const string m_NoTaskSetMsg = "No task queued (select from list)";
		private const string m_BackLight = "BKL1:";
		private const string m_Screen = "SCR1:";
		private const int SW_MINIMIZE = 6;
		
		private MT.Common.Declarations.DayProfile        m_CurrentProfile;
		private MT.Common.Declarations.Session           m_CurrentSession;
		/// <summary>
		/// One profile per weekday, kept in config.xml order; Startup and SetNextSession index it
		/// by that order, so the file must list Monday first and Sunday last.
		/// </summary>
		private List<MT.Common.Declarations.DayProfile>  m_listDayProfiles = new List<MT.Common.Declarations.DayProfile>(7);
		/// <summary>
		/// Minutes between schedule checks, overwritten by the timerUpdateInterval element before
		/// StartTimer reads it.
		/// </summary>
		private int                            m_iTimerIntervalInMins = 1; // 1 Min
		private int                            m_iDayTimerIntervalInSecs = 60; // 1 Min
		/// <summary>
		/// True until PerformProfileActionImmediately first runs; while it is true the
		/// NextEventTime setter schedules the next launch and sound options may be applied at once.
		/// </summary>
		private bool                           m_IsInitialLoad = true;
		/// <summary>
		/// Set only when the user chooses to restore defaults on exit, so that
		/// PerformProfileActionImmediately acts again after initial load.
		/// </summary>
		private bool                           m_RestoreDefaultsOnExit;
		/// <summary>
		/// Makes DetermineDisplayState minimize the window on the first paint only.
		/// </summary>
		private bool                           m_InitialStart = true;
		/// <summary>
		/// Becomes true when config.xml contains a disambiguation element, which suppresses the
		/// startup message.
		/// </summary>
		private bool                           m_bRegistered = false;

		private SoundControl_Interop           m_interopWrapper = new SoundControl_Interop();
		private CENative.NotifyIcon            notifyIcon;
		private Microsoft.WindowsCE.Forms.Notification m_notification;
		private SYSTEM_POWER_STATUS_EX2        m_powerInfo;

		private MT.Common.Declarations.DeviceSoundOptions m_DefaultSoundOptions;
		TimeSpan					           m_tsNextEventTime;
		private string                         sActionFileToCreate;
		/// <summary>
		/// Info label widths: full when no task is selected, narrower when the minutes box and Set
		/// button share the row.
		/// </summary>
		private int m_FullWidth = 210;
		private int m_PartWidth = 145;

		private System.Windows.Forms.Timer m_DayLabelTimer;
		private System.ComponentModel.IContainer components;

		public frmUI()
		{
			InitializeComponent();	
		}

		[STAThread]
		static void Main()
		{
			Application.Run(new frmUI());
		}

		/// <summary>
		/// Startup runs before the message check because m_bRegistered is only set while config.xml
		/// is parsed.
		/// </summary>
		private void frmUI_Load(object sender, System.EventArgs e)
		{			
			Startup();
			if (!m_bRegistered)
			{
				string s = "I have spent *many* hours developing PT.\n" +
					"If you continue to use PT, please consider donating via Paypal gift to:\n   donations@pt-author.example\n"+
					"\nDonaters will not get this message!";
				MessageBox.Show(s, "ProfileTimer", MessageBoxButtons.OK, MessageBoxIcon.Exclamation,MessageBoxDefaultButton.Button1);	
			}
		}

		/// <summary>
		/// Called on every paint; the flag limits the minimize to the first one, so later repaints
		/// leave the window as the user set it.
		/// </summary>
		private void DetermineDisplayState()
		{
			if(m_InitialStart)
			{
				CoreDLL.ShowWindow(this.Handle, SW_MINIMIZE);
				m_InitialStart = false;
			}
		}

		/// <summary>
		/// The order matters: the tree and list are filled from XML first, the profile timer starts
		/// with the parsed interval, and only then is today's profile chosen from the filled list.
		/// </summary>
		private void Startup()
		{
			try
			{
				BuildTrayIcon();
				SetFormProps();
				BuildTodayLabel();
				StartDayLabelTimer();
				DetermineTaskUI(false);
				tvTimerProfiles.Nodes.Clear();
                // A missing or malformed config.xml throws here; the catch shows the message and
                // rethrows, so the form's Load fails.
                using (XmlReader reader = XmlReader.Create(MT.Common.Declarations.m_AppPath + @"\config.xml"))
				while (reader.Read())
				{
					// Declared inside the read loop, so numbering restarts at #1 for each day; a
					// day's sessions are all consumed by the inner loop within one outer pass.
					int i = 1;
					if (reader.NodeType == XmlNodeType.Element)
					{
						switch (reader.Name)
						{
							case "dayProfile":
								TreeNode myTreeNode = new TreeNode();
								MT.Common.Declarations.DayProfile profile = new MT.Common.Declarations.DayProfile();
								reader.MoveToFirstAttribute();
								string nodeText = reader.Value;
								myTreeNode.Text = nodeText;
								// The first attribute must be a day name; parsing ignores case and
								// throws on anything else.
								profile.DayOfWeek = (DayOfWeek)Enum.Parse(typeof(DayOfWeek), nodeText, true);
								while (reader.Read())
								{
									// Stops at the next node named dayProfile, normally the
									// closing tag of this day.
									if (reader.Name == "dayProfile")
									{
										break;
									}
									else if ((reader.Name == "session") && reader.IsStartElement())
									{
										MT.Common.Declarations.Session session = new MT.Common.Declarations.Session();
										TreeNode sessionNode = new TreeNode("#" + i);
										i++;
										myTreeNode.Nodes.Add(sessionNode); 
										// Attributes are matched by name, so their order in the
										// file does not matter; unknown ones are ignored and a
										// non-numeric volume makes int.Parse throw.
										while (reader.MoveToNextAttribute())
										{
											switch (reader.Name)
											{
												case "activate":
													session.Activate = Methods.ConvertStringToTimespan(reader.Value);
													break;
												case "deactivate":
													session.Deactivate = Methods.ConvertStringToTimespan(reader.Value);
													break;
												case "vibrate":
													session.SoundOptions.Vibrate = (reader.Value == "on" ? true : false);
													break;
												case "ring":
													session.SoundOptions.Ring = (reader.Value == "on" ? true : false);
													break;
												case "volume":
													session.SoundOptions.Volume = int.Parse(reader.Value);
													break;
											}
										}
										// The minute count is the difference, a day added when the
										// session runs past midnight. For example, 08:00 - 17:30
										// shows 570 mins and 22:00 - 06:00 shows 480 mins.
										sessionNode.Text = sessionNode.Text + ": " + 
											new DateTime(session.Activate.Ticks).ToShortTimeString() + " - " +
											new DateTime(session.Deactivate.Ticks).ToShortTimeString() + 
											" (" + (session.Deactivate.TotalMinutes - session.Activate.TotalMinutes + 1440) % 1440 + " mins)";
										// When the attribute walk ends, the reader stays on the
										// last attribute, so this child shows that attribute's
										// name and value.
										sessionNode.Nodes.Add(reader.Name + " - " + reader.Value);
										profile.Sessions.Add(session);
									}
								}
								m_listDayProfiles.Add(profile);
								tvTimerProfiles.Nodes.Add(myTreeNode);
								break;
							// Device defaults are what a session reverts to on deactivation and
							// what SetDeviceDefaults applies.
							case "default":
								TreeNode defaultsTreeNode = new TreeNode();
								m_DefaultSoundOptions = new MT.Common.Declarations.DeviceSoundOptions();
								defaultsTreeNode.Text = "default device options";
								while (reader.MoveToNextAttribute())
								{
									defaultsTreeNode.Nodes.Add(reader.Name + " - " + reader.Value);
									switch (reader.Name)
									{
										case "vibrate":
											m_DefaultSoundOptions.Vibrate = (reader.Value == "on" ? true : false);
											break;
										case "ring":
											m_DefaultSoundOptions.Ring = (reader.Value == "on" ? true : false);
											break;
										case "volume":
											m_DefaultSoundOptions.Volume = int.Parse(reader.Value);
											break;
									}
								}
								tvTimerProfiles.Nodes.Add(defaultsTreeNode);
								break;
							case "version":
								reader.MoveToNextAttribute();
								tvTimerProfiles.Nodes.Add("version - " + reader.Value);
								break;
							// Read before StartTimer runs, so the value decides the profile
							// timer's period; 5 gives 300000 ms.
							case "timerUpdateInterval":
								reader.MoveToNextAttribute();
								m_iTimerIntervalInMins = int.Parse(reader.Value);
								break;
							case "disambiguation":
								m_bRegistered = true;
								break;
							// Task attributes are read by position, not name: the first is the
							// label, the second and third are read but unused, and the fourth
							// becomes the tag key after the "task_" prefix.
							case "adhocTasks":
								TreeNode adhocTasksNode = new TreeNode("Adhoc Tasks");								
								while (reader.Read())
								{
									// IsStartElement skips whitespace, so the loop ends at the
									// first node that is not a task start element, normally the
									// closing adhocTasks tag.
									if (reader.IsStartElement() && (reader.Name == "task"))
									{
										string nodeName = reader.Name;
										reader.MoveToNextAttribute();
										nodeName = nodeName + " - " + reader.Value;
										TreeNode taskNode = new TreeNode(nodeName);

										reader.MoveToNextAttribute();
										string sLocation = reader.Value;

										reader.MoveToNextAttribute();
										string sFilename = reader.Value;

										reader.MoveToNextAttribute();
										taskNode.Tag = "task_" + reader.Value;

										adhocTasksNode.Nodes.Add(taskNode);
									}
									else
									{
										break;
									}
								}
								tvTimerProfiles.Nodes.Add(adhocTasksNode);
								break;
						} // Switch
					}
				}
				StartTimer();
				// DayOfWeek counts Sunday as 0, so Monday to Saturday map to indexes 0 to 5 and
				// Sunday takes the last entry; Tuesday (2) picks index 1.
				if ((int)DateTime.Today.DayOfWeek > 0)
				{
					m_CurrentProfile = m_listDayProfiles[(int)DateTime.Today.DayOfWeek - 1];
				}
				else
				{
					m_CurrentProfile = m_listDayProfiles[m_listDayProfiles.Count - 1];
				}
				// Today's profile must have at least one session, or this throws and Startup
				// fails.
				m_CurrentSession = m_CurrentProfile.Sessions[0];
				SetNextSession(m_CurrentProfile);
			}
			catch (Exception exc)
			{
				MessageBox.Show(exc.Message);
				throw exc;
			}
		}

		private void SetFormProps()
		{
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.WindowState = System.Windows.Forms.FormWindowState.Normal;
			this.ControlBox = true;
			this.MinimizeBox = true;
			this.MaximizeBox = true;
		}

		private void BuildTitleBarIcon()
		{
			m_notification = new Microsoft.WindowsCE.Forms.Notification();
			m_notification.Visible = true;
			m_notification.Caption = "ProfileTimer";
			m_notification.Text = "Click to view PT";
			m_notification.Icon = base.Icon;
		}

		/// <summary>
		/// Any failure is swallowed, so startup goes on without a tray icon; clicking the icon
		/// shows the form again.
		/// </summary>
		private void BuildTrayIcon()
		{
			try
			{
				IntPtr hModule = GetModuleHandle(null);
				IntPtr hIcon = LoadIcon(hModule, "#32512");

				notifyIcon = new CENative.NotifyIcon();
				notifyIcon.Click += new EventHandler(notifyIcon_Click);
				notifyIcon.Add(hIcon);
			}
			catch (Exception){}
		}

		private void notifyIcon_Click(object sender, EventArgs e)
		{
			this.Show();
		}

		~frmUI()
		{
			RemoveTrayIcon();
		}

		/// <summary>
		/// Called from both the Closing handler and the finalizer; nulling notifyIcon keeps the
		/// second call from removing the icon twice.
		/// </summary>
		private void RemoveTrayIcon()
		{
			if (m_notification != null)
			{
				m_notification.Dispose();
			}
			if (notifyIcon != null)
			{
				notifyIcon.Remove();
				notifyIcon = null;
			}
		}

		/// <summary>
		/// Refreshes the date label every 60 seconds so it follows midnight while the app runs.
		/// </summary>
		private void StartDayLabelTimer()
		{
			m_DayLabelTimer = new System.Windows.Forms.Timer();
			m_DayLabelTimer.Interval = m_iDayTimerIntervalInSecs * 1000;
			m_DayLabelTimer.Enabled = true;
			m_DayLabelTimer.Tick += new EventHandler(m_DayLabelTimer_Tick);
		}

		/// <summary>
		/// Counts minutes to the next event from times of day held as TimeSpans, with Now minus
		/// Today as the current time of day. Convert.ToInt32 rounds to the nearest minute.
		/// </summary>
		private void UpdateLabel()
		{
			string nextEventLabelText = "";
			int i;

			if (Methods.DetermineNextAction(m_CurrentSession.Activate, m_CurrentSession.Deactivate, m_CurrentProfile.DayOfWeek) == MT.Common.Declarations.Action.AT_ACTIVATE)
			{
				nextEventLabelText = "Next event: Activate " + new DateTime(m_CurrentSession.Activate.Ticks).ToShortTimeString();
				// Counts to tomorrow's activation when the profile is tomorrow's or the time has
				// passed today: at 21:00 with activate 07:00 this gives 600 mins, while activate
				// 22:00 today gives 60.
				if ((m_CurrentProfile.DayOfWeek == DateTime.Today.AddDays(1).DayOfWeek) ||
					(m_CurrentSession.Activate.Ticks < DateTime.Now.Ticks - DateTime.Today.Ticks))
				{
					i = Convert.ToInt32(new TimeSpan((DateTime.Today.AddDays(1).Ticks + m_CurrentSession.Activate.Ticks) - DateTime.Now.Ticks).TotalMinutes);
				}
				else
				{
					i = Convert.ToInt32(new TimeSpan(m_CurrentSession.Activate.Ticks - (DateTime.Now.Ticks - DateTime.Today.Ticks)).TotalMinutes);
				}
			}
			else
			{
				// A deactivate later than activate falls today (08:00-17:30 at 16:00 gives 90
				// mins); otherwise it falls after midnight (22:00-06:00 at 23:00 gives 420 mins).
				if (m_CurrentSession.Deactivate > m_CurrentSession.Activate)
				{
					i = Convert.ToInt32(new TimeSpan(m_CurrentSession.Deactivate.Ticks - (DateTime.Now.Ticks - DateTime.Today.Ticks)).TotalMinutes);
				}
				else
				{
					i = Convert.ToInt32(new TimeSpan((DateTime.Today.AddDays(1).Ticks + m_CurrentSession.Deactivate.Ticks)  - DateTime.Now.Ticks).TotalMinutes);	
				}
				nextEventLabelText = "Next event: Deactivate " + new DateTime(m_CurrentSession.Deactivate.Ticks).ToShortTimeString();
			}
			nextEventLabelText = nextEventLabelText + " (" + i.ToString() + " mins)";
			this.lblNextEvent.Text = nextEventLabelText;

			// Battery info
			m_powerInfo = CoreDLL.GetSystemPowerStatus();
			lblBattery.Text = "Power: " + m_powerInfo.BatteryLifePercent.ToString() + 
				"% Temp: " + m_powerInfo.BatteryTemperature.ToString() + "°c" +
				" Voltage: " + m_powerInfo.BatteryVoltage.ToString() + "mV";
		}

		/// <summary>
		/// Does nothing after initial load unless exit with restore was chosen, so routine timer
		/// ticks never touch the ringer. Ring takes precedence over vibrate, and silent is the
		/// fallback.
		/// </summary>
		private void PerformProfileActionImmediately(MT.Common.Declarations.DeviceSoundOptions options)
		{
			if ((m_IsInitialLoad) || // Only require Immediate Action @ Initial Load time
				(m_RestoreDefaultsOnExit)) // OR @ Kill of PT
			{
				// Clearing the flag here also stops the NextEventTime setter from scheduling
				// further launches in this run.
				m_IsInitialLoad = false;
				String sLogMsg = "";
				if (options.Ring)
				{
					m_interopWrapper.SetRingerOn();
					sLogMsg = "ring";
				}
				else if (options.Vibrate)
				{
					m_interopWrapper.SetRingerVibrate();
					sLogMsg = "vibrate";
				}
				else
				{
					m_interopWrapper.SetRingerOff();
					sLogMsg = "silent";
				}
				PRIRONOR.WM.Logger.WriteToLog("*Immediate event run*\tInternal profile action run from PT [" + sLogMsg + "].");

				// The volume goes into the registry keys first, and AudioUpdateFromRegistry then
				// makes the audio system read them.
				Win32.RegistryHelper.SetKeyValue("ControlPanel\\Volume", "Volume", options.Volume);
				Win32.RegistryHelper.SetKeyValue("ControlPanel\\Volume", "Volume", options.Volume);
				Win32.RegistryHelper.SetKeyValue("ControlPanel\\SoundCategories\\Ring", "InitVol", options.Volume);
				Win32.CoreDLL.AudioUpdateFromRegistry();
				Methods.PlaySound("");
			}
		}

		#region ACCESSORS
		
		/// <summary>
		/// Assigning it also chooses the action for that moment and, on initial load, schedules the
		/// next launch. Callers must set m_CurrentSession and m_CurrentProfile first, because the
		/// setter reads both.
		/// </summary>
		public TimeSpan NextEventTime
		{
			get { return m_tsNextEventTime; }
			set { 
					m_tsNextEventTime = value ;
					DateTime targetDate = new DateTime();
					// The event falls at midnight tomorrow plus the time when the current profile
					// is tomorrow's, otherwise at midnight today plus the time.
					if (m_CurrentProfile.DayOfWeek == DateTime.Today.AddDays(1).DayOfWeek)
					{
						targetDate = new DateTime(DateTime.Today.AddDays(1).Ticks + m_tsNextEventTime.Ticks, DateTimeKind.Utc);
					}
					else
					{
						targetDate = new DateTime(DateTime.Today.Ticks + m_tsNextEventTime.Ticks, DateTimeKind.Utc);
					}
					int iVolume = m_CurrentSession.SoundOptions.Volume;
					// On activation the session's options apply, on deactivation the device
					// defaults and their volume; in both, vibrate is checked before ring.
					if (this.NextAction == MT.Common.Declarations.Action.AT_ACTIVATE)
					{
						if (m_CurrentSession.SoundOptions.Vibrate)
						{
							sActionFileToCreate = "_action_vibrate";
						}
						else if (m_CurrentSession.SoundOptions.Ring)
						{
							sActionFileToCreate = "_action_ring";
						}
						else 
						{
							sActionFileToCreate = "_action_silent";
						}
					}
					else // Deactivate => revert to device default
					{
						iVolume = m_DefaultSoundOptions.Volume;
						if (m_DefaultSoundOptions.Vibrate)
						{
							sActionFileToCreate = "_action_vibrate";
						}
						else if (m_DefaultSoundOptions.Ring)
						{
							sActionFileToCreate = "_action_ring";
						}
						else 
						{
							sActionFileToCreate = "_action_silent";
						}
					}
					if (m_IsInitialLoad) // one action file ever created per scheduled launch of PT
					{
						Methods.CreateActionFile(sActionFileToCreate, iVolume);
						// The delay is target minus now: at 21:00 with a 07:00 event on tomorrow's
						// profile, Scheduler.exe is set for 10 hours ahead.
						Methods.RunAppAtTime(MT.Common.Declarations.m_AppPath + "\\Scheduler.exe", new TimeSpan(targetDate.Ticks - DateTime.Now.Ticks));
					}				
				}
		}
		#endregion

		private void BuildTodayLabel()
		{
			this.lblToday.Text = "Today is " + DateTime.Today.DayOfWeek + ", " + DateTime.Today.Date.ToShortDateString();
		}

		private void m_DayLabelTimer_Tick(object sender, EventArgs e)
		{
			BuildTodayLabel();
		}

		/// <summary>
		/// The interval is minutes times 60000 ms, so the default of 1 gives 60000.
		/// </summary>
		private void StartTimer()
		{
			m_TimerForProfile = new System.Windows.Forms.Timer();
			m_TimerForProfile.Tick += new EventHandler(m_TimerForProfile_Tick);
			m_TimerForProfile.Interval = m_iTimerIntervalInMins * 60000;
			m_TimerForProfile.Enabled = true;
		}

		/// <summary>
		/// Recomputed on each read from the current session and profile, so it changes as they
		/// change.
		/// </summary>
		private MT.Common.Declarations.Action NextAction
		{
			get { return Methods.DetermineNextAction(m_CurrentSession.Activate, m_CurrentSession.Deactivate, m_CurrentProfile.DayOfWeek); }
		}
		
		/// <summary>
		/// Each tick re-chooses the session before redrawing, so the label tracks a session that
		/// has just begun or ended.
		/// </summary>
		private void m_TimerForProfile_Tick(object sender, EventArgs e)
		{
			SetNextSession(m_CurrentProfile);
			UpdateLabel();
		}

		/// <summary>
		/// Sessions must be in time order: the first whose activate or deactivate is still ahead
		/// today wins. With 08:00-12:00 and 13:00-17:00, at 12:30 the second is chosen and
		/// activation is next; at 14:00 it is in progress, so deactivation is next.
		/// </summary>
		private void SetNextSession(MT.Common.Declarations.DayProfile profileToQuery)
		{
			// Once rolled over to tomorrow's profile, its first session's activation is next.
			if (m_CurrentProfile.DayOfWeek == DateTime.Today.AddDays(1).DayOfWeek)
			{
				if (m_CurrentProfile.Sessions.Count > 0)
				{
					m_CurrentSession = m_CurrentProfile.Sessions[0];
					// NextEventTime is set before SetDeviceDefaults because that call clears
					// m_IsInitialLoad, which the setter needs in order to schedule the launch.
					NextEventTime = m_CurrentSession.Activate;
					SetDeviceDefaults();
					UpdateUI();
					return;
				}
			}
			foreach (MT.Common.Declarations.Session session in m_CurrentProfile.Sessions)
			{
				if ((DateTime.Now.TimeOfDay < session.Activate) || 
					(DateTime.Now.TimeOfDay < session.Deactivate))
				{
					m_CurrentSession = session;
					if (DateTime.Now.TimeOfDay > m_CurrentSession.Activate)
					{
						NextEventTime = m_CurrentSession.Deactivate;
						if (m_IsInitialLoad)
						{
							// we are starting up in a profile period, perform sounds require
							// to make profile active
							PerformProfileActionImmediately(m_CurrentSession.SoundOptions);
						}
					}
					else
					{
						NextEventTime = m_CurrentSession.Activate;
						SetDeviceDefaults();
					}
					UpdateUI();
					return;
				}
			}
			
			// Session for today must be over
			// So move to next profile (day), use first session
			for (int i = 0; i < m_listDayProfiles.Count; i++)
			{
				// The move wraps from the last profile to the first, so Sunday is followed by
				// Monday.
				if (m_CurrentProfile.Equals(m_listDayProfiles[i]))
				{
					m_CurrentProfile = (i != m_listDayProfiles.Count - 1) ? m_listDayProfiles[i+1] : m_listDayProfiles[0];
					break;
				}
			}
			SetNextSession(m_CurrentProfile);  // Call this function recursively, but with different profile
		}

		private void SetDeviceDefaults()
		{
			PerformProfileActionImmediately(m_DefaultSoundOptions);
		}

		private void UpdateUI()
		{
			UpdateLabel();
			HighlightCurrentProfileNode();
		}

		/// <summary>
		/// Matches a node whose text contains the current day's name, ignoring case; that node
		/// turns green and checked and every other root node turns blue.
		/// </summary>
		private void HighlightCurrentProfileNode()
		{
			foreach(TreeNode node in tvTimerProfiles.Nodes)
			{
				if (node.Text.ToLower().Contains(m_CurrentProfile.DayOfWeek.ToString().ToLower()))
				{
					node.ForeColor = Color.Green;
					node.Checked = true;
				} 
				else
				{
					node.ForeColor = Color.RoyalBlue;
				}			
			}
		}

		private void UpdateTickerLabel()
		{
			
		}

		private void picOff_Click(object sender, System.EventArgs e)
		{
			m_interopWrapper.SetRingerOff();
		}

		private void picVibrate_Click(object sender, System.EventArgs e)
		{
			m_interopWrapper.SetRingerVibrate();
		}

		private void picRingOn_Click(object sender, System.EventArgs e)
		{
			m_interopWrapper.SetRingerOn();
		}

		/// <summary>
		/// Cancel aborts; Yes restores defaults before exiting; No exits without restoring. Pending
		/// action and task files are deleted in both exit cases.
		/// </summary>
		private void miKillPT_Click(object sender, System.EventArgs e)
		{
			DialogResult result = MessageBox.Show("Set device to default sound options?", @"Restore sound defaults?", 
				MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
			if (result == DialogResult.Cancel)
			{
				return;
			}
			else if (result == DialogResult.Yes)
			{
				// The flag must be set before SetDeviceDefaults, or the immediate action would be
				// skipped after initial load.
				m_RestoreDefaultsOnExit = true;
				SetDeviceDefaults();
			}
			Methods.DeleteAnyFilesByType("action");
			Methods.DeleteAnyFilesByType("task");
			RemoveTrayIcon();
			Application.Exit();
		}

		private void miVibrate_Click(object sender, System.EventArgs e)
		{
			m_interopWrapper.SetRingerVibrate();
		}

		private void miOff_Click(object sender, System.EventArgs e)
		{
			m_interopWrapper.SetRingerOff();
		}

		private void miOn_Click(object sender, System.EventArgs e)
		{
			m_interopWrapper.SetRingerOn();
		}

		/// <summary>
		/// Forces the user-idle power state; any exception is shown rather than propagated.
		/// </summary>
		private void ScreenOff()
		{
			try
			{
				CoreDLL.SetSystemPowerState("ScreenOff", PowerState.POWER_STATE_USERIDLE, DevicePowerFlags.POWER_FORCE);
			}
			catch(Exception exp)
			{
				MessageBox.Show(exp.Message);
			}
		}

		private void miLightOff_Click(object sender, System.EventArgs e)
		{
			ScreenOff();
		}

		private void picLight_Click(object sender, System.EventArgs e)
		{
			ScreenOff();
		}

		/// <summary>
		/// The reset happens only after the user confirms with Yes; errors are shown in a message
		/// box.
		/// </summary>
		private void miSoftReset_Click(object sender, System.EventArgs e)
		{
			try
			{
				DialogResult result = MessageBox.Show("Soft reset device now?", @"Soft reset - confirm",
					MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
				if (result == DialogResult.Yes)
				{
					CoreDLL.SetSystemPowerState(null, PowerState.POWER_STATE_RESET, DevicePowerFlags.POWER_FORCE);
				}
			}
			catch(Exception exp)
			{
				MessageBox.Show(exp.Message);
			}
		}

		private void miAbout_Click(object sender, System.EventArgs e)
		{
			System.Reflection.Assembly myAssembly = System.Reflection.Assembly.GetExecutingAssembly();
			string msg = "version: " + myAssembly.GetName().Version.ToString() + "\nby Sam Carter";
			MessageBox.Show(msg, "PT - info",
				MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
		}

		/// <summary>
		/// Removes the tray icon when the form closes, without waiting for the finalizer.
		/// </summary>
		private void frmUI_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			RemoveTrayIcon();
		}

		/// <summary>
		/// Opens the log pt.txt from the app folder through the shell, so whatever program is
		/// associated with .txt shows it.
		/// </summary>
		private void miViewLog_Click(object sender, System.EventArgs e)
		{
			System.Diagnostics.Process p = new Process();
			p.StartInfo.FileName = MT.Common.Declarations.m_AppPath + "\\" + "pt.txt";
			p.StartInfo.UseShellExecute = true;
			p.StartInfo.WorkingDirectory = MT.Common.Declarations.m_AppPath;
			p.Start();
			p.Dispose();
		}

		private void frmUI_Paint(object sender, PaintEventArgs e)
		{
			DetermineDisplayState();
		}

		/// <summary>
		/// Schedules the launch numMins minutes ahead, then marks the selected task with an empty
		/// file named by prefix plus "_task_" plus the key. A tag of "task_mail" gives the key
		/// "mail"; an empty key skips the file and the log.
		/// </summary>
		private void AppToKill()
		{
			try
			{
				int minsToRun = Convert.ToInt32(numMins.Value);
				Methods.RunAppAtTime(MT.Common.Declarations.m_AppPath + "\\" + "Evvivan.exe", new TimeSpan(0, minsToRun, 0));
				
				int i = tvTimerProfiles.SelectedNode.Tag.ToString().IndexOf("task_");
				string sAppKey = tvTimerProfiles.SelectedNode.Tag.ToString().Substring(i + 5);
				if (sAppKey.Length > 0)
				{
					string taskFile = Methods.GetNextActionFilePrefix(MT.Common.Declarations.m_AppPath, @"_task_") + "_task_" + sAppKey;
					System.IO.File.Create(MT.Common.Declarations.m_AppPath + "\\" + taskFile).Close();
					DateTime targetDateTime = new DateTime(DateTime.Now.Ticks + new TimeSpan(0, minsToRun, 0).Ticks);
					string sLogMsg = "Queued task '" + sAppKey + "' at " + targetDateTime.TimeOfDay + ".";
					Logger.WriteToLog(sLogMsg);
					this.lblInfoPanel.Text = sLogMsg;
					// Widens the label so the longer queued message fits.
					this.lblInfoPanel.Width +=50; // a hack, but it does the job (to reflect the above)
				}
				ResetTaskUI();
			}
			catch (System.Exception exc)
			{
				MessageBox.Show( exc.Message, "AppToKill");
			}
		}
		
		/// <summary>
		/// Hides the minutes box and Set button after queuing, leaving the info text in place.
		/// </summary>
		private void ResetTaskUI()
		{
			this.butSet.Visible = false;
			this.numMins.Visible = false;
		}
		#region KillButtons

		private void butSetKill_Click(object sender, System.EventArgs e)
		{
			AppToKill();
		}

		#endregion

		/// <summary>
		/// Only adhoc task nodes get a Tag when Startup fills the tree, so only they reveal the
		/// task controls.
		/// </summary>
		private void tvTimerProfiles_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			if (null != e.Node.Tag)
			{
				DetermineTaskUI(e.Node.Tag.ToString().Contains("task"));
			}
			else
			{
				DetermineTaskUI(false);
			}
		}

		/// <summary>
		/// Toggles the task controls as a group and narrows the info label to make room for them.
		/// </summary>
		private void DetermineTaskUI(bool bTaskSelected)
		{
			this.lblInfoPanel.Text = (bTaskSelected) ? "Run selected task in (mins):" : m_NoTaskSetMsg;
			this.butSet.Visible = (bTaskSelected);
			this.numMins.Visible = (bTaskSelected);
			this.lblInfoPanel.Width = (bTaskSelected) ? m_PartWidth : m_FullWidth;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
		// Releases designer components only on explicit disposal, before the base form cleans up.
		if ( disposing ) {
		if (components != null) {
		components.Dispose();
		}
		}
		base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
		System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmUI));
		this.mnuPt = new System.Windows.Forms.MainMenu();
		this.menuItem1 = new System.Windows.Forms.MenuItem();
		this.miKillPT = new System.Windows.Forms.MenuItem();
		this.miSoftReset = new System.Windows.Forms.MenuItem();
		this.miAbout = new System.Windows.Forms.MenuItem();
		this.miViewLog = new System.Windows.Forms.MenuItem();
		this.miOn = new System.Windows.Forms.MenuItem();
		this.miOff = new System.Windows.Forms.MenuItem();
		this.miVibrate = new System.Windows.Forms.MenuItem();
		this.miLightOff = new System.Windows.Forms.MenuItem();
		this.tvTimerProfiles = new System.Windows.Forms.TreeView();
		this.m_TimerForProfile = new System.Windows.Forms.Timer();
		this.lblNextEvent = new System.Windows.Forms.Label();
		this.picVibrate = new System.Windows.Forms.PictureBox();
		this.picOff = new System.Windows.Forms.PictureBox();
		this.picRingOn = new System.Windows.Forms.PictureBox();
		this.picLight = new System.Windows.Forms.PictureBox();
		this.panel1 = new System.Windows.Forms.Panel();
		this.lblToday = new System.Windows.Forms.Label();
		this.lblBattery = new System.Windows.Forms.Label();
		this.lblInfoPanel = new System.Windows.Forms.Label();
		this.butSet = new System.Windows.Forms.Button();
		this.numMins = new System.Windows.Forms.NumericUpDown();
		this.panel1.SuspendLayout();
		this.SuspendLayout();

		this.mnuPt.MenuItems.Add(this.menuItem1);

		this.menuItem1.MenuItems.Add(this.miKillPT);
		this.menuItem1.MenuItems.Add(this.miSoftReset);
		this.menuItem1.MenuItems.Add(this.miAbout);
		this.menuItem1.MenuItems.Add(this.miViewLog);
		this.menuItem1.MenuItems.Add(this.miOn);
		this.menuItem1.MenuItems.Add(this.miOff);
		this.menuItem1.MenuItems.Add(this.miVibrate);
		this.menuItem1.MenuItems.Add(this.miLightOff);
		this.menuItem1.Text = "&Menu";

		this.miKillPT.Text = "&Kill PT";
		this.miKillPT.Click += new System.EventHandler(this.miKillPT_Click);

		this.miSoftReset.Text = "&Soft Reset";
		this.miSoftReset.Click += new System.EventHandler(this.miSoftReset_Click);

		this.miAbout.Text = "About PT";
		this.miAbout.Click += new System.EventHandler(this.miAbout_Click);

		this.miViewLog.Text = "Vie&w Log";
		this.miViewLog.Click += new System.EventHandler(this.miViewLog_Click);

		this.miOn.Text = "Ringer &On";
		this.miOn.Click += new System.EventHandler(this.miOn_Click);

		this.miOff.Text = "Ringer O&ff";
		this.miOff.Click += new System.EventHandler(this.miOff_Click);

		this.miVibrate.Text = "&Vibrate";
		this.miVibrate.Click += new System.EventHandler(this.miVibrate_Click);

		this.miLightOff.Text = "&Light Off";
		this.miLightOff.Click += new System.EventHandler(this.miLightOff_Click);

		this.tvTimerProfiles.Font = new System.Drawing.Font("Tahoma", 7F, System.Drawing.FontStyle.Regular);
		this.tvTimerProfiles.Indent = 10;
		this.tvTimerProfiles.Location = new System.Drawing.Point(13, 55);
		this.tvTimerProfiles.Name = "tvTimerProfiles";
		this.tvTimerProfiles.Size = new System.Drawing.Size(215, 129);
		this.tvTimerProfiles.TabIndex = 5;
		this.tvTimerProfiles.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tvTimerProfiles_AfterSelect);

		this.m_TimerForProfile.Tick += new System.EventHandler(this.m_TimerForProfile_Tick);

		this.lblNextEvent.Font = new System.Drawing.Font("Tahoma", 7F, System.Drawing.FontStyle.Regular);
		this.lblNextEvent.Location = new System.Drawing.Point(13, 230);
		this.lblNextEvent.Name = "lblNextEvent";
		this.lblNextEvent.Size = new System.Drawing.Size(213, 15);
		this.lblNextEvent.Text = "Next event:";

		this.picVibrate.Image = ((System.Drawing.Image)(resources.GetObject("picVibrate.Image")));
		this.picVibrate.Location = new System.Drawing.Point(54, 2);
		this.picVibrate.Name = "picVibrate";
		this.picVibrate.Size = new System.Drawing.Size(48, 48);
		this.picVibrate.Click += new System.EventHandler(this.picVibrate_Click);

		this.picOff.Image = ((System.Drawing.Image)(resources.GetObject("picOff.Image")));
		this.picOff.Location = new System.Drawing.Point(108, 2);
		this.picOff.Name = "picOff";
		this.picOff.Size = new System.Drawing.Size(48, 48);
		this.picOff.Click += new System.EventHandler(this.picOff_Click);

		this.picRingOn.Image = ((System.Drawing.Image)(resources.GetObject("picRingOn.Image")));
		this.picRingOn.Location = new System.Drawing.Point(2, 2);
		this.picRingOn.Name = "picRingOn";
		this.picRingOn.Size = new System.Drawing.Size(48, 48);
		this.picRingOn.Click += new System.EventHandler(this.picRingOn_Click);

		this.picLight.Image = ((System.Drawing.Image)(resources.GetObject("picLight.Image")));
		this.picLight.Location = new System.Drawing.Point(162, 6);
		this.picLight.Name = "picLight";
		this.picLight.Size = new System.Drawing.Size(48, 48);
		this.picLight.Click += new System.EventHandler(this.picLight_Click);

		this.panel1.BackColor = System.Drawing.Color.White;
		this.panel1.Controls.Add(this.picLight);
		this.panel1.Controls.Add(this.picRingOn);
		this.panel1.Controls.Add(this.picOff);
		this.panel1.Controls.Add(this.picVibrate);
		this.panel1.Location = new System.Drawing.Point(13, 1);
		this.panel1.Name = "panel1";
		this.panel1.Size = new System.Drawing.Size(215, 50);

		this.lblToday.Font = new System.Drawing.Font("Tahoma", 7F, System.Drawing.FontStyle.Regular);
		this.lblToday.Location = new System.Drawing.Point(13, 211);
		this.lblToday.Name = "lblToday";
		this.lblToday.Size = new System.Drawing.Size(213, 15);
		this.lblToday.Text = "Today is ";

		this.lblBattery.Font = new System.Drawing.Font("Tahoma", 7F, System.Drawing.FontStyle.Regular);
		this.lblBattery.Location = new System.Drawing.Point(13, 249);
		this.lblBattery.Name = "lblBattery";
		this.lblBattery.Size = new System.Drawing.Size(213, 15);
		this.lblBattery.Text = "Battery:";

		this.lblInfoPanel.Font = new System.Drawing.Font("Tahoma", 7F, System.Drawing.FontStyle.Regular);
		this.lblInfoPanel.Location = new System.Drawing.Point(13, 191);
		this.lblInfoPanel.Name = "lblInfoPanel";
		this.lblInfoPanel.Size = new System.Drawing.Size(139, 15);
		this.lblInfoPanel.Text = "{info}";

		this.butSet.BackColor = System.Drawing.Color.Black;
		this.butSet.Font = new System.Drawing.Font("Tahoma", 7F, System.Drawing.FontStyle.Regular);
		this.butSet.ForeColor = System.Drawing.Color.Orange;
		this.butSet.Location = new System.Drawing.Point(206, 188);
		this.butSet.Name = "butSet";
		this.butSet.Size = new System.Drawing.Size(22, 18);
		this.butSet.TabIndex = 23;
		this.butSet.Text = "Set";
		this.butSet.Visible = false;
		this.butSet.Click += new System.EventHandler(this.butSetKill_Click);

		this.numMins.Font = new System.Drawing.Font("Tahoma", 7F, System.Drawing.FontStyle.Regular);
		this.numMins.Increment = new System.Decimal(new int[] {5, 0, 0, 0});
		this.numMins.Location = new System.Drawing.Point(158, 188);
		this.numMins.Maximum = new System.Decimal(new int[] {995, 0, 0, 0});
		this.numMins.Minimum = new System.Decimal(new int[] {1, 0, 0, 0});
		this.numMins.Name = "numMins";
		this.numMins.Size = new System.Drawing.Size(45, 19);
		this.numMins.TabIndex = 35;
		this.numMins.Value = new System.Decimal(new int[] {30, 0, 0, 0});

		this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
		this.AutoScroll = true;
		this.BackColor = System.Drawing.Color.White;
		this.ClientSize = new System.Drawing.Size(240, 268);
		this.Controls.Add(this.lblNextEvent);
		this.Controls.Add(this.butSet);
		this.Controls.Add(this.lblInfoPanel);
		this.Controls.Add(this.lblBattery);
		this.Controls.Add(this.lblToday);
		this.Controls.Add(this.panel1);
		this.Controls.Add(this.tvTimerProfiles);
		this.Controls.Add(this.numMins);
		this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
		this.Menu = this.mnuPt;
		this.Name = "frmUI";
		this.Text = "Profile timer";
		this.Load += new System.EventHandler(this.frmUI_Load);
		this.Paint += new System.Windows.Forms.PaintEventHandler(this.frmUI_Paint);
		this.Closing += new System.ComponentModel.CancelEventHandler(this.frmUI_Closing);
		this.panel1.ResumeLayout(false);
		this.ResumeLayout(false);

		}
		#endregion

		}
}
