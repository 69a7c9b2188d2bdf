// Stand-in (server) for Google.Cloud.Logging.NLog's GoogleStackdriverTarget, only the members part 005
// sets (SetUpLogging.cs). No entry leaves the machine: each log event becomes one JSON line, shaped like
// a cloud log entry, appended to the file named by the environment variable STACKDRIVER_LOG_FILE, or to
// "<temp>/stackdriver/<ProjectId>-<LogId>.log" when it is not set.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Google.Apis.Auth.OAuth2;
using Newtonsoft.Json;
using NLog;
using NLog.Targets;

namespace Google.Cloud.Logging.NLog
{
	[Target("GoogleStackdriver")]
	public class GoogleStackdriverTarget : TargetWithContext
	{
		public const string LogFileVariable = "STACKDRIVER_LOG_FILE";

		private string _filePath;

		public string ProjectId { get; set; }

		public string LogId { get; set; }

		/// <summary>Kept only; the local file needs no sign-in.</summary>
		public GoogleCredential Credential { get; set; }

		public bool DisableResourceTypeDetection { get; set; }

		/// <summary>The file this target appends to, known once the target is initialized.</summary>
		public string FilePath => _filePath;

		protected override void InitializeTarget()
		{
			base.InitializeTarget();
			_filePath = Environment.GetEnvironmentVariable(LogFileVariable);
			if (string.IsNullOrWhiteSpace(_filePath))
				_filePath = Path.Combine(Path.GetTempPath(), "stackdriver", $"{ProjectId}-{LogId}.log");
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_filePath)));
		}

		protected override void Write(LogEventInfo logEvent)
		{
			var entry = new Dictionary<string, object>
			{
				["logName"] = $"projects/{ProjectId}/logs/{LogId}",
				["timestamp"] = logEvent.TimeStamp.ToUniversalTime().ToString("o"),
				["severity"] = ToSeverity(logEvent.Level),
				["textPayload"] = RenderLogEvent(Layout, logEvent)
			};

			if (IncludeEventProperties || ContextProperties.Count > 0)
			{
				var labels = new Dictionary<string, string>();
				foreach (var property in GetAllProperties(logEvent))
					labels[property.Key] = Convert.ToString(property.Value, System.Globalization.CultureInfo.InvariantCulture);
				if (labels.Count > 0)
					entry["labels"] = labels;
			}

			if (IncludeCallSite && logEvent.CallerClassName != null)
				entry["sourceLocation"] = new { function = logEvent.CallerClassName + "." + logEvent.CallerMemberName, file = logEvent.CallerFilePath, line = logEvent.CallerLineNumber };

			if (IncludeCallSiteStackTrace && logEvent.Exception != null)
				entry["stackTrace"] = logEvent.Exception.ToString();

			File.AppendAllText(_filePath, JsonConvert.SerializeObject(entry) + Environment.NewLine, new UTF8Encoding(false));
		}

		private static string ToSeverity(LogLevel level)
		{
			if (level == LogLevel.Fatal) return "CRITICAL";
			if (level == LogLevel.Error) return "ERROR";
			if (level == LogLevel.Warn) return "WARNING";
			if (level == LogLevel.Info) return "INFO";
			return "DEBUG";
		}
	}
}
