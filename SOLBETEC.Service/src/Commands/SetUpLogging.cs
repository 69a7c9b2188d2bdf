/*
 * Configures NLog for the whole process: a rolling session log file, a live view in a diagnostics
 * form's rich text box, and a remote cloud logging target, then hooks the process-wide exception
 * events. Run builds one LoggingConfiguration, and its local AddTarget wraps a target in retrying
 * and asynchronous wrappers and adds a rule for every logger. InitializeReleaseLogging receives
 * that function, registers its target through it and attaches filters to the rule it returns. The
 * diagnostics view skips those wrappers and goes through a wrapper class that scrolls the text box
 * itself. The configuration is handed to LogManager only after every target and rule exists, and
 * the startup messages follow that.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp.WinForms.Internals;
using Google.Apis.Auth.OAuth2;
using NLog;
using NLog.Common;
using NLog.Config;
using NLog.Filters;
using NLog.Targets;
using NLog.Targets.Wrappers;
using NLog.Windows.Forms;
using Application = System.Windows.Forms.Application;
using Environment = System.Environment;
using LogManager = NLog.LogManager;
using Trace = System.Diagnostics.Trace;

namespace SOLBETEC.Service.Commands
{
    internal static class SetUpLogging
    {
        /// <summary>
        /// Wraps the rich text box target so that each write is forwarded unchanged and is then
        /// followed by a scroll message sent to the control.
        /// </summary>
        private sealed class FixedRichTextBoxTarget : WrapperTargetBase
        {
            /// <summary>
            /// Typed reference to the inner target, so TargetRichTextBox can be read without a cast
            /// from the base WrappedTarget property.
            /// </summary>
            private readonly RichTextBoxTarget _wrappedTarget;

            [System.Runtime.InteropServices.DllImport(@"user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
            private static extern int SendMessage(IntPtr hWnd, int wMsg, IntPtr wParam, IntPtr lParam);

            public FixedRichTextBoxTarget(RichTextBoxTarget wrappedTarget)
            {
                _wrappedTarget = wrappedTarget;

                // Also set on the base class so the wrapper machinery knows its inner target, not
                // only this class's typed field.
                WrappedTarget = wrappedTarget;
            }

            private static void ScrollToBottom(IWin32Window win32Window)
            {
                try
                {
                    // Sends a fixed window message to the control's handle; any exception, such as
                    // a handle that is not created yet, is swallowed so that a failed scroll never
                    // breaks logging.
                    SendMessage(win32Window.Handle, 277, (IntPtr) 7, IntPtr.Zero);
                }
                catch
                {
                    /* ignore exceptions */
                }
            }

            /// <summary>
            /// Called for each event routed to this wrapper: the event goes to the inner target
            /// first, so the new line exists before the box is scrolled.
            /// </summary>
            protected override void WriteAsyncThreadSafe(AsyncLogEventInfo logEvent)
            {
                _wrappedTarget.WriteAsyncLogEvent(logEvent);

                var richTextBox = _wrappedTarget.TargetRichTextBox;

                // A null text box skips the scroll, and the call is marshalled onto the control's
                // UI thread when the logging thread is a different one.
                if (richTextBox?.Enabled == false) richTextBox.InvokeOnUiThreadIfRequired(() => ScrollToBottom(richTextBox));
            }
        }

        /// <summary>
        /// Drops chatty trace lines from the socket client so they never reach the NLog listener.
        /// </summary>
        private sealed class TraceFilter : System.Diagnostics.TraceFilter
        {
            /// <summary>
            /// Returns false, and so suppresses the line, when the message starts with any of the
            /// three prefixes, ignoring case; "sending: x" is suppressed as well as "Sending: x",
            /// and everything else passes.
            /// </summary>
            public override bool ShouldTrace(
                TraceEventCache cache, string source, TraceEventType eventType, int id, string formatOrMessage,
                object[] args, object data1, object[] data) => !(formatOrMessage.StartsWith(
                                                                     "Websocket message received:",
                                                                     StringComparison.OrdinalIgnoreCase)
                                                                 || formatOrMessage.StartsWith("Sending:",
                                                                     StringComparison.OrdinalIgnoreCase)
                                                                 || formatOrMessage.StartsWith("Did not send:",
                                                                     StringComparison.OrdinalIgnoreCase));
        }

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public static void Run()
        {
            // Must run before any configuration is built so NLog can resolve the custom target
            // types defined in the utilities assembly.
            ConfigurationItemFactory.Default.RegisterItemsFromAssembly(
                typeof(Utilities.StackdriverTarget).Assembly);

            // Invariant culture keeps dates and numbers in every layout independent of the
            // machine's regional settings.
            var configuration = new LoggingConfiguration { DefaultCultureInfo = System.Globalization.CultureInfo.InvariantCulture };

            // The file from the previous run is archived at startup, and the log is also rolled
            // daily; archives are named by date with the yyyy_MM_dd format in place of the {#}
            // placeholder, and only the newest 30 are kept.
            var fileTarget = new FileTarget
            {
                Layout =
                    "${longdate}|${pad:padding=5:inner=${level:uppercase=true}}|${logger:shortName=true}|${message}${onexception:inner=${newline}${exception:format=toString,Data:innerFormat=toString,Data:maxInnerExceptionLevel=10}}",
                Footer = string.Empty,
                Encoding = Encoding.UTF8,
                FileName = Data.Paths.Files.Logs.CurrentSession,
                ArchiveFileName = Path.Combine(Data.Paths.Directories.Data.Logs, "{#}.log"),
                ArchiveOldFileOnStartup = true,
                ArchiveNumbering = ArchiveNumberingMode.Date,
                ArchiveEvery = FileArchivePeriod.Day,
                ArchiveDateFormat = "yyyy_MM_dd",
                MaxArchiveFiles = 30,
                ConcurrentWrites = true,
                KeepFileOpen = true,
                OpenFileCacheTimeout = 30
            };

            // The file target receives every level from Trace up, through the retrying and
            // asynchronous wrappers.
            AddTarget("file", fileTarget, LogLevel.Trace);

            // Uses the file layout with the full timestamp swapped for a time-of-day with four
            // fractional digits, where the backslashes escape the colons inside the layout
            // renderer.
            var diagnosticsTarget = new RichTextBoxTarget
            {
                Name = "diagnosticsForm",
                Layout =
                    "${longdate}|${pad:padding=5:inner=${level:uppercase=true}}|${logger:shortName=true}|${message}${onexception:inner=${newline}${exception:format=toString,Data:innerFormat=toString,Data:maxInnerExceptionLevel=10}}"
                        .Replace("longdate", "date:format=HH\\:mm\\:ss.ffff"),
                AutoScroll = false,
                FormName = "DiagnosticsForm",
                ControlName = "logTextBox",
                AllowAccessoryFormCreation = false,
                MessageRetention = RichTextBoxTargetMessageRetentionStrategy.None,
                MaxLines = 1000
            };

            // The default rules are replaced by copies that keep their conditions and colours but
            // force a regular font style.
            diagnosticsTarget.RowColoringRules.Clear();

            foreach (var coloringRule in RichTextBoxTarget.DefaultRowColoringRules.Select(
                rule => new RichTextBoxRowColoringRule
                {
                    Condition = rule.Condition,
                    FontColor = rule.FontColor,
                    BackgroundColor = rule.BackgroundColor,
                    Style = System.Drawing.FontStyle.Regular
                }))
            {
                diagnosticsTarget.RowColoringRules.Add(coloringRule);
            }

            // Unlike the other targets, this one is not wrapped for async or retry, so each write
            // happens inside the logging call itself.
            var target = new FixedRichTextBoxTarget(diagnosticsTarget);

            configuration.AddTarget("diagnosticsForm", target);

            // Routes every level from every logger to the diagnostics view.
            configuration.AddRuleForAllLevels(target);

            // Filters only apply when the named source already has a listener called "nlog" of the
            // NLog listener type; otherwise nothing changes.
            if (new TraceSource("Pusher").Listeners["nlog"] is NLogTraceListener listener)
            {
                listener.Filter = new TraceFilter();
            }

            // Passes the local AddTarget so the remote target gets the same wrapping and rule
            // shape as the file target.
            InitializeReleaseLogging(AddTarget,
                "${longdate}|${pad:padding=5:inner=${level:uppercase=true}}|${logger:shortName=true}|${message}${onexception:inner=${newline}${exception:format=toString,Data:innerFormat=toString,Data:maxInnerExceptionLevel=10}}");

            // Set before the configuration is assigned so configuration variables survive a later
            // reload.
            LogManager.KeepVariablesOnReload = true;

            // Assigning the configuration activates all targets and rules built above; anything
            // added to it afterwards would be ignored until it is reassigned.
            LogManager.Configuration = configuration;

            // Used by each handler below so queued asynchronous writes reach their targets before
            // the process goes down, waiting at most five seconds.
            var flushTimeout = TimeSpan.FromSeconds(5);

            // Catches exceptions thrown on Windows Forms UI threads.
            Application.ThreadException += (sender, args) =>
                                            {
                                                _logger.Fatal(args.Exception, "Got thread exception.");
                                                LogManager.Flush(flushTimeout);
                                            };

            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
                                                          {
                                                              _logger.Fatal((Exception) args.ExceptionObject, "Got unhandled exception. Is terminating: {isTerminating}",
                                                                            args.IsTerminating);
                                                              LogManager.Flush(flushTimeout);
                                                          };

            // Fires when a faulted task whose exception was never read is finalized.
            TaskScheduler.UnobservedTaskException += (sender, args) =>
                                                     {
                                                         _logger.Fatal(args.Exception, "Got unobserved task exception. Is observed: {isObserved}", args.Observed);
                                                         LogManager.Flush(flushTimeout);
                                                     };

            // Written only now so the version and command line reach every target configured
            // above.
            _logger.Info("Running version '{Application.ProductVersion}'.", Application.ProductVersion);
            _logger.Info("This process' command line is '{Environment.CommandLine}'.", Environment.CommandLine);

            // Declared after its first use, which a local function allows; it captures the
            // configuration being built, so it must run before that configuration is assigned.
            LoggingRule AddTarget(string name, Target target, LogLevel minLevel)
            {
                // The retrying wrapper sits inside the async wrapper, so retries happen on the
                // async writer's thread rather than in the caller.
                var retryingTarget = new RetryingTargetWrapper { WrappedTarget = target };

                var asynchronousTarget = new AsyncTargetWrapper(retryingTarget) { Name = name };

                // Matches every logger name from minLevel to Fatal; the rule is returned so
                // callers can add filters to it.
                var rule = new LoggingRule("*", minLevel, LogLevel.Fatal, asynchronousTarget);

                configuration.LoggingRules.Add(rule);

                return rule;
            }
        }

        /// <summary>
        /// Adds a target that writes to the .NET trace listeners, such as a debugger output window,
        /// at every level using the long layout.
        /// </summary>
        private static void InitializeDebugLogging(
            Func<string, Target, LogLevel, LoggingRule> wrapFunction, string longLayout)
        {
            var visualStudioTarget = new TraceTarget
            {
                Layout = longLayout,
                RawWrite = true
            };

            wrapFunction("visualStudio", visualStudioTarget, LogLevel.Trace);
        }

        private static void InitializeReleaseLogging(
            Func<string, Target, LogLevel, LoggingRule> wrapFunction, string longLayout)
        {
            // A fresh GUID per run gives the target a unique name; the credential is parsed from
            // an embedded JSON resource, and only the message text is sent, with event properties
            // and call-site details attached.
            var stackdriverTarget = new Utilities.StackdriverTarget(Guid.NewGuid().ToString())
            {
                ProjectId = "valvatec",
                Credential = GoogleCredential.FromJson(Properties.Resources.GoogleCredential),
                Layout = "${message}",
                IncludeEventProperties = true,
                LogId = Utilities.AssemblyTitleHelper.AssemblyTitle,
                IncludeCallSite = true,
                IncludeCallSiteStackTrace = true,
                DisableResourceTypeDetection = true
            };

            // Registered at Trace, but the second filter below lets only Info and higher through.
            var rule = wrapFunction("stackdriver", stackdriverTarget, LogLevel.Trace);

            // Ignore a bunch of verbose SplatLogger, DeltaPackageBuilder and Utility messages
            var squirrelInstallationMessages = string.Join(" or ", new[]
                                                                   {
                                                                       "exists unchanged, skipping",
                                                                       "Applying BSDiff to",
                                                                       "Applying MSDiff to",
                                                                       "Adding new file",
                                                                       "was in old package but not in new one, deleting",
                                                                       "not found in base package, marking as new",
                                                                       "hasn''t changed, writing dummy file",
                                                                       "Starting to delete folder",
                                                                       "Now deleting folder"
                                                                   }.Select(message => "contains('${message}', '" +
                                                                                        message + "')"));

            // The built condition reads, for two entries, "contains('${message}', 'Adding new
            // file') or contains('${message}', 'Applying BSDiff to')", and a message is dropped
            // only when its logger short name also matches; the doubled quote in one entry is a
            // quote escaped inside the condition's quoted literal.
            rule.Filters.Add(new ConditionBasedFilter
                             {
                                 Condition =
                                     "(equals('${logger:shortName=true}', 'SplatLogger') or equals('${logger:shortName=true}', 'DeltaPackageBuilder') or equals('${logger:shortName=true}', 'Utility')) and (" +
                                     squirrelInstallationMessages + ")",
                                 Action = FilterResult.IgnoreFinal
                             });

            // Ignore debug and trace messages.
            rule.Filters.Add(new ConditionBasedFilter
                             {
                                 Condition = "level <= LogLevel.Debug",
                                 Action = FilterResult.IgnoreFinal
                             });
        }
    }
}
