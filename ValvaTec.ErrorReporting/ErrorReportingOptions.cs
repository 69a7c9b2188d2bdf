using System;

namespace ValvaTec.ErrorReporting
{
	public sealed class ErrorReportingOptions
	{
		/// <summary>
		/// One identifier per run of the program, unless the configuration sets one.
		/// </summary>
		private static readonly string RunSessionId = Guid.NewGuid().ToString("D");

		public ErrorReportingOptions(string sessionId)
		{
			SessionId = sessionId;
		}

		/// <summary>
		/// Tags every report as the transaction of this run.
		/// </summary>
		public string SessionId { get; }

		public sealed class Builder
		{
			public string SessionId { get; set; } = RunSessionId;

			public ErrorReportingOptions ToImmutable() => new ErrorReportingOptions(SessionId);
		}
	}
}
