// Stand-in for the Windows Script Host object model (the COM interop assembly IWshRuntimeLibrary),
// which does not exist outside Windows. It holds only the members that the installer calls. Save()
// writes the shortcut as a small text file of its properties at the path given to CreateShortcut,
// and throws, as WSH does, when that folder does not exist.
using System.IO;

namespace IWshRuntimeLibrary
{
	public interface WshShell
	{
		object CreateShortcut(string pathLink);
	}

	public interface IWshShortcut
	{
		string TargetPath { get; set; }
		string Arguments { get; set; }
		string WorkingDirectory { get; set; }
		string IconLocation { get; set; }
		int WindowStyle { get; set; }
		void Save();
	}

	public class WshShellClass : WshShell
	{
		public object CreateShortcut(string pathLink)
		{
			return new WshShortcut(pathLink);
		}
	}

	class WshShortcut : IWshShortcut
	{
		readonly string fullName;

		public WshShortcut(string fullName)
		{
			this.fullName = fullName;
		}

		public string TargetPath { get; set; }
		public string Arguments { get; set; }
		public string WorkingDirectory { get; set; }
		public string IconLocation { get; set; }
		public int WindowStyle { get; set; }

		public void Save()
		{
			File.WriteAllLines(fullName, new string[] {
				"TargetPath=" + TargetPath,
				"Arguments=" + Arguments,
				"WorkingDirectory=" + WorkingDirectory,
				"IconLocation=" + IconLocation,
				"WindowStyle=" + WindowStyle });
		}
	}
}
