/*
 * Runs a WPF setup window that installs a web service into IIS and points it at a chosen WTS. On
 * load it fills the WTS list from service registry keys, lists IIS sites and applications through
 * ServerManager, and reads any existing Web.config in the install folder back into the controls.
 * After the window renders it checks that the full .NET 4 framework and the needed ASP.NET IIS
 * feature are present, and closes the window if either is missing. The install button finds a .NET
 * v4.0 integrated-pipeline application pool, grants the IIS group rights on the Windows Temp
 * folder, unzips WebService.zip into the install folder through the Shell COM object, rewrites
 * settings in web.config, and then creates or repoints the IIS application.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.Administration;
using System.Xml;
using Application = System.Windows.Application;
using System.Collections.Specialized;
using System.Xml.Serialization;
using System.Windows.Controls;
using Microsoft.Win32;

namespace WebServiceSetup
{
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Static so the EnumChildWindows callback lambdas can increment it; it is reset to 0
		/// before each enumeration, and the counts measure whether the shell copy opened extra
		/// windows.
		/// </summary>
		static int windowCount;
		public MainWindow()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Order matters here: the WTS list must be filled before GetSettings runs, because
		/// GetSettings matches the configured port against those items.
		/// </summary>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// Get WtsServers on this machine to choose from.
			using (var registry = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Services"))
			{
				// Each service qualifies when its Parameters key has WebService == 1 and a
				// WtssPortNumber value; for example, service Wts1 with port 2000 becomes the item
				// "Wts1 - port 2000", and later code parses the port back out of that format.
				foreach (var subKeyName in registry.GetSubKeyNames())
				{
					using (var subKey = registry.OpenSubKey(subKeyName + @"\Parameters"))
					{
						if (subKey != null)
						{
							var value = subKey.GetValue("WebService");
							if (value != null)
							{
								// WebService must be stored as a DWORD, because this unboxing cast
								// only accepts an Int32.
								if ((Int32)value == 1)
								{
									var port = subKey.GetValue("WtssPortNumber");
									if (port != null)
										wtsComboBox.Items.Add(subKeyName + " - port " + port);
								}
							}
						}
					}
				}
			}
			// "Extern WTS" is always the last item; GetSettings skips the last item and
			// InstallButton_Click compares against this exact string.
			wtsComboBox.Items.Add("Extern WTS");
			// Index 0 is the first local WTS if any was found, otherwise "Extern WTS".
			wtsComboBox.SelectedIndex = 0;

			// Get list of web sites and list of applications for the currently selected web site.
			using (var serverManager = new ServerManager())
			{
				foreach (var site in serverManager.Sites)
				{
					SiteComboBox.Items.Add(site.Name);
				}
				// The combo box order mirrors serverManager.Sites, because later handlers look
				// sites up by SelectedIndex rather than by name.
				SiteComboBox.SelectedIndex = 0;
			}
			ApplicationComboBox.Text = "/pyramid";

			// Subscribing to TextChanged only after this explicit read means text changes made
			// during loading do not trigger GetSettings. With no Web.config, the machine name is
			// appended as a new line to the log access list.
			var webConfig = System.IO.Path.Combine(System.Environment.ExpandEnvironmentVariables(InstallFolderBox.Text), "Web.config");
			if (File.Exists(webConfig))
				GetSettings(webConfig);
			else
				accessToLogBox.Text += "\r\n" + System.Environment.MachineName.ToLower();

			// Refresh settings when user selects other install folder.
			InstallFolderBox.TextChanged += InstallFolderBox_TextChanged;

		}

		/// <summary>
		/// Runs after the window is shown, so the error dialogs appear over it; each failed check
		/// shows a dialog and then closes the window.
		/// </summary>
		private void Window_ContentRendered(object sender, EventArgs e)
		{
			var keyName = @"HKEY_LOCAL_MACHINE\Software\Microsoft\NET Framework Setup\NDP\v4\Full";
			var netv = Registry.GetValue(keyName, "Install", null);
			if (netv == null || (int)netv != 1)
			{
				TaskDialog.ShowError("Fullständiga .NET 4 Framework är inte installerat.", 
					"Endast klientversionen av .NET 4 är installerad. Installera <A HREF=\"http://localhost\">fullständiga .NET 4</A> från Microsoft Download Center.",
					"", "Installation av Pyramid webbtjänst", "",
					(hwnd, msg, wParam, lParam, lpRefData) =>
					{
						// Clicking the dialog's hyperlink opens the framework download page; the
						// callback returns 0 for every notification.
						switch (msg)
						{
							case (uint)TaskDialog.TaskDialogNativeMethods.TASKDIALOG_NOTIFICATIONS.TDN_HYPERLINK_CLICKED: // http://msdn.microsoft.com/en-us/library/windows/desktop/bb787472.aspx
								Process.Start("http://www.microsoft.com/downloads/sv-se/details.aspx?FamilyID=9cfb2d51-5ff4-4491-b0e5-b386f32c0992");
								break;
						}
						return 0;
					});
				Close();
				return;
			}
			// IisVersion decides which feature flag to check: version 7 needs the ASPNET component
			// value, and any other version needs ASPNET45.
			switch (((App)Application.Current).IisVersion)
			{
				case 7:
					{
						keyName = @"HKEY_LOCAL_MACHINE\Software\Microsoft\InetStp\Components";
						var netAspRegistered = Registry.GetValue(keyName, "ASPNET", null);
						if (netAspRegistered == null || (int)netAspRegistered != 1)
						{
							TaskDialog.ShowError("IIS:ns ASP.NET-funktionalitet är inte aktiverad.",
								"Aktivera \"ASP.NET\" under \n\nInternet Information Services \n > World Wide Web-tjänster \n   > Programutvecklingsfunktioner\n\nifrån <A HREF=\"OptionalFeatures\">Aktivera eller inaktivera Windows-funktioner</A> i kontrollpanelen.",
								"", "Installation av Pyramid webbtjänst", "",
								(hwnd, msg, wParam, lParam, lpRefData) =>
								{
									// The link opens the Windows Features control panel so the
									// user can enable the component.
									switch (msg)
									{
										case (uint)TaskDialog.TaskDialogNativeMethods.TASKDIALOG_NOTIFICATIONS.TDN_HYPERLINK_CLICKED: // http://msdn.microsoft.com/en-us/library/windows/desktop/bb787472.aspx
											Process.Start("OptionalFeatures");
											break;
									}
									return 0;
								});
							Close();
							return;
						}
					}
					break;
				default:
					{
						keyName = @"HKEY_LOCAL_MACHINE\Software\Microsoft\InetStp\Components";
						var netAspRegistered = Registry.GetValue(keyName, "ASPNET45", null);
						if (netAspRegistered == null || (int)netAspRegistered != 1)
						{
							TaskDialog.ShowError("IIS:ns ASP.NET 4.5-funktionalitet är inte aktiverad.",
								"Aktivera \"ASP.NET 4.5\" under \n\nInternet Information Services \n > World Wide Web-tjänster \n   > Programutvecklingsfunktioner\n\nifrån <A HREF=\"OptionalFeatures\">Aktivera eller inaktivera Windows-funktioner</A> i kontrollpanelen.",
								"", "Installation av Pyramid webbtjänst", "",
								(hwnd, msg, wParam, lParam, lpRefData) =>
								{
									switch (msg)
									{
										case (uint)TaskDialog.TaskDialogNativeMethods.TASKDIALOG_NOTIFICATIONS.TDN_HYPERLINK_CLICKED: // http://msdn.microsoft.com/en-us/library/windows/desktop/bb787472.aspx
											Process.Start("OptionalFeatures");
											break;
									}
									return 0;
								});
							Close();
						}

						break;
					}
			}
		}

		/// <summary>
		/// Setting InstallFolderBox.Text raises InstallFolderBox_TextChanged, which reloads
		/// settings if the chosen folder already holds a Web.config.
		/// </summary>
		private void browseFolderButton_Click(object sender, RoutedEventArgs e)
		{
			using (var fd = new System.Windows.Forms.FolderBrowserDialog())
			{
				if (fd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
					InstallFolderBox.Text = fd.SelectedPath;
			}
		}

		private void iisManagerButton_Click(object sender, RoutedEventArgs e)
		{
			Process.Start("inetmgr");
		}

		private void wtsComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Hidden rather than Collapsed keeps the layout space of the host and port grid.
			if ((string)wtsComboBox.SelectedItem == "Extern WTS")
				externalWtsGrid.Visibility = System.Windows.Visibility.Visible;
			else
				externalWtsGrid.Visibility = System.Windows.Visibility.Hidden;
		}

		private void HelpButton_Click(object sender, RoutedEventArgs e)
		{
			TaskDialog.Show("Information", "Webbtjänsten installeras som vald virtuell sökväg under vald webbplats. Installationsfiler kopieras till vald installationsmapp.\r\n\r\nVälj aktuell WTS i rullgardinslistan under WTS-koppling. Lämplig WTS måste på förhand ha installerats i webservice-läge. Finns WTS:n på en annan dator, välj 'Extern WTS' och fyll i datornamn och portnummer.\r\n\r\nFilhämtning måste aktiveras om faktura-pdf:er eller andra filer ska kunna hämtas från WTS.\r\n\r\nTillgång till anropsloggen ges normalt sett endast åt anrop från samma dator. Ska andra datorer ges tillgång till loggen så fyll i dessa adresser.", "Installation av Pyramid webbtjänst");
		}

		private void cancelButton_click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Steps run in a fixed order: event source, application pool, Temp folder rights, unzip,
		/// web.config rewrite, and IIS registration. Early returns inside the try still reset the
		/// cursor in finally.
		/// </summary>
		private void InstallButton_Click(object sender, RoutedEventArgs e)
		{
			if (string.IsNullOrEmpty(InstallFolderBox.Text))
			{
				TaskDialog.ShowError("Ange installationsmapp.", "Installationen kan inte utföras eftersom ingen installationsmapp är vald.", "Installation av Pyramid webbtjänst");
				return;
			}

			// Environment variables are expanded for file work; for example,
			// "%SystemDrive%\inetpub\ws" becomes "C:\inetpub\ws". IIS later receives the
			// unexpanded text.
			var installFolder = System.Environment.ExpandEnvironmentVariables(InstallFolderBox.Text);
			try
			{
				Mouse.OverrideCursor = Cursors.Wait;
				// Make sure web service with COM component can be used.
				if (!EventLog.SourceExists("Pyramid"))
					EventLog.CreateEventSource("Pyramid", "Application");

				// workingApppool replaces the application's pool later only if that pool is not
				// v4.0 integrated.
				string workingApppool;
				if (!TryGetWorkingApplicationPoolName(out workingApppool))
				{
					TaskDialog.ShowError("Det finns ingen programpool med .NET v4.0 och integrerad förvaltat pipelineläge.",
						"Det finns ingen lämplig programpool i IIS:n. Korrigera detta genom att i <A HREF=\"inetmgr\">IIS-hanteraren</A> skapa en programpool med .NET Framework-version v4.0 och integrerad förvaltat pipelineläge.",
						"", "Installation av Pyramid webbtjänst", "",
						(hwnd, msg, wParam, lParam, lpRefData) =>
						{
							switch (msg)
							{
								case (uint)TaskDialog.TaskDialogNativeMethods.TASKDIALOG_NOTIFICATIONS.TDN_HYPERLINK_CLICKED: // http://msdn.microsoft.com/en-us/library/windows/desktop/bb787472.aspx
									Process.Start("inetmgr");
									break;
							}
							return 0;
						});
					return;
				}

				// Make sure the Application Pool identity has access to C:\WINDOWS\Temp.
				// Necessary because we use a COM component to unzip the files directly into the installation folder,
				// and that operation needs to be able to create temporary files.
				var tmpFolder = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"));
				// Reading and writing the folder ACL needs administrative rights; any exception
				// propagates out of the handler after the cursor is reset.
				var tmpFolderSecurity = tmpFolder.GetAccessControl();
				var iisIusrsSid = new SecurityIdentifier("S-1-5-32-568");
				var fileSystemAccessRule = new FileSystemAccessRule(iisIusrsSid, FileSystemRights.ReadData | FileSystemRights.CreateFiles | FileSystemRights.CreateDirectories, AccessControlType.Allow);
				// AddAccessRule merges these rights into any existing allow rule for the same group,
				// so rights it already has on the Temp folder are kept.
				tmpFolderSecurity.AddAccessRule(fileSystemAccessRule);
				tmpFolder.SetAccessControl(tmpFolderSecurity);


				// Lastly: Setup the install folder and file services.
				var setupFolder = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
				var webServiceZipFileName = Path.Combine(setupFolder, "WebService.zip");
				var appDataFolder = Path.Combine(installFolder, "App_Data");
				var webConfig = Path.Combine(installFolder, "web.config");
				if (!File.Exists(webServiceZipFileName))
				{
					TaskDialog.ShowError("Installationsfilen " + Path.GetFileName(webServiceZipFileName) + " saknas.", webServiceZipFileName, "", "Installation av Pyramid webbtjänst");
					return;
				}

				if (!Directory.Exists(installFolder))
					Directory.CreateDirectory(installFolder);

				// The WebService.zip file is simply unzipped to the install folder.
				// Use the native Windows Shell.Application com class to unzip.
				var unzipOk = true;
				// Passing true makes the ProgID lookup throw if Shell.Application is not
				// registered.
				var shellApplicationType = Type.GetTypeFromProgID("Shell.Application", true);
				dynamic shell = Activator.CreateInstance(shellApplicationType);
				dynamic zipdir = null;
				try
				{
					// NameSpace opens the zip as a shell folder. If that fails, the dialog blocks
					// until the user has copied the files by hand, and the rest of the
					// installation then continues without unzipping.
					zipdir = shell.NameSpace(webServiceZipFileName);
				}
				catch(COMException ex)
				{
					TaskDialog.ShowError("Windows zip-hantering är skadad.", "Kopiera på egen hand filerna i '" + webServiceZipFileName + "' till '" + installFolder + "' och klicka sedan på OK för att låta installationen fortsätta.", ex.Message + "\n\n" + TaskDialog.GetDescription(ex), "Installation av Pyramid webbtjänst");
					unzipOk = false;
				}
				if (unzipOk)
				{
					dynamic installDir = shell.NameSpace(installFolder);
					// The count of top-level windows before the copy is the baseline used to
					// notice a progress window opened by the shell.
					windowCount = 0;
					EnumChildWindows(System.IntPtr.Zero, (hWnd, lParam) =>
					{
						windowCount++;
						return true;
					}, 0);
					var startWindowCount = windowCount;

					// The copy may still be running when CopyHere returns, which is why the loop
					// below waits.
					installDir.CopyHere(zipdir.Items(), 16);

					// Wait for Windows unzip operation to copy files. Not pretty, but works.
					var stopwatch = new Stopwatch();
					stopwatch.Start();
					// Every 100 ms the loop pumps messages and recounts windows. It stops once the
					// count is back at baseline after at least 1 s, and gives up at 10 s. For
					// example, if a progress window appears at 0.2 s and closes at 3 s, the loop
					// exits at about 3 s; if none appears, it exits at about 1 s.
					do
					{
						System.Threading.Thread.Sleep(100);
						System.Windows.Forms.Application.DoEvents();
						windowCount = 0;
						EnumChildWindows(System.IntPtr.Zero, (hWnd, lParam) => { windowCount++; return true; }, 0);
						if (windowCount == startWindowCount && stopwatch.ElapsedMilliseconds >= 1000)
							break;
					} while (stopwatch.ElapsedMilliseconds < 10000);
					stopwatch.Stop();
					// A count still above baseline after 10 s means the copy may be unfinished, so
					// the user confirms before web.config is read.
					if (windowCount != startWindowCount)
						MessageBox.Show("Klicka OK om filkopieringen är klar för att slutföra installationen.", "Installation av Pyramid webbtjänst");
				}

				if (!Directory.Exists(appDataFolder))
					Directory.CreateDirectory(appDataFolder);

				// Enable write access to the config file and rewrite.
				new FileInfo(webConfig).IsReadOnly = false;
				var doc = new XmlDocument();
				doc.Load(webConfig);
				// These setting nodes must exist in web.config; a missing node gives null, and the
				// later InnerText assignment then throws.
				var wtsHost = (XmlElement)doc.SelectSingleNode("/configuration/applicationSettings/Pyramid.Properties.Settings/setting[@name='WtsHostNameOrAddress']/value");
				var wtsPort = (XmlElement)doc.SelectSingleNode("/configuration/applicationSettings/Pyramid.Properties.Settings/setting[@name='WtsPort']/value");
				if ((string)wtsComboBox.SelectedItem == "Extern WTS")
				{
					wtsHost.InnerText = WtsHostBox.Text;
					wtsPort.InnerText = WtsPortBox.Text;
				}
				else
				{
					wtsHost.InnerText = "localhost";
					// Items in wtsComboBox have format "ServiceName - port 2000";
					var comboBoxValue = (string)wtsComboBox.SelectedItem;
					// Port parsing example: for "Wts1 - port 2000", LastIndexOf("port") finds the
					// 'p', and adding 5 skips "port ", leaving "2000".
					wtsPort.InnerText = comboBoxValue.Substring(comboBoxValue.LastIndexOf("port") + 5);
				}

				var allowFileTransfer = (XmlElement)doc.SelectSingleNode("/configuration/applicationSettings/Pyramid.Properties.Settings/setting[@name='AllowFileTransfer']/value");
				// This writes "True" or "False"; GetSettings compares in lower case, so both
				// values round-trip.
				allowFileTransfer.InnerText = activateFileTransferCheckBox.IsChecked.Value.ToString();

				var allowedAdressesForAccessToLog = (XmlElement)doc.SelectSingleNode("/configuration/applicationSettings/Pyramid.Properties.Settings/setting[@name='AllowAccessToLog']/value");
				var adresses = new StringCollection();
				// Lines are split on CRLF and empty lines are dropped; for example,
				// "\r\nhost1\r\n" yields just "host1".
				adresses.AddRange(accessToLogBox.Text.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries));
				// http://stackoverflow.com/questions/5636190/xmlserializing-a-stringcollection
				var ws = new XmlWriterSettings { OmitXmlDeclaration = true };
				using (var sw = new StringWriter())
				using (var writer = XmlWriter.Create(sw, ws))
				{
					// Mapping the empty prefix to the empty namespace keeps xmlns attributes off
					// the root element. Together with the omitted declaration, this gives a
					// fragment such as <ArrayOfString><string>host1</string></ArrayOfString> that
					// is valid as InnerXml.
					var xsn = new XmlSerializerNamespaces();
					xsn.Add(String.Empty, String.Empty);
					var xs = new XmlSerializer(typeof(StringCollection));
					xs.Serialize(writer, adresses, xsn);
					writer.Flush();
					// Replace plain text with serialized XML.
					// Getting double quotes in place is tricky: http://stackoverflow.com/questions/14498959/standard-way-to-escape-strings-for-xml-serialization-deserialization
					allowedAdressesForAccessToLog.InnerXml = sw.ToString();
				}

				doc.Save(webConfig);

				using (var serverManager = new ServerManager())
				{
					// The site is looked up by index, which relies on the combo box order matching
					// serverManager.Sites.
					var site = serverManager.Sites[SiteComboBox.SelectedIndex];
					// A null result means no application exists at this path yet, so one is
					// created; otherwise only its root virtual directory is repointed.
					var application = site.Applications[ApplicationComboBox.Text];
					if (application == null)
					{
						application = site.Applications.Add(ApplicationComboBox.Text, InstallFolderBox.Text);
					}
					else
					{
						application.VirtualDirectories["/"].PhysicalPath = InstallFolderBox.Text;
					}
					var appPool = application.ApplicationPoolName;
					// The existing pool is kept only if it is v4.0 with an integrated pipeline;
					// otherwise the pool found earlier is assigned.
					if (string.IsNullOrEmpty(appPool) || serverManager.ApplicationPools[appPool].ManagedRuntimeVersion != "v4.0" || serverManager.ApplicationPools[appPool].ManagedPipelineMode != ManagedPipelineMode.Integrated)
						application.ApplicationPoolName = workingApppool;

					// https://forums.asp.net/t/1656013.aspx?Cannot+retrieve+the+property+of+system+webServer+httpErrors__owa30_+workerName+siteName+siteApplication+and+test+17+aspx
					Configuration config = serverManager.GetApplicationHostConfiguration();
					// The location path is the site name followed by the application path; for
					// example, "Default Web Site" plus "/app" gives "Default Web Site/app".
					// Allowing override lets the application's own web.config set httpErrors.
					ConfigurationSection httpErrorsSection = config.GetSection("system.webServer/httpErrors", SiteComboBox.SelectedItem + ApplicationComboBox.Text);
					httpErrorsSection.OverrideMode = OverrideMode.Allow; 
					// No IIS change made above takes effect until this commit.
					serverManager.CommitChanges();
				}
			}
			finally
			{
				Mouse.OverrideCursor = null;
			}
 
			// Open website in browser.
			var siteUri = GetBaseUrl(SiteComboBox.SelectedIndex) + ApplicationComboBox.Text;
			// The call returns true when the check box is ticked, and the site then opens in the
			// default browser.
			if (TaskDialog.ShowWithCheckBox("Installationen utförd.", "Webbtjänsten installerades under adressen " + siteUri, "Installation av Pyramid webbtjänst", "Öppna webbtjänsten i en webbläsare."))
				Process.Start(siteUri);
			Close();
		}

		/// <summary>
		/// Get the correct http of https URI for the web site and application.
		/// Selected webb site might have multiple bindings (http or https).
		/// </summary>
		private string GetBaseUrl(int siteIndex)
		{
			using (var serverManager = new ServerManager())
			{
				var site = serverManager.Sites[siteIndex];
				var protocol = "http"; // Default

				foreach (var binding in site.Bindings)
				{
					// Skip bindings that are not HTTP/HTTPS.
					protocol = binding.Protocol.ToLower();
					if (protocol != "http" && protocol != "https")
						continue; // Fetch next binding

					// Retrieve the binding information and split it by :
					var info = binding.BindingInformation.Split(':');
					var ip = info[0];
					var port = info[1];
					var host = info[2];

					// Do we have a hostname?
					if ((host == "") && (ip == "*"))
					{
						// No host name and a * Ip - use localhost.
						host = "localhost";
					}

					var result = protocol + "://" + (host != "" ? host : ip);

					// Append port if needed
					if ((protocol == "http" && port != "80") ||
						(protocol == "https" && port != "443"))
					{
						result += ":" + port;
					}

					return result;
				}
			} // using serverManager 

			// No HTTP/HTTPS binding found
			throw new Exception("Ingen http- eller https-bindning definierad för vald webbplats. Kan därför inte bestämma någon URL för webbplatsen.");
		}

		/// <summary>
		/// Iterate IIS application pools to find one with .NET v4.0 and integrated pipeline mode.
		/// </summary>
		private bool TryGetWorkingApplicationPoolName(out string poolName)
		{
			// If this method returns false we due to certain web server features need
			// to create a new app pool.
			using (var manager = new ServerManager())
			{
				// The first pool in collection order that is v4.0 with an integrated pipeline is
				// returned.
				foreach (var appPool in manager.ApplicationPools)
				{
					if (appPool.ManagedRuntimeVersion == "v4.0" && appPool.ManagedPipelineMode == ManagedPipelineMode.Integrated)
					{
						poolName = appPool.Name;
						return true;
					}
				}
			}

			// Only on IIS 7 does the method try to register ASP.NET 4 with aspnet_regiis and then
			// scan the pools again; for other versions it returns false at once.
			if (((App)Application.Current).IisVersion == 7)
			{
				// Register .NET 4.0 web services with IIS.
				string exeFile;
				string args;
				using (var dotNet4RegisterWithIisProcess = new Process())
				{
					// GetRuntimeDirectory is the folder of the running CLR, so the tool used
					// matches the framework this setup runs on.
					exeFile = Path.Combine(System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory(), "aspnet_regiis");
					args = "-iru";
					dotNet4RegisterWithIisProcess.StartInfo.FileName = exeFile;
					dotNet4RegisterWithIisProcess.StartInfo.Arguments = args;
					// Redirecting output requires UseShellExecute to be false; the output is read
					// only after exit, and only on failure.
					dotNet4RegisterWithIisProcess.StartInfo.UseShellExecute = false;
					dotNet4RegisterWithIisProcess.StartInfo.RedirectStandardOutput = true;
					dotNet4RegisterWithIisProcess.StartInfo.RedirectStandardError = true;
					dotNet4RegisterWithIisProcess.StartInfo.CreateNoWindow = true;
					dotNet4RegisterWithIisProcess.Start();
					dotNet4RegisterWithIisProcess.WaitForExit();
					if (dotNet4RegisterWithIisProcess.ExitCode != 0)
					{
						TaskDialog.ShowError("Fel vid registrering av ASP.NET 4.", exeFile + " " + args + "\nreturnerade felkod " + dotNet4RegisterWithIisProcess.ExitCode + ".", dotNet4RegisterWithIisProcess.StandardOutput.ReadToEnd() + "\n\n" + dotNet4RegisterWithIisProcess.StandardError.ReadToEnd(), "Installation av Pyramid webbtjänst");
						poolName = null;
						return false;
					}
				} // using dotNet4RegisterWithIisProcess

				// Try again to find a working app pool.
				using (var manager = new ServerManager())
				{
					foreach (var appPool in manager.ApplicationPools)
					{
						if (appPool.ManagedRuntimeVersion == "v4.0" && appPool.ManagedPipelineMode == ManagedPipelineMode.Integrated)
						{
							poolName = appPool.Name;
							return true;
						}
					}
				} // using manager
			}

			// Reached when no suitable pool exists, including after a successful registration that
			// still produced none.
			poolName = null;
			return false;
		}

		/// <summary>
		/// With IntPtr.Zero as parent, this enumerates top-level windows. The callback runs during
		/// the call and returns true to keep enumerating.
		/// </summary>
		[DllImport("user32.dll")]
		static extern int EnumChildWindows(IntPtr hWndParent, WindowEnumDelegate lpEnumFunc, int lParam);
		private delegate bool WindowEnumDelegate(IntPtr hWnd, int lParam);

		/// <summary>
		/// Reads the WTS host and port, the file transfer flag and the log access list from
		/// web.config into the controls, reversing what InstallButton_Click writes.
		/// </summary>
		private void GetSettings(string webConfig)
		{
			var doc = new XmlDocument();
			doc.Load(webConfig);
			var wtsHost = (XmlElement)doc.SelectSingleNode("/configuration/applicationSettings/Pyramid.Properties.Settings/setting[@name='WtsHostNameOrAddress']/value");
			var wtsPort = (XmlElement)doc.SelectSingleNode("/configuration/applicationSettings/Pyramid.Properties.Settings/setting[@name='WtsPort']/value");
			var foundWts = false;
			// Only a localhost host is matched against local WTS items, by port. For example, with
			// port 2001 and the items "A - port 2000", "B - port 2001" and "Extern WTS", index 1
			// is selected.
			if (wtsHost.InnerText == "localhost")
			{
				for (var i = 0; i < wtsComboBox.Items.Count - 1; i++) // WtsComboBox contains one dummy last element, "Extern WTS", to skip.
				{
					// Items in wtsComboBox have format "ServiceName - port 2000";
					var comboBoxValue = (string)wtsComboBox.Items[i];
					if (wtsPort.InnerText == comboBoxValue.Substring(comboBoxValue.LastIndexOf("port") + 5))
					{
						wtsComboBox.SelectedIndex = i;
						foundWts = true;
						break;
					}
				}
			}
			// Any unmatched case, including localhost with an unknown port, falls back to "Extern
			// WTS" with the raw host and port shown in the boxes.
			if(!foundWts)
			{
				wtsComboBox.SelectedItem = "Extern WTS";
				WtsHostBox.Text = wtsHost.InnerText;
				WtsPortBox.Text = wtsPort.InnerText;
			}
			var allowFileTransfer = (XmlElement)doc.SelectSingleNode("/configuration/applicationSettings/Pyramid.Properties.Settings/setting[@name='AllowFileTransfer']/value");
			// A missing node leaves the box unchecked, and the comparison ignores case.
			activateFileTransferCheckBox.IsChecked = allowFileTransfer != null && allowFileTransfer.InnerText.ToLower() == "true";

			var allowedAdressesForAccessToLog = (XmlElement)doc.SelectSingleNode("/configuration/applicationSettings/Pyramid.Properties.Settings/setting[@name='AllowAccessToLog']/value");
			// The InnerXml is the serialized string collection written at install time. The box is
			// cleared and each entry is added with a trailing CRLF, so splitting with
			// RemoveEmptyEntries restores the same list.
			using (var sr = new StringReader(allowedAdressesForAccessToLog.InnerXml))
			{
				var serializer = new XmlSerializer(typeof(StringCollection));
				accessToLogBox.Text = "";
				foreach (var s in (StringCollection)serializer.Deserialize(sr))
					accessToLogBox.Text += s + "\r\n";
			}
		}

		/// <summary>
		/// Rebuilds the application list for the newly selected site while keeping the path the
		/// user had typed or selected.
		/// </summary>
		private void SiteComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			using (var serverManager = new ServerManager())
			{
				var site = serverManager.Sites[SiteComboBox.SelectedIndex];
				var selectedApp = ApplicationComboBox.Text ?? (string)ApplicationComboBox.SelectedItem;
				ApplicationComboBox.Items.Clear();
				foreach (var application in site.Applications)
				{
					ApplicationComboBox.Items.Add(application.Path);
				}

				// Restore previous selection on the new web site, if any.                
				if (ApplicationComboBox.Items.Contains(selectedApp))
					ApplicationComboBox.SelectedItem = selectedApp;
				else
					ApplicationComboBox.Text = selectedApp;
			}
		}

		private void ApplicationComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// SelectedItem is null when the typed text matches no listed application, and the
			// install folder is then cleared.
			var appPath = (string)ApplicationComboBox.SelectedItem;
			if (appPath == null)
			{
				InstallFolderBox.Text = "";
				return;
			}
			using (var serverManager = new ServerManager())
			{
				var site = serverManager.Sites[SiteComboBox.SelectedIndex];
				// The folder shown is the physical path of the application's root virtual
				// directory; setting it raises TextChanged, which loads that folder's Web.config.
				var physPath = site.Applications[appPath].VirtualDirectories["/"].PhysicalPath;
				InstallFolderBox.Text = physPath;
			}
		}

		private void InstallFolderBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Controls keep their current values when the new folder has no Web.config.
			var webConfig = System.IO.Path.Combine(System.Environment.ExpandEnvironmentVariables(InstallFolderBox.Text), "Web.config");
			if (File.Exists(webConfig))
				GetSettings(webConfig);
		}
	}
}
