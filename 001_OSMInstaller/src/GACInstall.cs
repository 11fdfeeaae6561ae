using System;
using System.Diagnostics;

namespace OSMInstaller
{
	/// <summary>
	/// Puts assemblies into the global assembly cache through gacutil.
	/// </summary>
	public class GACInstall
	{
		/// <summary>
		/// Installs the assembly file into the cache with a file path reference to the installer.
		/// </summary>
		public static void AddAssemblyToCache(string assemblyPath, string reference)
		{
			RunGacUtil("/i \"" + assemblyPath + "\" /r FILEPATH \"" + reference + "\" \"OSMInstaller\"");
		}

		/// <summary>
		/// Runs gacutil hidden, waits for it and throws when it fails.
		/// </summary>
		internal static void RunGacUtil(string arguments)
		{
			Process p = new Process();
			try
			{
				p.StartInfo.FileName = "gacutil";
				p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
				p.StartInfo.Arguments = arguments;
				p.Start();
				p.WaitForExit();
				if (p.ExitCode != 0)
					throw new ApplicationException("gacutil " + arguments + " failed with exit code " + p.ExitCode + ".");
			}
			finally
			{
				p.Close();
				p.Dispose();
			}
		}
	}
}
