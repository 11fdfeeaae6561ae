/*
 * Runs as a command-line helper for an installer, with the first argument choosing between an
 * Install and an Uninstall path. Install writes three embedded resources beside the target path
 * given in args[2]. It then runs the extracted CheckUnit.exe on them, registers the file named by
 * args[3] with regsvr32, and puts the resulting assembly in the cache through GACInstall. It also
 * prunes older registry keys, and a finally block always deletes the temporary files. Uninstall
 * unregisters the DLL, removes the assembly and settings files, and then deletes registry keys
 * from the bottom up while they are empty. Any exception that reaches Main is shown in a message
 * box and gives exit code 1.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Resources;
using System.Reflection;
using System.IO;

using System.Diagnostics;
using Microsoft.Win32;

using System.Runtime.CompilerServices;

namespace OSMInstaller
{
	/// <summary>
	/// The form is only a host for the static Main, which never creates or shows it and talks to
	/// the user only through MessageBox.
	/// </summary>
	public class MainClass : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;

		public MainClass()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Releases the designer container, when there is one, only on an explicit dispose, and
		/// then lets the base form release its own handle.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Sets only the size and title of a form that the program never displays.
		/// </summary>
		private void InitializeComponent()
		{
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(292, 266);
			this.Name = "MainClass";
			this.Text = "Form1";

		}
		#endregion

		/// <summary>
		/// Windows Forms UI, including the MessageBox calls below, expects a single-threaded
		/// apartment.
		/// </summary>
		[STAThread]
		static int Main(string[] args)
		{ 
			// With no arguments, args[0] throws, and this catch reports it and returns 1. An
			// unrecognised mode matches no case and returns 0 without doing anything.
			try
			{
				switch ( args[0] )
				{
					case "Install":
                        // Install uses args[1] as a comma-separated list of folders and args[2] as
                        // a temporary DLL path whose folder also receives the other extracted
                        // files. It also uses args[3] and args[4] as output paths for CheckUnit.
                        try
                        {
                            // The product key under InstalledProducts is created or opened here.
                            // It is disposed in the finally even if setting values fails.
                            OBDELIXRegistry regKey = OBDELIXRegistry.LocalMachine.CreateKey("SOFTWARE\\Add-in Express\\InstalledProducts\\Outlook Security Manager 2009\\.NET");
                            try
                            {
                                if (regKey.CurrentKey != null)
                                {
                                    regKey.CurrentKey.SetValue("VS2005", 1);
                                    regKey.CurrentKey.SetValue("Version", Assembly.GetExecutingAssembly().GetName().Version.ToString(3) + " .NET");
                                }
                            }
                            finally
                            {
                                if (regKey != null)
                                    regKey.Dispose();
                            }

							//create settings folders
                            foreach (string settingsFolder in args[1].Split(new char[] { ',' }))
							{
								// Splitting "C:\a,,C:\b" gives an empty middle entry, which is
								// skipped here.
								if (settingsFolder != string.Empty)
								{
									if (!Directory.Exists(settingsFolder))
										Directory.CreateDirectory(settingsFolder);

									// Checking again after CreateDirectory turns a silent failure
									// into an explicit error that names the folder.
									if (!Directory.Exists(settingsFolder))
										throw new ApplicationException("Can't create the '" + settingsFolder + "' directory.");
								}
							}

							//write osm file
							FileStream fileStream = null;
							ResourceManager rm = new ResourceManager("OSMInstaller.osmnet", Assembly.GetExecutingAssembly());
							// If the resource is missing, the cast gives null and bytes.Length
							// throws, which ends the whole Install with exit code 1.
							byte[] bytes = (byte[]) rm.GetObject("osm");
							try
							{
								// FileMode.Create overwrites any file left from an earlier run.
								fileStream = new FileStream(Path.Combine(Path.GetDirectoryName(args[2]), "SecurityManager.2005.crypt"), FileMode.Create); 
								fileStream.Write(bytes, 0, bytes.Length);
							}
							finally
							{
								if (fileStream != null)
									fileStream.Close();
							}

							//write dll file
							fileStream = null;
							rm = new ResourceManager("OSMInstaller.secmandll", Assembly.GetExecutingAssembly());
							bytes = (byte[]) rm.GetObject("secman");
							try
							{
								fileStream = new FileStream(args[2], FileMode.Create); 
								fileStream.Write(bytes, 0, bytes.Length);
							}
							finally
							{
								if (fileStream != null)
									fileStream.Close();
							}
							
							rm = new ResourceManager("OSMInstaller.chkunitexe", Assembly.GetExecutingAssembly());
							bytes = (byte[]) rm.GetObject("chkunit");
							try
							{
								fileStream = new FileStream(Path.Combine(Path.GetDirectoryName(args[2]), "CheckUnit.exe"), FileMode.Create); 
								fileStream.Write(bytes, 0, bytes.Length);
							}
							finally
							{
								if (fileStream != null)
									fileStream.Close();
							}

							// CheckUnit.exe must exist before it is launched by path in the steps
							// below.
							if (!File.Exists(Path.Combine(Path.GetDirectoryName(args[2]), "CheckUnit.exe")))
								throw new ApplicationException("The CheckUnit.exe file is not found.");

							//fix osm file - first time
							Process process = null;
							if (File.Exists(args[2]))
							{
								try 
								{
									process = new Process();
									process.StartInfo.FileName = Path.Combine(Path.GetDirectoryName(args[2]), "CheckUnit.exe");
									process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
									// CheckUnit is run once per output. This first pass reads
									// args[2] and writes to args[3], and the next pass targets
									// args[4]. Each pass is awaited before the next begins.
									process.StartInfo.Arguments = "\"" + args[2] + "\" \"" + args[3] + "\"";
									process.Start();
									// The exit code is never read, so the File.Exists checks that
									// follow are the only test of whether CheckUnit succeeded.
									process.WaitForExit();
								}
								finally
								{
									if (process != null)
									{
										process.Close();
										process.Dispose();
									}
								}

								//fix osm file - second time
								process = null;
								try 
								{
									process = new Process();
									process.StartInfo.FileName = Path.Combine(Path.GetDirectoryName(args[2]), "CheckUnit.exe");
									process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
									process.StartInfo.Arguments = "\"" + args[2] + "\" \"" + args[4] + "\"";
									process.Start();
									process.WaitForExit();
								}
								finally
								{
									if (process != null)
									{
										process.Close();
										process.Dispose();
									}
								}

								// Registration runs only if the first CheckUnit pass produced
								// args[3]; otherwise Install stops with an error.
								if (File.Exists(args[3]))
								{
									//register the dll
									process = null;
									try
									{
										process = new Process();
										process.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "regsvr32.exe");
										process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
										// /s keeps regsvr32 silent, so a failed registration shows
										// no dialog and is not detected here.
										process.StartInfo.Arguments = "/s \"" + args[3] + "\"";
										process.Start();
										process.WaitForExit();
									}
									finally
									{
										if (process != null)
										{
											process.Close();
											process.Dispose();
										}
									}
								}
								else
									throw new ApplicationException("The secman.dll file is not found in the 'Common Files' folder.");
							}
							else
								throw new ApplicationException("The secman.crypt file is not found.");

							string strFile = Path.Combine(Path.GetDirectoryName(args[2]), "SecurityManager.2005.crypt");
							if (File.Exists(strFile))
							{
								//fix osm file
								process = null;
								try 
								{
									process = new Process();
									process.StartInfo.FileName = Path.Combine(Path.GetDirectoryName(args[2]), "CheckUnit.exe");
									process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
									// The crypt file is converted into SecurityManager.2005.dll in
									// the same folder, which the next step installs.
									process.StartInfo.Arguments = "\"" + strFile + "\" \"" + Path.Combine(Path.GetDirectoryName(strFile), "SecurityManager.2005.dll") + "\"";
									process.Start();
									process.WaitForExit();
								}
								finally
								{
									if (process != null)
									{
										process.Close();
										process.Dispose();
									}
								}
							}
							else
								throw new ApplicationException("The SecurityManager.2005.crypt file is not found.");

							strFile = Path.Combine(Path.GetDirectoryName(args[2]), "SecurityManager.2005.dll");
							if (File.Exists(strFile))
							{
                                // The same path is passed as both arguments.
                                GACInstall.AddAssemblyToCache(strFile, strFile);
                            }
							else
								throw new ApplicationException("The SecurityManager.2005.dll file is not found.");
							
							// blnCanRemove turns false where something is left under a key, and its
							// parent then stays. Each level is removed only while the level below
							// it is empty.
							bool blnCanRemove = true;
							// This prunes the key of the product line without the 2009 suffix:
							// first its ".NET" subkey, then the key itself, then the vendor tree
							// under SOFTWARE.
							OBDELIXRegistry regKey1 = OBDELIXRegistry.LocalMachine.OpenKey("SOFTWARE\\Add-in Express\\InstalledProducts\\Outlook Security Manager", true);
							try
							{
								if (regKey1.CurrentKey != null)
								{
									regKey1.CurrentKey.DeleteSubKey(".NET", false);
									if (regKey1.CurrentKey.SubKeyCount > 0)
										blnCanRemove = false;
								}
							}
							finally
							{
								if (regKey1 != null)
									regKey1.Dispose();
							}
                            
							if (blnCanRemove)
							{
								regKey1 = OBDELIXRegistry.LocalMachine.OpenKey("SOFTWARE\\Add-in Express\\InstalledProducts", true);
								try
								{
									if (regKey1.CurrentKey != null)
									{
										regKey1.CurrentKey.DeleteSubKey("Outlook Security Manager", false);
										if (regKey1.CurrentKey.SubKeyCount > 0)
											blnCanRemove = false;
									}
								}
								finally
								{
									if (regKey1 != null)
										regKey1.Dispose();
								}

								if (blnCanRemove)
								{
									regKey1 = OBDELIXRegistry.LocalMachine.OpenKey("SOFTWARE", true);
									try
									{
										if (regKey1.CurrentKey != null)
										{
											try 
											{
												// Errors from removing the vendor tree are ignored,
												// so a failed cleanup does not fail the install.
												regKey1.CurrentKey.DeleteSubKeyTree("Add-in Express");
											}	
											catch {}
										}
									}
									finally
									{
										if (regKey1 != null)
											regKey1.Dispose();
									}
								}
							}

							//check if PelriRia products remain
							blnCanRemove = true;
							regKey1 = OBDELIXRegistry.CurrentUser.OpenKey("SOFTWARE\\PelriRia", false);
							try
							{
								// The rest of this block runs only when the per-user key exists.
								blnCanRemove = (regKey1.CurrentKey != null);
							}
							finally
							{
								if (regKey1 != null)
									regKey1.Dispose();
							}
							if (blnCanRemove)
							{
								bool blnVCL = false;
								bool blnAX = false;

								// The key examined here may already have been deleted just above.
								// Then both flags stay false and the per-user key is removed.
								regKey1 = OBDELIXRegistry.LocalMachine.OpenKey("SOFTWARE\\Add-in Express\\InstalledProducts\\Outlook Security Manager\\VCL", false);
								try
								{
									blnVCL = (regKey1.CurrentKey != null);
								}
								finally
								{
									if (regKey1 != null)
										regKey1.Dispose();
								}
							
								regKey1 = OBDELIXRegistry.LocalMachine.OpenKey("SOFTWARE\\Add-in Express\\InstalledProducts\\Outlook Security Manager\\ActiveX", false);
								try
								{
									blnAX = (regKey1.CurrentKey != null);
								}
								finally
								{
									if (regKey1 != null)
										regKey1.Dispose();
								}

								if (!blnVCL && !blnAX)
								{
									//PelriRia products no longer exist - remove the PelriRia key
									regKey1 = OBDELIXRegistry.CurrentUser.OpenKey("SOFTWARE", true);
									try
									{
										if (regKey1.CurrentKey != null)
										{
											try 
											{
												regKey1.CurrentKey.DeleteSubKeyTree("PelriRia");
											}	
											catch {}
										}
									}
									finally
									{
										if (regKey1 != null)
											regKey1.Dispose();
									}
								}
							}
						}
						finally
						{
							//deal with temporary files
							if (File.Exists(Path.Combine(Path.GetDirectoryName(args[2]), "SecurityManager.2005.crypt")))
								File.Delete(Path.Combine(Path.GetDirectoryName(args[2]), "SecurityManager.2005.crypt"));
							// args[2] is also removed, so the DLL written from the resource is
							// only ever a temporary input to CheckUnit. These deletions run even
							// when Install failed partway.
							if (File.Exists(args[2]))
								File.Delete(args[2]);
							if (File.Exists(Path.Combine(Path.GetDirectoryName(args[2]), "CheckUnit.exe")))
								File.Delete(Path.Combine(Path.GetDirectoryName(args[2]), "CheckUnit.exe"));
						}
						break;
 					case "Uninstall":
						try
						{
							// Uninstall uses args[2] as the registered DLL, args[3] as the
							// assembly to remove, and args[1] as a semicolon-separated list of
							// settings files.
							Process process = null;
							bool blnCanRemove = true;
							bool blnOtherVersion = false;

							try
							{
								// If other subkeys remain here after ".NET" is removed, another
								// edition still uses the shared DLL. blnCanRemove then becomes
								// false, and unregistration and the key cleanup below are skipped.
								OBDELIXRegistry regKey = OBDELIXRegistry.LocalMachine.OpenKey(@"SOFTWARE\Add-in Express\InstalledProducts\Outlook Security Manager 2009\", true);
								try
								{
									if (regKey.CurrentKey != null)
									{
										regKey.CurrentKey.DeleteSubKey(".NET", false);
										if (regKey.CurrentKey.SubKeyCount > 0)
											blnCanRemove = false;
									}
								}
								finally
								{
									if (regKey != null)
										regKey.Dispose();
								}
							}
							catch {}

							if (blnCanRemove)
							{
								try 
								{
									// Subkeys under the 2007 product key set blnOtherVersion,
									// which blocks only unregistration and folder removal, not the
									// registry cleanup further down.
									OBDELIXRegistry regKey = OBDELIXRegistry.LocalMachine.OpenKey(@"SOFTWARE\Add-in Express\InstalledProducts\Outlook Security Manager 2007\", true);
									try
									{
										if ((regKey.CurrentKey != null) && (regKey.CurrentKey.SubKeyCount > 0))
											blnOtherVersion = true;
									}
									finally
									{
										if (regKey != null)
											regKey.Dispose();
									}
								}
								catch {}
							}

							if (blnCanRemove && !blnOtherVersion && File.Exists(args[2]))
							{
								try 
								{
									// Opening for write access fails while another process holds
									// the file, and that failure aborts Uninstall before anything
									// is unregistered.
									FileStream fs = File.Open(args[2], FileMode.Open, FileAccess.Write, FileShare.Write);
									fs.Close();
								}
									//Unable to check if the file is in use.
								catch(Exception ex) 
								{
									// This wrapper is the one error that escapes Uninstall. The
									// catch near the end rethrows its message so Main reports it
									// and returns 1.
									throw new AccessDenideException(ex);
								}

								process = null;
								try 
								{
									process = new Process();
									process.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "regsvr32.exe");
									process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
									process.StartInfo.Arguments = @"/s /u """ + args[2] + @"""";
									process.Start();
									// Once unregistration has finished, the shared folder under
									// Common Files is deleted recursively. Failures in this step
									// are shown to the user but do not stop the remaining cleanup.
									process.WaitForExit();

									//try to delete the "C:\Program Files\Common Files\Outlook Security Manager" folder
									if (Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), "Outlook Security Manager")))
										Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), "Outlook Security Manager"), true);
								}
								catch(Exception ex) 
								{
									MessageBox.Show(ex.Message, ex.Source, MessageBoxButtons.OK, MessageBoxIcon.Error);
								}
								finally
								{
									if (process != null)
									{
										process.Close();
										process.Dispose();
									}
								}
							}

							//uninstall the assembly
							try
							{
								// The assembly is removed whether or not the DLL was unregistered.
								// An error is shown but does not stop the steps that follow.
								Uninstall.AssemblyUninstall(args[3]);
							}
							catch(Exception ex) 
							{
								MessageBox.Show(ex.Message, ex.Source, MessageBoxButtons.OK, MessageBoxIcon.Error);
							}

							//delete settings files
							// The separator is ';' here, while Install splits its folder list on
							// ','.
							foreach(string settingsFile in args[1].Split(new char[]{';'}))
							{
                                // Missing files are skipped, and delete errors are ignored.
                                if (File.Exists(settingsFile))
									try { File.Delete(settingsFile); } catch {}
							}

							if (blnCanRemove)
							{
								//remove the registry key "HKLM\SOFTWARE\Add-in Express\InstalledProducts\Outlook Security Manager 2009"
								try 
								{
									// Deletes the 2009 key, and the vendor tree under
									// HKLM\SOFTWARE only if InstalledProducts has nothing left in
									// it.
									OBDELIXRegistry regKey = OBDELIXRegistry.LocalMachine.OpenKey("SOFTWARE\\Add-in Express\\InstalledProducts\\", true);
									try
									{
										if (regKey.CurrentKey != null)
										{
											regKey.CurrentKey.DeleteSubKey("Outlook Security Manager 2009", false);
											if (regKey.CurrentKey.SubKeyCount > 0)
												blnCanRemove = false;
										}
									}
									finally
									{
										if (regKey != null)
											regKey.Dispose();
									}
									if (blnCanRemove)
									{
										regKey = OBDELIXRegistry.LocalMachine.OpenKey("SOFTWARE", true);
										try
										{
											if (regKey.CurrentKey != null)
											{
												try 
												{
													regKey.CurrentKey.DeleteSubKeyTree("Add-in Express");
												}	
												catch {}
											}
										}
										finally
										{
											if (regKey != null)
												regKey.Dispose();
										}
									}
								
									//remove the registry key "HKCU\SOFTWARE\Add-in Express\Outlook Security Manager 2009"
									blnCanRemove = true;
									regKey = OBDELIXRegistry.CurrentUser.OpenKey("SOFTWARE\\Add-in Express", true);
									try
									{
										if (regKey.CurrentKey != null)
										{
											regKey.CurrentKey.DeleteSubKey("Outlook Security Manager 2009", false);
											if (regKey.CurrentKey.SubKeyCount > 0)
												blnCanRemove = false;
										}
									}
									finally
									{
										if (regKey != null)
											regKey.Dispose();
									}
									if (blnCanRemove)
									{
										//remove the registry key "HKCU\SOFTWARE\Add-in Express"
										regKey = OBDELIXRegistry.CurrentUser.OpenKey("SOFTWARE", true);
										try
										{
											// This removes the per-user vendor key
											// non-recursively, and only after it has been found to
											// have no subkeys.
											if (regKey.CurrentKey != null)
												regKey.CurrentKey.DeleteSubKey("Add-in Express", false);
										}
										finally
										{
											if (regKey != null)
												regKey.Dispose();
										}
									}
								}
								catch {}
							}
						}
						catch(AccessDenideException nEx)
						{
							// Every exception other than this one is swallowed by the empty catch
							// that follows, so Uninstall otherwise returns 0.
							throw new ApplicationException(nEx.AppException.Message);
						}
						catch {}
						break;
				}
			}
			catch(Exception ex)
			{
				// Both modes end here on error. The message box shows the exception's source as
				// its title, and exit code 1 tells the calling installer that the step failed.
				MessageBox.Show(ex.Message, ex.Source, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return 1;
			}
			return 0;
		}
	}
}
