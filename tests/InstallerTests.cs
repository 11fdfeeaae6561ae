/*
 * Runs each part's installer under mono in child processes and checks the files, registry folders,
 * gacutil listing and regsvr32 output it leaves. Each test instance gets its own temporary folder,
 * and Run points mono's registry and HOME into it. Use must be called first: it sets the assembly
 * name and records whether that assembly was already cached, so that Dispose only uncaches what
 * the test added.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace OSMInstaller.Tests
{
	/// <summary>
	/// Runs each part's built OSMInstaller.exe with mono as the README starts it, with the registry in
	/// a temporary folder. Mono keeps each key there as a folder with a lowercase name.
	/// </summary>
	public class InstallerTests : IDisposable
	{
		/// <summary>
		/// Two levels above the test binary folder; Exe and the payload path are resolved from
		/// here.
		/// </summary>
		static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
		/// <summary>
		/// xunit builds a new instance for each test case, so each case gets its own registry, home
		/// and file tree.
		/// </summary>
		readonly string temp = Path.Combine(Path.GetTempPath(), "osm-" + Guid.NewGuid().ToString("N"));
		string assemblyName;
		bool cachedBefore;

		public InstallerTests()
		{
			// Install's temporary file and COM target both sit in this folder, so it has to exist
			// before Install runs.
			Directory.CreateDirectory(Path.Combine(temp, "Common Files"));
		}

		public void Dispose()
		{
			string output;
			// An assembly that was already cached before the test stays in the cache. assemblyName
			// is null when Use never ran.
			if (assemblyName != null && !cachedBefore)
				Run("gacutil", "/u " + assemblyName, out output);
			Directory.Delete(temp, true);
		}

		// Install: payloads, registration, cache, marker key, old keys; the HKCU key that it checks stays
		// while another wrapper of the old product is registered.
		[Theory]
		[InlineData("001", null)]
		[InlineData("001", "VCL")]
		[InlineData("002", null)]
		[InlineData("002", "ActiveX")]
		public void InstallPutsPayloadsInPlaceAndCleansOldKeys(string part, string otherWrapper)
		{
			Use(part);
			string oldProduct = Products(part) + "\\Outlook Security Manager";
			Directory.CreateDirectory(Hklm(oldProduct + "\\.NET"));
			if (otherWrapper != null)
				Directory.CreateDirectory(Hklm(oldProduct + "\\" + otherWrapper));
			Directory.CreateDirectory(Hkcu("SOFTWARE\\PelriRia"));

			string output;
			Assert.Equal(0, Install(part, out output));

			Assert.True(Directory.Exists(Path.Combine(temp, "a")) && Directory.Exists(Path.Combine(temp, "b c")));
			byte[] payload = File.ReadAllBytes(Path.Combine(Root, "stubs", "secman.dll"));
			Assert.Equal(payload, File.ReadAllBytes(Com));
			Assert.Equal(payload, File.ReadAllBytes(Copy));
			Assert.Contains("regsvr32: registered " + Com, output);
			Assert.True(Cached());
			var values = XDocument.Load(Path.Combine(Hklm(Products(part) + "\\Outlook Security Manager 2009\\.NET"), "values.xml"))
				.Root.Elements().ToDictionary(v => (string)v.Attribute("name"), v => v.Value);
			// Part 001 sets VS2003 and part 002 sets VS2005, each with the value "1".
			Assert.Equal("1", values[part == "001" ? "VS2003" : "VS2005"]);
			// Matches values such as "4.1.7 .NET".
			Assert.Matches(@"^\d+\.\d+\.\d+ \.NET$", values["Version"]);
			Assert.False(Directory.Exists(Hklm(oldProduct + "\\.NET")));
			// The old product key survives only while another wrapper subkey is left under it.
			Assert.Equal(otherWrapper != null, Directory.Exists(Hklm(oldProduct)));
			Assert.Equal(otherWrapper != null, Directory.Exists(Hkcu("SOFTWARE\\PelriRia")));
			// The .crypt file, args[2] and CheckUnit.exe are gone; the assembly stays for Uninstall.
			Assert.Equal(new[] { assemblyName + ".dll", "secman.dll" },
				Directory.GetFiles(Path.Combine(temp, "Common Files")).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
		}

		[Theory]
		[InlineData("001")]
		[InlineData("002")]
		public void InstallFailsWhenTheTargetFolderIsMissing(string part)
		{
			Use(part);
			string missing = Path.Combine(temp, "missing");
			string output;
			// Same argument order as Install, but the three file paths point into a folder that
			// doesn't exist, so exit code 1 is expected.
			Assert.Equal(1, Run("mono", Q(Exe(part)) + " Install " + Q(Path.Combine(temp, "a")) + " " + Q(missing + "/secman.tmp")
				+ " " + Q(missing + "/secman.dll") + " " + Q(missing + "/copy.dll"), out output));
		}

		// Uninstall after Install: another wrapper under the 2009 key keeps the COM library
		// registered and the keys in place, as does a 2007 key with a subkey for the library.
		[Theory]
		[InlineData("001", null)]
		[InlineData("001", "Outlook Security Manager 2009\\VCL")]
		[InlineData("001", "Outlook Security Manager 2007\\VCL")]
		[InlineData("002", null)]
		[InlineData("002", "Outlook Security Manager 2009\\VCL")]
		[InlineData("002", "Outlook Security Manager 2007\\VCL")]
		public void UninstallUnregistersUncachesAndCleansUp(string part, string otherKey)
		{
			Use(part);
			string output;
			Assert.Equal(0, Install(part, out output));
			if (otherKey != null)
				Directory.CreateDirectory(Hklm(Products(part) + "\\" + otherKey));
			Directory.CreateDirectory(Hkcu("SOFTWARE\\" + Vendor(part) + "\\Outlook Security Manager 2009"));
			string assembly = Path.Combine(temp, "Common Files", assemblyName + ".dll");

			// The first argument is a semicolon list of files to delete. It includes a file that
			// doesn't exist, and the expected exit code is still 0.
			Assert.Equal(0, Run("mono", Q(Exe(part)) + " Uninstall " + Q(Copy + ";" + assembly + ";" + temp + "/missing.txt")
				+ " " + Q(Com) + " " + Q(assembly), out output));

			// Only a 2009 sibling keeps the 2009 key and the HKCU vendor key. A 2007 sibling keeps
			// just the HKLM vendor key.
			bool other2009 = otherKey != null && otherKey.Contains("2009");
			// The library is unregistered only when no other key was added.
			Assert.Equal(otherKey == null, output.Contains("regsvr32: unregistered " + Com));
			Assert.False(Cached());
			Assert.False(File.Exists(Copy) || File.Exists(assembly));
			Assert.False(Directory.Exists(Hklm(Products(part) + "\\Outlook Security Manager 2009\\.NET")));
			Assert.Equal(other2009, Directory.Exists(Hklm(Products(part) + "\\Outlook Security Manager 2009")));
			Assert.Equal(otherKey != null, Directory.Exists(Hklm("SOFTWARE\\" + Vendor(part))));
			Assert.Equal(other2009, Directory.Exists(Hkcu("SOFTWARE\\" + Vendor(part))));
		}

		[Theory]
		[InlineData("001")]
		[InlineData("002")]
		public void UninstallFailsWhenTheComLibraryCantBeOpenedForWriting(string part)
		{
			Use(part);
			string output;
			File.WriteAllText(Com, "in use");
			// The immutable flag makes opening the file for writing fail. The test needs chattr to
			// exit with 0 here.
			Assert.Equal(0, Run("chattr", "+i " + Q(Com), out output));
			try
			{
				// The empty delete list and the missing assembly leave the write check as the only
				// cause of failure. Because no regsvr32 output appears, that check must come
				// before unregistering.
				Assert.Equal(1, Run("mono", Q(Exe(part)) + " Uninstall \"\" " + Q(Com) + " " + Q(Path.Combine(temp, "none.dll")), out output));
				Assert.DoesNotContain("regsvr32", output);
			}
			finally
			{
				// Clears the flag so that Dispose can delete the temporary tree.
				Run("chattr", "-i " + Q(Com), out output);
			}
		}

		string Com { get { return Path.Combine(temp, "Common Files", "secman.dll"); } }
		string Copy { get { return Path.Combine(temp, "b c", "secman.dll"); } }

		static string Vendor(string part) { return part == "001" ? "ObroVik" : "Add-in Express"; }
		static string Products(string part) { return "SOFTWARE\\" + Vendor(part) + "\\InstalledProducts"; }
		static string Exe(string part) { return Path.Combine(Root, part + "_OSMInstaller", "bin", "OSMInstaller.exe"); }
		static string Q(string s) { return "\"" + s + "\""; }

		/// <summary>
		/// Follows mono's folder layout. For example, "SOFTWARE\PelriRia" maps to
		/// temp/reg/LocalMachine/software/pelriria.
		/// </summary>
		string Hklm(string key) { return Path.Combine(temp, "reg", "LocalMachine", key.ToLowerInvariant().Replace('\\', '/')); }
		string Hkcu(string key) { return Path.Combine(temp, "home", ".mono", "registry", "CurrentUser", key.ToLowerInvariant().Replace('\\', '/')); }

		void Use(string part)
		{
			assemblyName = part == "001" ? "SecurityManager" : "SecurityManager.2005";
			cachedBefore = Cached();
		}

		bool Cached()
		{
			string output;
			Run("gacutil", "-l " + assemblyName, out output);
			// Matching ", Version=" right after the name keeps "SecurityManager" from matching the
			// "SecurityManager.2005" entry.
			return output.Contains(assemblyName + ", Version=");
		}

		int Install(string part, out string output)
		{
			// The folder list holds an empty entry between the two commas. Install still creates
			// both "a" and "b c", as the install test checks.
			return Run("mono", Q(Exe(part)) + " Install " + Q(temp + "/a,," + temp + "/b c") + " " + Q(temp + "/Common Files/secman.tmp")
				+ " " + Q(Com) + " " + Q(Copy), out output);
		}

		int Run(string file, string arguments, out string output)
		{
			var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = temp };
			info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(temp, "reg");
			info.EnvironmentVariables["HOME"] = Path.Combine(temp, "home");
			// Puts that folder first on the search path, so any regsvr32 it holds runs ahead of
			// one installed on the system.
			info.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs", "regsvr32") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
			using (Process p = Process.Start(info))
			{
				// Reads output asynchronously so that a full pipe can't block the child while this
				// method polls it.
				var read = p.StandardOutput.ReadToEndAsync();
				// A MessageBox waits for a key: Return closes it once it shows.
				for (int i = 0; !p.WaitForExit(2000); i++)
				{
					// Thirty 2-second waits, about a minute, before the process is killed.
					if (i == 30)
					{
						p.Kill();
						Assert.Fail(file + " " + arguments + " did not end.");
					}
					Process.Start(new ProcessStartInfo("xdotool", "key Return") { UseShellExecute = false }).WaitForExit();
				}
				output = read.Result;
				return p.ExitCode;
			}
		}
	}
}
