// Stand-in for CENative.NotifyIcon, the tray icon library of the phone build. Here the icon is
// a System.Windows.Forms.NotifyIcon with a stock icon, since the handle from the device's
// LoadIcon is no icon on this machine; its clicks are handed on as Click.
using System;
using System.Drawing;

namespace CENative
{
	public class NotifyIcon
	{
		private System.Windows.Forms.NotifyIcon m_trayIcon = new System.Windows.Forms.NotifyIcon();

		public event EventHandler Click;

		public NotifyIcon()
		{
			m_trayIcon.Click += new EventHandler(trayIcon_Click);
		}

		private void trayIcon_Click(object sender, EventArgs e)
		{
			if (Click != null)
			{
				Click(this, e);
			}
		}

		public void Add(IntPtr hIcon)
		{
			m_trayIcon.Icon = SystemIcons.Application;
			m_trayIcon.Visible = true;
		}

		public void Remove()
		{
			m_trayIcon.Visible = false;
			m_trayIcon.Dispose();
		}
	}
}
