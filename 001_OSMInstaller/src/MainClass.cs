/*
 * Runs as a command-line helper: Main reads a verb from args[0] and performs an install or an
 * uninstall, while the form class holds only designer setup. Install records a product key in HKLM
 * and creates the folders in args[1]. It then writes three embedded resources next to args[2],
 * runs CheckUnit.exe on pairs of paths, registers the DLL at args[3] with regsvr32, adds
 * SecurityManager.dll to the assembly cache and prunes older registry keys. Uninstall unregisters
 * the DLL, removes assemblies, deletes listed files and prunes registry keys from the bottom up.
 * Any exception reaching the outer handler is shown and gives exit code 1; otherwise the exit code
 * is 0.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Resources;

namespace OSMInstaller
{
	/// <summary>
	/// Summary description for MainClass.
	/// </summary>
	public class MainClass : System.Windows.Forms.Form
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public MainClass()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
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
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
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
		/// The main entry point for the application.
		/// </summary>
	    [STAThread]
		static int Main(string[] args)
		{
			// A missing argument makes args[n] throw IndexOutOfRangeException, which lands in the
			// outer catch and returns 1. A verb other than Install or Uninstall falls through the
			// switch and returns 0 without doing anything.
			try
			{
				switch(args[0])
				{
					case "Install":
					{
						// The finally block below removes the temporary files even when a step
						// throws, and the exception then still reaches the outer handler.
						try
						{
							using (OBDELIXRegistry productKey = OBDELIXRegistry.LocalMachine.CreateKey("SOFTWARE\\ObroVik\\InstalledProducts\\Outlook Security Manager 2009\\.NET"))
							{
								if (productKey.CurrentKey != null)
								{
									productKey.CurrentKey.SetValue("VS2003", 1);
									productKey.CurrentKey.SetValue("Version", typeof(MainClass).Assembly.GetName().Version.ToString(3) + " .NET");
								}
							}

							// if the folder does not exist create it 
							// args[1] is a comma-separated list of directories. Empty entries, as
							// in "a,,b", are skipped. A directory that still is not there after
							// creation aborts the install.
							foreach (string folder in args[1].Split(new char[] {','}))
							{
								if (folder != string.Empty)
								{
									if (!Directory.Exists(folder))
										Directory.CreateDirectory(folder);
									if (!Directory.Exists(folder))
										throw new ApplicationException("Can't create the '" + folder + "' directory.");
								}
							}

							// copy our dll file into the install dir
							System.IO.FileStream fs = null;
	                        // V2007 add-in

	                        ResourceManager rm = new ResourceManager("OSMInstaller.osmnet", Assembly.GetExecutingAssembly());
							// GetObject returns null for a resource name it does not find, so
							// ba.Length would then throw and abort the install.
							byte[] ba = (byte[])rm.GetObject("osm");
							try
							{
								// FileMode.Create overwrites an existing file.
								// SecurityManager.crypt goes into the folder of args[2], not to
								// args[2] itself.
								fs = new FileStream(Path.Combine(Path.GetDirectoryName(args[2]), "SecurityManager.crypt"), FileMode.Create);
								fs.Write(ba, 0, ba.Length);
							}
							finally
							{
								if (fs != null)
									fs.Close();
							}

	                        // V2009 add-in

	                        rm = new ResourceManager("OSMInstaller.secmandll", Assembly.GetExecutingAssembly());
							ba = (byte[])rm.GetObject("secman");
							try
							{
								// This resource is written to args[2] itself. Its presence is what
								// the later File.Exists(args[2]) check tests.
								fs = new FileStream(args[2], FileMode.Create);
								fs.Write(ba, 0, ba.Length);
							}
							finally
							{
								if (fs != null)
									fs.Close();
							}
							
							// chkunit
							rm = new ResourceManager("OSMInstaller.chkunitexe", Assembly.GetExecutingAssembly());
							ba = (byte[])rm.GetObject("chkunit");
							try
							{
								fs = new FileStream(Path.Combine(Path.GetDirectoryName(args[2]), "CheckUnit.exe"), FileMode.Create);
								fs.Write(ba, 0, ba.Length);
							}
							finally
							{
								if (fs != null)
									fs.Close();
							}

							// The file was just written, so this check only fails if the write did
							// not leave a file behind.
							if (!File.Exists(Path.Combine(Path.GetDirectoryName(args[2]), "CheckUnit.exe")))
							{
								throw new ApplicationException("The CheckUnit.exe file is not found.");
							}

	                        Process p = null;

							// If args[2] is absent here, the whole chain below is skipped and the
							// else branch throws.
							if (File.Exists(args[2]))
							{
								// add-in
								p = null;
								try
								{
									// CheckUnit.exe gets two quoted paths. This run pairs args[2]
									// with args[3], and the next pairs args[2] with args[4].
									// WaitForExit makes each run finish before the next step, and
									// the exit code is never read.
									p = new Process();
									p.StartInfo.FileName = Path.Combine(Path.GetDirectoryName(args[2]), "CheckUnit.exe");
									p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
									p.StartInfo.Arguments = "\"" + args[2] + "\" \"" + args[3] + "\"";
									p.Start();
									p.WaitForExit();
								}
								finally
								{
									if (p != null)
									{
										p.Close();
										p.Dispose();
									}
								}

								p = null;
								try
								{
									p = new Process();
									p.StartInfo.FileName = Path.Combine(Path.GetDirectoryName(args[2]), "CheckUnit.exe");
									p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
									p.StartInfo.Arguments = "\"" + args[2] + "\" \"" + args[4] + "\"";
									p.Start();
									p.WaitForExit();
								}
								finally
								{
									if (p != null)
									{
										p.Close();
										p.Dispose();
									}
								}
								// Only the path args[3] from the first CheckUnit run is tested
								// here. The args[4] path from the second run is not checked.
								if (File.Exists(args[3]))
								{
									// Happily, we have a secman.dll to play with
									p = null;
									try
									{
										p = new Process();
										// regsvr32 is taken from the system folder and run with
										// /s, so it shows no dialog.
										p.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.System), "regsvr32.exe");
										p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
										p.StartInfo.Arguments = "/s \"" + args[3] + "\"";
										p.Start();
										p.WaitForExit();
									}
									finally
									{
										if (p != null)
										{
											p.Close();
											p.Dispose();
										}
									}
								}
								else
									throw new ApplicationException("The secman.dll file is not found in the 'Common Files' folder.");

								// crypted assembly
								string fileName = Path.Combine(Path.GetDirectoryName(args[2]), "SecurityManager.crypt");
								if (File.Exists(fileName))
								{
									p = null;
									try
									{
										p = new Process();
										p.StartInfo.FileName = Path.Combine(Path.GetDirectoryName(args[2]), "CheckUnit.exe");
										p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
										// This third run pairs the crypt file with
										// SecurityManager.dll in the same folder, and the next
										// block requires that DLL to exist.
										p.StartInfo.Arguments = "\"" + fileName + "\" \"" + Path.Combine(Path.GetDirectoryName(fileName), "SecurityManager.dll") + "\"";
										p.Start();
										p.WaitForExit();
									}
									finally
									{
										if (p != null)
										{
											p.Close();
											p.Dispose();
										}
									}
								}
								else
								{
									throw new ApplicationException("The SecurityManager.crypt file is not found.");
								}

								// SecurityManager.dll to SxS
								fileName = Path.Combine(Path.GetDirectoryName(args[2]), "SecurityManager.dll");
								if (File.Exists(fileName))
								{
									// The same full path is passed for both arguments of
									// GACInstall.AddAssemblyToCache.
									GACInstall.AddAssemblyToCache(fileName, fileName);
								}
								else
								{
									throw new ApplicationException("The SecurityManager.dll file is not found.");
								}

								// remove benign registry entries
								bool doIt = true;
								// This removes the old product's ".NET" key and climbs to the
								// parent only while the level just emptied has no other subkeys.
								// The 2009 key created above is a sibling under InstalledProducts,
								// so after a successful CreateKey the ObroVik tree stays.
								using (OBDELIXRegistry installKey = OBDELIXRegistry.LocalMachine.OpenKey("SOFTWARE\\ObroVik\\InstalledProducts\\Outlook Security Manager", true))
								{
									// When the key is absent, CurrentKey is null, which every
									// registry block here tests before use.
									if (installKey.CurrentKey != null)
									{
										installKey.CurrentKey.DeleteSubKey(".NET", false);
										if (installKey.CurrentKey.SubKeyCount > 0)
											doIt = false;
									}
								}
								if (doIt)
								{
									using (OBDELIXRegistry installKey = OBDELIXRegistry.LocalMachine.OpenKey("SOFTWARE\\ObroVik\\InstalledProducts", true))
									{
										if (installKey.CurrentKey != null)
										{
											installKey.CurrentKey.DeleteSubKey("Outlook Security Manager", false);
											if (installKey.CurrentKey.SubKeyCount > 0)
												doIt = false;
										}
									}
									if (doIt)
									{
										using (OBDELIXRegistry installKey = OBDELIXRegistry.LocalMachine.OpenKey("SOFTWARE", true))
										{
											if (installKey.CurrentKey != null)
											{
												try
												{
													// Errors from DeleteSubKeyTree are swallowed, so a
													// failed removal does not stop the install.
													installKey.CurrentKey.DeleteSubKeyTree("ObroVik");
												}
												catch
												{
												}
											}
										}
									}
								}
								doIt = true;
								// The key is opened read-only, just to test whether it exists.
								using (OBDELIXRegistry installKey = OBDELIXRegistry.CurrentUser.OpenKey("SOFTWARE\\PelriRia", false))
								{
									doIt = (installKey.CurrentKey != null);
								}
								// ok, if HKCU PelriRia exists (doIt == true) and there are no more wrappers installed
								// let's remove the key.
								if (doIt)
								{
									// Both flags start false and only become true when the
									// matching HKLM key can be opened.
									bool vclInstalled = false;
									bool activeXInstalled = false;
									using (OBDELIXRegistry installKey = OBDELIXRegistry.LocalMachine.OpenKey(@"SOFTWARE\ObroVik\InstalledProducts\Outlook Security Manager\VCL", false))
									{
										vclInstalled = (installKey.CurrentKey != null);
									}
									using (OBDELIXRegistry installKey = OBDELIXRegistry.LocalMachine.OpenKey(@"SOFTWARE\ObroVik\InstalledProducts\Outlook Security Manager\ActiveX", false))
									{
										activeXInstalled = (installKey.CurrentKey != null);
									}

									// HKCU PelriRia is removed only when neither the VCL nor the
									// ActiveX wrapper is registered in HKLM.
									if (!vclInstalled && !activeXInstalled)
									{
										using (OBDELIXRegistry installKey = OBDELIXRegistry.CurrentUser.OpenKey(@"SOFTWARE", true))
										{
											if (installKey.CurrentKey != null)
											{
												try
												{
													installKey.CurrentKey.DeleteSubKeyTree("PelriRia");
												}
												catch
												{
												}
											}
										}
									}
								}
							}
							else
							{
								// Reached when the file written from the secman resource is not at
								// args[2] after writing.
								throw new ApplicationException("The secman.crypt file is not found.");
							}
						}
						finally
						{
							// remove the temporary files
							if (File.Exists(Path.Combine(Path.GetDirectoryName(args[2]), "SecurityManager.crypt")))
								File.Delete(Path.Combine(Path.GetDirectoryName(args[2]), "SecurityManager.crypt"));
							// args[2] is removed as well, so the file written from the secman
							// resource does not stay behind after install.
							if (File.Exists(args[2]))
								File.Delete(args[2]);
							if (File.Exists(Path.Combine(Path.GetDirectoryName(args[2]), "CheckUnit.exe")))
								File.Delete(Path.Combine(Path.GetDirectoryName(args[2]), "CheckUnit.exe"));
						}
						break;
					}

					case "Uninstall":
					{
						// The bare catch at the end swallows every exception raised in here except
						// AccessDenideException. That one becomes an ApplicationException, so the
						// outer handler reports it and returns 1.
						try
						{
							Process p = null;
							// doIt stays true only if the 2009 key is absent or has no subkeys
							// left once .NET is removed. It then gates unregistering and registry
							// pruning.
							bool doIt = true;
							bool oldInstall = false;
							try
							{
								using (OBDELIXRegistry installKey = OBDELIXRegistry.LocalMachine.OpenKey(@"SOFTWARE\ObroVik\InstalledProducts\Outlook Security Manager 2009\", true))
								{
									if (installKey.CurrentKey != null)
									{
										installKey.CurrentKey.DeleteSubKey(".NET", false);
										if (installKey.CurrentKey.SubKeyCount > 0)
											doIt = false;
									}
								}
							}
							catch
							{
							}
							if (doIt)
							{
								try
								{
									// When the 2007 key still has subkeys, oldInstall makes the
									// uninstall skip unregistering and deleting around args[2].
									using (OBDELIXRegistry installKey = OBDELIXRegistry.LocalMachine.OpenKey(@"SOFTWARE\ObroVik\InstalledProducts\Outlook Security Manager 2007\", true))
									{
										if (installKey.CurrentKey != null)
											if (installKey.CurrentKey.SubKeyCount > 0)
												oldInstall = true;
									}
								}
								catch
								{
								}
							}
							if (doIt)
								if (!oldInstall)
								{
									if (File.Exists(args[2]))
									{
										try
										{
											// Opening for read-write with shared access only
											// probes whether the file can be opened. Any failure
											// aborts the uninstall through AccessDenideException
											// before regsvr32 runs.
											FileStream fs = File.Open(args[2], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
											fs.Close();
										}
										catch (Exception ex)
										{
											throw new AccessDenideException(ex);
										}
										// ok, we have a secman.dll to play with
										p = null;
										try
										{
											p = new Process();
											p.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.System), "regsvr32.exe");
											p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
											// /u unregisters and /s suppresses dialogs. The
											// CommonApplicationData folder is deleted recursively
											// within the same try, so it stays if starting
											// regsvr32 throws.
											p.StartInfo.Arguments = "/s /u \"" + args[2] + "\"";
											p.Start();
											p.WaitForExit();
											if (Directory.Exists(Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "Outlook Security Manager")))
												Directory.Delete(Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "Outlook Security Manager"), true);
										}
										catch (Exception ex)
										{
											// The error is shown, but the uninstall goes on with
											// assembly removal and file deletion.
											MessageBox.Show(ex.Message, ex.Source, MessageBoxButtons.OK, MessageBoxIcon.Error);
										}
										finally
										{
											if (p != null)
											{
												p.Close();
												p.Dispose();
											}
										}
									}
								}

							// Now we remove the assemblies from SxS
							try
							{
								// Runs whatever doIt and oldInstall are. A failure is shown and
								// ignored, so the files below are still deleted.
								Uninstall.AssemblyUninstall(args[3]);
							}
							catch (Exception ex)
							{
								MessageBox.Show(ex.Message, ex.Source, MessageBoxButtons.OK, MessageBoxIcon.Error);
							}

							// now let's delete the files from the install folder
							// args[1] is a semicolon-separated file list, unlike the comma list on
							// install. Missing files are skipped and failed deletes are ignored.
							foreach (string file in args[1].Split(new char[] {';'}))
							{
								// Entries that do not name an existing file, including the empty
								// entry from a trailing semicolon, are skipped.
								if (File.Exists(file)) 
								{
									try
									{
										File.Delete(file);
									}
									catch
									{
									}
								}
							}
							// Registry pruning only runs when the 2009 key had no subkeys left.
							// Any failure in it is silently ignored.
							if (doIt)
							{
								try
								{
									using (OBDELIXRegistry installKey = OBDELIXRegistry.LocalMachine.OpenKey(@"SOFTWARE\ObroVik\InstalledProducts\", true))
									{
										if (installKey.CurrentKey != null)
										{
											installKey.CurrentKey.DeleteSubKey("Outlook Security Manager 2009", false);
											// ObroVik is removed only when no other product
											// remains under InstalledProducts.
											if (installKey.CurrentKey.SubKeyCount > 0)
												doIt = false;
										}
									}
									if (doIt)
									{
										using (OBDELIXRegistry installKey = OBDELIXRegistry.LocalMachine.OpenKey(@"SOFTWARE", true))
										{
											if (installKey.CurrentKey != null)
											{
												try
												{
													installKey.CurrentKey.DeleteSubKeyTree("ObroVik");
												}
												catch
												{
												}
											}
										}
									}

									// doIt is reset because the HKCU check is independent of what
									// remained under HKLM.
									doIt = true;
									using (OBDELIXRegistry installKey = OBDELIXRegistry.CurrentUser.OpenKey(@"SOFTWARE\ObroVik", true))
									{
										if (installKey.CurrentKey != null)
										{
											installKey.CurrentKey.DeleteSubKey("Outlook Security Manager 2009", false);
											// HKCU mirrors HKLM: the product key is removed first,
											// then ObroVik if nothing else is left in it.
											if (installKey.CurrentKey.SubKeyCount > 0)
												doIt = false;
										}
									}
									if (doIt)
									{
										using (OBDELIXRegistry productKey = OBDELIXRegistry.CurrentUser.OpenKey(@"SOFTWARE", true))
										{
											if (productKey.CurrentKey != null)
											{
												// This is reached only when ObroVik in HKCU had no
												// subkeys left after the product key was removed.
												productKey.CurrentKey.DeleteSubKey(@"ObroVik", false);
											}
										}
									}
								}
								catch
								{
								}
							}
						}
						catch (AccessDenideException ex1)
						{
							throw new ApplicationException(ex1.AppException.Message);
						}
						catch
						{
						}
						break;
					}
				}
			}
			catch (Exception ex)
			{
				// The message box shows the error. The nonzero exit code then reports the failure
				// to whatever started the process.
				MessageBox.Show(ex.Message, ex.Source, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return 1;
			}
			// Reached after either verb completes, or when args[0] matches neither case.
			return 0;
		}

	}
}
