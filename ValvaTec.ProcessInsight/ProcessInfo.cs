using System;

namespace ValvaTec.ProcessInsight
{
	/// <summary>
	/// One process as seen on this machine. The termination date is set once the process is gone.
	/// </summary>
	public sealed record ProcessInfo(
		uint Id,
		uint? ParentId,
		string ExecutablePath,
		string Arguments,
		DateTime CreationDate,
		DateTime? TerminationDate)
	{
		public ProcessInfo WithExecutablePath(string value) => this with { ExecutablePath = value };
	}
}
