// Stand-in (renderer) for CefSharp's global set-up (Cef, CefSettings, CefSharpSettings, custom schemes and
// resource handlers), only the members part 005 calls. No Chromium process starts: Initialize keeps the
// settings and the registered schemes, which the stand-in browsers use to answer requests.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;

namespace CefSharp
{
	public enum LogSeverity
	{
		Default,
		Verbose,
		Info,
		Warning,
		Error,
		Disable = 99
	}

	public static class CefSharpSettings
	{
		public static bool ShutdownOnExit { get; set; } = true;
		public static bool WcfEnabled { get; set; }
		public static bool ConcurrentTaskExecution { get; set; }
	}

	public sealed class CefCustomScheme
	{
		public string SchemeName { get; set; }
		public ISchemeHandlerFactory SchemeHandlerFactory { get; set; }
	}

	public class CefSettings
	{
		internal readonly List<CefCustomScheme> CefCustomSchemes = new List<CefCustomScheme>();

		public string CachePath { get; set; }
		public LogSeverity LogSeverity { get; set; }
		public string LogFile { get; set; }
		public string UserAgent { get; set; }
		public bool WindowlessRenderingEnabled { get; set; }
		public bool CommandLineArgsDisabled { get; set; }
		public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();

		public void RegisterScheme(CefCustomScheme scheme) => CefCustomSchemes.Add(scheme);

		/// <summary>Sets the switches that off-screen rendering runs best with.</summary>
		public void SetOffScreenRenderingBestPerformanceArgs()
		{
			CefCommandLineArgs["disable-gpu"] = "1";
			CefCommandLineArgs["disable-gpu-compositing"] = "1";
			CefCommandLineArgs["enable-begin-frame-scheduling"] = "1";
			CefCommandLineArgs["disable-gpu-vsync"] = "1";
		}
	}

	public static class Cef
	{
		public const string ScriptLogVariable = "CEFSHARP_SCRIPT_LOG";

		private static readonly object _lock = new object();
		private static CefSettings _settings;

		public static bool IsInitialized { get; private set; }

		/// <summary>Raised for each script a stand-in browser evaluates or executes: the browser and the script.</summary>
		public static event Action<IWebBrowser, string> ScriptEvaluated;

		public static void EnableHighDPISupport() { }

		/// <summary>Keeps the settings, creates the cache folder; a second call before Shutdown throws, as CEF does.</summary>
		public static bool Initialize(CefSettings settings)
		{
			lock (_lock)
			{
				if (IsInitialized)
					throw new InvalidOperationException("Cef can only be initialized once per process.");
				if (!string.IsNullOrEmpty(settings.CachePath))
					Directory.CreateDirectory(settings.CachePath);
				_settings = settings;
				IsInitialized = true;
			}
			Log(null, $"Initialized (user agent '{settings.UserAgent}', cache '{settings.CachePath}').");
			return true;
		}

		public static void Shutdown()
		{
			lock (_lock)
			{
				if (!IsInitialized)
					return;
				IsInitialized = false;
			}
			Log(null, "Shut down.");
		}

		internal static ISchemeHandlerFactory GetSchemeHandlerFactory(string schemeName)
		{
			var settings = _settings;
			if (settings == null)
				return null;
			foreach (var scheme in settings.CefCustomSchemes)
				if (string.Equals(scheme.SchemeName, schemeName, StringComparison.OrdinalIgnoreCase))
					return scheme.SchemeHandlerFactory;
			return null;
		}

		internal static void OnScriptEvaluated(IWebBrowser browser, string script)
		{
			Log(browser, "script: " + script);
			ScriptEvaluated?.Invoke(browser, script);
		}

		/// <summary>
		/// Appends a line to the file named by CEFSHARP_SCRIPT_LOG, or else to the settings' log file.
		/// </summary>
		internal static void Log(IWebBrowser browser, string message)
		{
			var path = Environment.GetEnvironmentVariable(ScriptLogVariable);
			if (string.IsNullOrWhiteSpace(path))
				path = _settings?.LogFile;
			if (string.IsNullOrWhiteSpace(path))
				return;
			var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.ffff}\t{browser?.Address}\t{message.Replace("\r", "").Replace("\n", " ")}{Environment.NewLine}";
			lock (_lock)
			{
				try
				{
					Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
					File.AppendAllText(path, line, new UTF8Encoding(false));
				}
				catch (IOException)
				{
				}
				catch (UnauthorizedAccessException)
				{
				}
			}
		}
	}

	public interface ISchemeHandlerFactory
	{
		IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request);
	}

	public interface IResourceHandler : IDisposable
	{
		int StatusCode { get; }
		string MimeType { get; }
		Stream Stream { get; }
		NameValueCollection Headers { get; }
	}

	/// <summary>Answers a request from a stream.</summary>
	public class ResourceHandler : IResourceHandler
	{
		private static readonly Dictionary<string, string> _mimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			[".html"] = "text/html", [".htm"] = "text/html", [".js"] = "application/javascript", [".css"] = "text/css",
			[".json"] = "application/json", [".txt"] = "text/plain", [".xml"] = "text/xml", [".svg"] = "image/svg+xml",
			[".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".gif"] = "image/gif",
			[".webp"] = "image/webp", [".ico"] = "image/x-icon", [".mp4"] = "video/mp4", [".webm"] = "video/webm",
			[".mp3"] = "audio/mpeg", [".wav"] = "audio/wav", [".ogg"] = "audio/ogg", [".woff"] = "font/woff", [".woff2"] = "font/woff2"
		};

		public ResourceHandler(string mimeType, Stream stream)
		{
			MimeType = mimeType;
			Stream = stream;
		}

		public int StatusCode { get; set; } = 200;
		public string MimeType { get; set; }
		public Stream Stream { get; set; }
		public NameValueCollection Headers { get; } = new NameValueCollection();
		public bool AutoDisposeStream { get; set; }

		public static string GetMimeType(string extension)
		{
			if (string.IsNullOrEmpty(extension))
				return "application/octet-stream";
			if (!extension.StartsWith("."))
				extension = "." + extension;
			return _mimeTypes.TryGetValue(extension, out var mimeType) ? mimeType : "application/octet-stream";
		}

		public static ResourceHandler FromStream(Stream stream, string mimeType = "text/html") => new ResourceHandler(mimeType, stream);

		public static MemoryStream GetMemoryStream(string text, Encoding encoding, bool includePreamble = true)
		{
			var stream = new MemoryStream();
			if (includePreamble)
			{
				var preamble = encoding.GetPreamble();
				stream.Write(preamble, 0, preamble.Length);
			}
			var bytes = encoding.GetBytes(text);
			stream.Write(bytes, 0, bytes.Length);
			stream.Position = 0;
			return stream;
		}

		public void Dispose()
		{
			if (AutoDisposeStream)
				Stream?.Dispose();
		}
	}
}
