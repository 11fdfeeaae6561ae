using System.Reflection;

namespace OSMInstaller
{
	/// <summary>
	/// Removes assemblies from the global assembly cache.
	/// </summary>
	public class Uninstall
	{
		/// <summary>
		/// Removes from the cache the assembly that the file at assemblyPath holds.
		/// </summary>
		public static void AssemblyUninstall(string assemblyPath)
		{
			GACInstall.RunGacUtil("/u \"" + AssemblyName.GetAssemblyName(assemblyPath).FullName + "\"");
		}
	}
}
