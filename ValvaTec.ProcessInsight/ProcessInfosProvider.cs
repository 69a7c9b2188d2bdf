using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using DynamicData;

namespace ValvaTec.ProcessInsight
{
	/// <summary>
	/// Publishes the running processes keyed by id, read from /proc once a second. A process that
	/// ends is first updated with its termination date and removed on the following read.
	/// </summary>
	internal sealed class ProcessInfosProvider : IObservable<IChangeSet<ProcessInfo, uint>>
	{
		private static readonly TimeSpan ReadInterval = TimeSpan.FromSeconds(1);

		private const string ProcPath = "/proc";

		/// <summary>
		/// Start times in /proc/[id]/stat count clock ticks, which are 100 a second on Linux.
		/// </summary>
		private const double ClockTicksPerSecond = 100;

		private readonly IObservable<IChangeSet<ProcessInfo, uint>> observable;

		public ProcessInfosProvider(IScheduler scheduler)
		{
			observable = ObservableChangeSet.Create<ProcessInfo, uint>(
					cache => Observable.Interval(ReadInterval, scheduler)
						.StartWith(0L)
						.Subscribe(_ => cache.Edit(Read)),
					info => info.Id)
				.RefCount();
		}

		public IDisposable Subscribe(IObserver<IChangeSet<ProcessInfo, uint>> observer) => observable.Subscribe(observer);

		private static void Read(ISourceUpdater<ProcessInfo, uint> updater)
		{
			DateTime bootTime = ReadBootTime();
			var running = new Dictionary<uint, (uint ParentId, DateTime CreationDate)>();
			foreach (string directory in Directory.EnumerateDirectories(ProcPath))
			{
				if (uint.TryParse(Path.GetFileName(directory), NumberStyles.None, CultureInfo.InvariantCulture, out uint id)
					&& TryReadStat(directory, bootTime, out var stat))
					running[id] = stat;
			}

			DateTime now = DateTime.UtcNow;
			foreach (ProcessInfo known in updater.Items.ToList())
			{
				if (known.TerminationDate != null)
					updater.RemoveKey(known.Id);
				// A reused id with another start time is another process.
				else if (!running.TryGetValue(known.Id, out var stat) || stat.CreationDate != known.CreationDate)
					updater.AddOrUpdate(known with { TerminationDate = now });
			}

			foreach ((uint id, (uint parentId, DateTime creationDate)) in running)
			{
				if (updater.Lookup(id).HasValue)
					continue;

				string directory = Path.Combine(ProcPath, id.ToString(CultureInfo.InvariantCulture));
				updater.AddOrUpdate(new ProcessInfo(id, parentId, TryReadExecutablePath(directory), TryReadArguments(directory), creationDate, null));
			}
		}

		private static DateTime ReadBootTime()
		{
			string bootLine = File.ReadLines(Path.Combine(ProcPath, "stat")).First(line => line.StartsWith("btime ", StringComparison.Ordinal));
			return DateTime.UnixEpoch.AddSeconds(long.Parse(bootLine.Substring(6), CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// The fields after the parenthesised command name start with the state; the parent id is
		/// the second of them and the start time the twentieth. A zombie has ended already.
		/// </summary>
		private static bool TryReadStat(string directory, DateTime bootTime, out (uint ParentId, DateTime CreationDate) stat)
		{
			stat = default;
			string text;
			try
			{
				text = File.ReadAllText(Path.Combine(directory, "stat"));
			}
			catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
			{
				return false;
			}

			string[] fields = text.Substring(text.LastIndexOf(')') + 2).Split(' ');
			if (fields[0] == "Z")
				return false;

			stat = (uint.Parse(fields[1], CultureInfo.InvariantCulture),
				bootTime.AddSeconds(ulong.Parse(fields[19], CultureInfo.InvariantCulture) / ClockTicksPerSecond));
			return true;
		}

		private static string TryReadExecutablePath(string directory)
		{
			try
			{
				return new FileInfo(Path.Combine(directory, "exe")).LinkTarget;
			}
			catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
			{
				return null;
			}
		}

		/// <summary>
		/// The arguments after the executable, joined by spaces as on a command line; an argument
		/// holding a space is quoted.
		/// </summary>
		private static string TryReadArguments(string directory)
		{
			try
			{
				string[] arguments = File.ReadAllText(Path.Combine(directory, "cmdline")).TrimEnd('\0').Split('\0');
				return string.Join(" ", arguments.Skip(1).Select(argument => argument.Contains(' ') ? $"\"{argument}\"" : argument));
			}
			catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
			{
				return null;
			}
		}
	}
}
