using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using CefSharp;
using NLog;
using SOLBETEC.Service.Data;
using static SOLBETEC.Service.Data.Paths;
using SOLBETEC.Service.Utilities;

namespace SOLBETEC.Service.Commands
{
	internal static class HandleCef
	{
		#region Private, internal classes

		/// <summary>
		/// Serves files under the root folder for the custom scheme. Anything outside the root or
		/// missing returns 404.
		/// </summary>
		private sealed class FolderSchemeHandlerFactory : ISchemeHandlerFactory
		{
			private readonly string _rootFolder;
			private readonly string _schemeName;
			private readonly string _allowedRootDomainName;

			public FolderSchemeHandlerFactory(string rootFolder, string schemeName, string allowedRootDomainName)
			{
				// Normalized once, so the containment check compares full paths.
				_rootFolder = Path.GetFullPath(rootFolder);
				_schemeName = schemeName;
				_allowedRootDomainName = allowedRootDomainName;

				// check if root folder exists, and if not, create it
				if (Directory.Exists(_rootFolder))
				{
					return;
				}
				try
				{
					Directory.CreateDirectory(_rootFolder);
				}
				catch (Exception exception)
				{
					// Failure is only logged. Requests will then get 404s because the files won't
					// exist.
					_logger.Fatal(exception, "Tried creating the root folder at '{path}' to use for the '{schema}' schema.", _rootFolder, FileCacheSchemeName);
				}
			}

			IResourceHandler ISchemeHandlerFactory.Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
			{
				// parse main frame so we can later pass the explicit response header instructing CEF to allow cross-site scripting for resources under this scheme
				var frameUri = new Uri(frame.Url);

				// check if we have requests for a different type - since we register the scheme globally, we are getting ALL requests for unknown schemes (e.g. client-to-client communication!)

				// ReSharper disable LocalizableElement
				if (!schemeName.Equals(_schemeName, StringComparison.OrdinalIgnoreCase))
				{
					return ConfigureResourceHandler(CreateResourceHandlerForErrorMessage($"Scheme name '{schemeName}' does not match the expected scheme name of '{_schemeName}'.", HttpStatusCode.NotFound), frameUri);
				}

				// extract file path from URL
				var path = request.Url.Substring($"{_schemeName}://".Length);

				// extract absolute local file path
				var absoluteFilePath = Path.GetFullPath(Path.Combine(_rootFolder, path)).TrimEnd('\\', '/');

				// ENSURE file lies within the root folder
				if (!IsWithinRootFolder(absoluteFilePath))
				{
					return ConfigureResourceHandler(CreateResourceHandlerForErrorMessage($"File '{path}' not found.", HttpStatusCode.NotFound), frameUri);
				}

				// ENSURE file exists
				if (!File.Exists(absoluteFilePath))
				{
					return ConfigureResourceHandler(CreateResourceHandlerForErrorMessage($"File '{absoluteFilePath}' not found.", HttpStatusCode.NotFound), frameUri);
				}

				// generate mime type from file extension, which CefSharp will take great care of when opening the stream below
				var mimeType = ResourceHandler.GetMimeType(Path.GetExtension(absoluteFilePath));

				// create handler and return it
				var resourceHandler = ResourceHandler.FromStream(File.OpenRead(absoluteFilePath), mimeType);
				return ConfigureResourceHandler(resourceHandler, frameUri);
				// ReSharper restore LocalizableElement
			}

			private bool IsWithinRootFolder(string absoluteFilePath)
			{
				// The separator is appended so that a sibling such as "C:\cache2" doesn't match
				// root "C:\cache". The root itself also fails the check.
				var rootPrefix = _rootFolder.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
				return absoluteFilePath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase);
			}

			private static ResourceHandler CreateResourceHandlerForErrorMessage(string errorMessage, HttpStatusCode statusCode)
			{
				// Passing true writes a UTF-8 preamble into the stream.
				var resourceHandler = ResourceHandler.FromStream(ResourceHandler.GetMemoryStream(errorMessage, Encoding.UTF8, true), "text/html");
				resourceHandler.StatusCode = (int)statusCode;
				return resourceHandler;
			}

			private ResourceHandler ConfigureResourceHandler(ResourceHandler resourceHandler, Uri frameUri)
			{
				// let CefSharp auto-dispose of the memory stream when it was uploaded - very important for avoiding memory leaks
				resourceHandler.AutoDisposeStream = true;

				// check if we should also allow cross-origin linking
				// ReSharper disable once InvertIf
				// The dot prefix stops a host such as "evilvalvatec.com" from matching.
				if (!string.IsNullOrWhiteSpace(_allowedRootDomainName) && (frameUri.Host.Equals(_allowedRootDomainName, StringComparison.OrdinalIgnoreCase) || frameUri.Host.EndsWith("." + _allowedRootDomainName, StringComparison.OrdinalIgnoreCase)))
				{
					resourceHandler.Headers.Add("Access-Control-Allow-Origin", frameUri.Scheme + "://" + frameUri.Host);
				}

				return resourceHandler;
			}
		}

