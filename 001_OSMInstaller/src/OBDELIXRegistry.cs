using System;
using Microsoft.Win32;

namespace OSMInstaller
{
	/// <summary>
	/// A registry key for the installer: LocalMachine and CurrentUser are the hives, CreateKey and
	/// OpenKey give their subkeys. CurrentKey is null where OpenKey finds no key. Dispose closes it.
	/// </summary>
	public class OBDELIXRegistry : IDisposable
	{
		public static readonly OBDELIXRegistry LocalMachine = new OBDELIXRegistry(Registry.LocalMachine);
		public static readonly OBDELIXRegistry CurrentUser = new OBDELIXRegistry(Registry.CurrentUser);

		private RegistryKey currentKey;

		private OBDELIXRegistry(RegistryKey key)
		{
			currentKey = key;
		}

		public RegistryKey CurrentKey
		{
			get { return currentKey; }
		}

		public OBDELIXRegistry CreateKey(string path)
		{
			return new OBDELIXRegistry(currentKey.CreateSubKey(path));
		}

		public OBDELIXRegistry OpenKey(string path, bool writable)
		{
			return new OBDELIXRegistry(currentKey.OpenSubKey(path, writable));
		}

		public void Dispose()
		{
			if (currentKey != null)
				currentKey.Close();
		}
	}
}
