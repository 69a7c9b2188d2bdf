// Stand-in (host) for the Windows Script Host COM library IWshRuntimeLibrary, only the members part 005 calls.
// A shortcut is saved as a plain "key=value" text file at its path instead of a binary .lnk.
using System;
using System.IO;
using System.Text;

namespace IWshRuntimeLibrary
{
	public interface IWshShortcut
	{
		string FullName { get; }
		string Description { get; set; }
		string WorkingDirectory { get; set; }
		string RelativePath { set; }
		string TargetPath { get; set; }
		string Arguments { get; set; }
		void Save();
	}

	public class WshShell
	{
		/// <summary>Gives a shortcut for the path; nothing is written until Save.</summary>
		public object CreateShortcut(string pathLink) => new Shortcut(pathLink);

		private sealed class Shortcut : IWshShortcut
		{
			private string _relativePath;

			public Shortcut(string fullName)
			{
				if (string.IsNullOrWhiteSpace(fullName))
					throw new ArgumentException("The shortcut path is empty.", nameof(fullName));
				FullName = Path.GetFullPath(fullName);
			}

			public string FullName { get; }
			public string Description { get; set; } = string.Empty;
			public string WorkingDirectory { get; set; } = string.Empty;
			public string RelativePath { set => _relativePath = value; }
			public string TargetPath { get; set; } = string.Empty;
			public string Arguments { get; set; } = string.Empty;

			public void Save()
			{
				var text = new StringBuilder()
					.AppendLine("[Shortcut]")
					.AppendLine("Target=" + TargetPath)
					.AppendLine("Arguments=" + Arguments)
					.AppendLine("WorkingDirectory=" + WorkingDirectory)
					.AppendLine("RelativePath=" + _relativePath)
					.AppendLine("Description=" + Description);
				Directory.CreateDirectory(Path.GetDirectoryName(FullName));
				File.WriteAllText(FullName, text.ToString(), new UTF8Encoding(false));
			}
		}
	}
}