		#endregion

		#region Public static fields

		public const string FileCacheSchemeName = "file-cache";

		#endregion

		#region Private static fields

		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

		#endregion

		#region Private readonly fields

		private const int InitializationRetryLimit = 10;

		#endregion

		#region Public methods

		public static bool SetUp()
		{
			// clean-up potentially corrupted Browser cache folder if FirstTimeRun was manually triggered (for easier debugging)
			if (LaunchArguments.Toggles[LaunchArguments.ToggleArgument.ClearBrowserCache])
			{
				try
				{
					Directory.Delete(Directories.Data.Caches.Browser, true);
				}
				catch (Exception exception)
				{
					_logger.Error(exception, "Tried deleting the browser cache directory.");
				}
			}

			// ensure DPI awareness 
			Cef.EnableHighDPISupport();

			// shutdown must be performed manually. Otherwise we get client freeze after Await refactoring
			CefSharpSettings.ShutdownOnExit = false;

			// WCF is useful for inter-process communication between render and browser processes
			// https://github.com/cefsharp/CefSharp/wiki/Sub-process-and-WCF-Communication
			// Sadly we are not using it since it doesn't seem to be thread safe and we didn't really need it.
			CefSharpSettings.WcfEnabled = false;

			// avoid CefSharp maintaining its own thread pool. Sounds more like a work around than a good idea. https://cefsharp.github.io/api/64.0.0/html/T_CefSharp_CefSharpSettings.htm
			CefSharpSettings.ConcurrentTaskExecution = true;

			// set path to not potentially overlap with browser user agent, set log level & file, & prepare for off-screen rendering
			var cefSettings = new CefSettings
			{
				CachePath = Directories.Data.Caches.Browser,
				LogSeverity = LaunchArguments.Toggles[LaunchArguments.ToggleArgument.InDevelopment] ? LogSeverity.Default : LogSeverity.Warning,
				LogFile = Files.Logs.CefSharp,
				UserAgent = Application.CompanyName + "-" + Application.ProductName + "/" + Application.ProductVersion,
				WindowlessRenderingEnabled = true
			};

			// override command line arguments always provided by CEF when instantiating the browser subprocesses
			cefSettings.CommandLineArgsDisabled = true;

			// enable use of WebGL for graphics acceleration, despite blacklisted Graphics Cards.
			cefSettings.CefCommandLineArgs.Add("ignore-gpu-blacklist", "1");

			// since we are a VR application, we want to immediately allow playing e.g. video
			cefSettings.CefCommandLineArgs.Add("autoplay-policy", "no-user-gesture-required");

			cefSettings.SetOffScreenRenderingBestPerformanceArgs();

			// register file cache scheme
			cefSettings.RegisterScheme(new CefCustomScheme
			{
				SchemeName = FileCacheSchemeName,
				SchemeHandlerFactory = new FolderSchemeHandlerFactory(Directories.Data.Caches.Files, FileCacheSchemeName, "valvatec.com")
			});

			// setup CefSharp with settings
			bool success = false;
			// Retries only while Initialize returns false, up to 10 attempts. An exception aborts
			// immediately without retrying.
			for (var attempt = 0; !success && attempt < InitializationRetryLimit; attempt++)
			{
				try
				{
					success = Cef.Initialize(cefSettings);
				}
				catch (Exception exception)
				{
					_logger.Fatal(exception, "CefSharp initialization failed with an exception. Not starting the app because of this.");
					MessageBox.Show(
						"Fatal error starting the application.\r\n\r\nThis is an unrecoverable error. Please shut down the application and then reinstall it by using the *latest* installer. Do NOT uninstall the existing installation. Please contact support if the issue persists.\r\n\r\nError details: CefSharp initialization failed with:\r\n" + exception.Message, Application.CompanyName + " - " + Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
					return false;
				}
			}

			if (success)
			{
				return true;
			}

			// _logger.Fatal was not shown, for strange reasons. We absolutely need to log file, in the event of reading out player logs. So logging it twice for obscure reasons (use of dependency injection for example)
			_logger.Fatal("CefSharp initialization failed. Retried {0} times without any luck, not starting the app because of this.", InitializationRetryLimit);
			MessageBox.Show("Fatal error starting the application:\r\nCefSharp initialization failed.\r\n\r\nThis is an unrecoverable error. Please shut down the application and then reinstall it with the latest installer, or contact support if the issue persists.", Application.CompanyName + " - " + Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
			return false;
		}

		public static void TearDown()
		{
			Cef.Shutdown();
		}

		#endregion
	}
}
