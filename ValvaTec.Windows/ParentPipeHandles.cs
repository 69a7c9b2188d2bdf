using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ValvaTec.Windows
{
	/// <summary>
	/// Mono starts a child process with only the standard streams open, so the pipe handles the
	/// service names on the command line are not inherited under it. Where a named handle is not
	/// the parent's pipe in this process too, the parent's is opened through /proc, which needs the
	/// parent to hold its copy until then, and the argument is pointed at the handle opened here.
	/// </summary>
	internal static class ParentPipeHandles
	{
		public static string[] Reach(string[] args)
		{
			if (OperatingSystem.IsWindows())
				return args;

			string[] reachedArgs = (string[])args.Clone();
			for (int index = 0; index + 1 < reachedArgs.Length; index++)
			{
				if (!reachedArgs[index].EndsWith("PipeHandle", StringComparison.OrdinalIgnoreCase))
					continue;

				// A parent that already let go of its copy has nothing to reach, and the number
				// stands as given.
				string parentPath = $"/proc/{GetParentId()}/fd/{reachedArgs[index + 1]}";
				string pipe = new FileInfo(parentPath).LinkTarget;
				if (pipe == null
					|| !pipe.StartsWith("pipe:", StringComparison.Ordinal)
					|| new FileInfo($"/proc/self/fd/{reachedArgs[index + 1]}").LinkTarget == pipe)
					continue;

				FileAccess access = reachedArgs[index].Contains("reader", StringComparison.OrdinalIgnoreCase) ? FileAccess.Read : FileAccess.Write;
				try
				{
					using var handle = File.OpenHandle(parentPath, FileMode.Open, access, FileShare.ReadWrite);
					reachedArgs[index + 1] = handle.DangerousGetHandle().ToString(CultureInfo.InvariantCulture);
					// The pipe stream takes the handle over by its number.
					handle.SetHandleAsInvalid();
				}
				catch (IOException)
				{
					// The parent let go of it in the meantime.
				}
			}

			return reachedArgs;
		}

		/// <summary>
		/// The parent id is the second field after the parenthesised name in /proc/self/stat.
		/// </summary>
		private static string GetParentId()
		{
			string stat = File.ReadAllText("/proc/self/stat");
			return stat.Substring(stat.LastIndexOf(')') + 2).Split(' ').ElementAt(1);
		}
	}
}
