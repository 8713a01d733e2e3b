using System.Windows;
using Microsoft.Win32;

namespace WebServiceSetup
{
	public partial class App : Application
	{
		/// <summary>
		/// Major version of the installed IIS, 0 when IIS is not installed.
		/// </summary>
		public int IisVersion
		{
			get { return (int)(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\InetStp", "MajorVersion", null) ?? 0); }
		}
	}
}
