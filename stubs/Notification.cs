// Stand-in for Microsoft.WindowsCE.Forms.Notification, a .NET Compact Framework class that
// shows a bubble on the phone. It keeps what it is given and shows nothing.
using System;
using System.Drawing;

namespace Microsoft.WindowsCE.Forms
{
	public class Notification : IDisposable
	{
		public bool Visible;
		public string Caption;
		public string Text;
		public Icon Icon;

		public void Dispose()
		{
			Visible = false;
		}
	}
}
