/*
 * Parses the process command line once, in the static constructor, into three read-only tables:
 * on/off toggles, strings and minute-based time spans. Each table is keyed by its enum and has an
 * entry for every member. Keys match case-insensitively after leading dashes are stripped, and
 * string and time values are taken from the token that follows the key. Some strings are then
 * derived from others: an update environment name rewrites the update address, a custom ad
 * function name is placed into the default function address, and a review target redirects the
 * station addresses and switches untouched service prefixes to staging hosts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace SOLBETEC.Service.Data
{
    [ExcludeFromCodeCoverage]
    internal static class LaunchArguments
    {
        public enum ToggleArgument
        {
            InDevelopment,
            ShowDiagnosticsFormAtStartup,
            ShowSystemDiagnostics,
            ShowCefDevTools,
            AllowPanelEditor,
            GpuDeviceDebug,
            LogCefInterop,
            LogCdsInterop,
            NewLauncherOverride,
            CdsP2POnlyWhenIdle,
            EnableCdsP2P,
            QueueCdsHeal,
            TechSupport,
            ClearBrowserCache
        }

        public enum StringArgument
        {
            UpdateUrl,
            ApiUrlPrefix,
            ContentApiUrlPrefix,
            UiUrlPrefix,
            VideoReelUrlPrefix,
            OperatorPanelUrlPrefix,
            AdTrackingUrlPrefix,
            Update,
            Review,
            AdTrackingFunctionName,
            SteamAppBranchRestrictionsUrl
        }

        public enum TimeSpanArgument
        {
            IdleModeTimeout,
            UpdateTimeout,
            CdsTimeout
        }

        public static readonly IReadOnlyDictionary<ToggleArgument, bool> Toggles;
        public static readonly IReadOnlyDictionary<StringArgument, string> Strings;
        public static readonly IReadOnlyDictionary<TimeSpanArgument, TimeSpan> TimeSpans;

        private const string DefaultEnvironmentName = "Production";

        private const string DefaultAdTrackingFunctionName = "ad-impression";

        private static readonly IReadOnlyDictionary<StringArgument, string> _defaultStrings = new Dictionary<StringArgument, string>
        {
            [StringArgument.UpdateUrl] = @"https://storage.googleapis.com/desktop-storage.vrarcade.example/Continuous%20Delivery/Environments/Production",
            [StringArgument.AdTrackingFunctionName] = $"https://functions.vrarcade.example/{DefaultAdTrackingFunctionName}",
            [StringArgument.ApiUrlPrefix] = "https://app.vrarcade.example/api",
            [StringArgument.ContentApiUrlPrefix] = "https://content-api.vrarcade.example",
            [StringArgument.UiUrlPrefix] = "https://station.vrarcade.example/launcher/vr",
            [StringArgument.VideoReelUrlPrefix] = "https://station.vrarcade.example/videoreel",
            [StringArgument.OperatorPanelUrlPrefix] = "https://operator.vrarcade.example",
            [StringArgument.AdTrackingUrlPrefix] = "https://functions.vrarcade.example",
            [StringArgument.SteamAppBranchRestrictionsUrl] = "https://storage.googleapis.com/desktop-storage.example/Configuration/SteamAppBranchRestrictions.json",
            [StringArgument.Update] = string.Empty,
            [StringArgument.Review] = string.Empty
        };

        private static readonly IReadOnlyDictionary<TimeSpanArgument, TimeSpan> _defaultTimeSpans = new Dictionary<TimeSpanArgument, TimeSpan>
        {
            [TimeSpanArgument.IdleModeTimeout] = TimeSpan.FromMinutes(5.0),
            [TimeSpanArgument.UpdateTimeout] = TimeSpan.FromMinutes(15.0),
            [TimeSpanArgument.CdsTimeout] = TimeSpan.FromMinutes(5.0)
        };

        static LaunchArguments()
        {
            // The executable path is included as the first element. Stripping dashes means
            // "-Update" and "--update" both match, but a value that itself begins with dashes
            // loses them too.
            var args = Environment
                       .GetCommandLineArgs()
                       .Select(argument => argument.TrimStart('-'))
                       .ToList();

            var toggles = new Dictionary<ToggleArgument, bool>();

            foreach (var argument in (ToggleArgument[])Enum.GetValues(typeof(ToggleArgument)))
            {
                // Any token equal to the name turns the toggle on, even one that was passed as
                // another key's value.
                toggles[argument] = args.Contains(argument.ToString(), StringComparer.InvariantCultureIgnoreCase);
            }

            // Tech support mode forces the three diagnostic toggles on, whatever else was passed.
            if (toggles[ToggleArgument.TechSupport])
            {
                toggles[ToggleArgument.ShowDiagnosticsFormAtStartup] = true;
                toggles[ToggleArgument.ShowSystemDiagnostics] = true;
                toggles[ToggleArgument.ShowCefDevTools] = true;
            }

            Toggles = toggles;
            var strings = new Dictionary<StringArgument, string>();

            void CheckForStaging(StringArgument argument)
            {
                if (string.Equals(strings[argument], _defaultStrings[argument], StringComparison.Ordinal))
                {
                    strings[argument] = _defaultStrings[argument].Replace("https://", "https://staging-");
                }
            }

            foreach (var argument in ((StringArgument[])Enum.GetValues(typeof(StringArgument))))
            {
                var keyIndex = args.FindIndex(item => string.Equals(item, argument.ToString(), StringComparison.InvariantCultureIgnoreCase));
                // A key given as the last token has no value and falls back to the default.
                var value = keyIndex != -1 && keyIndex + 1 < args.Count ? args[keyIndex + 1] : _defaultStrings[argument];
                // Trailing slashes are removed so later concatenation and replacement see
                // consistent prefixes.
                strings[argument] = value.TrimEnd('/');
            }

            var environment = strings[StringArgument.Update];

            if (!string.IsNullOrWhiteSpace(environment))
            {
                // Swaps the environment segment, so "Update Testing" yields the default update
                // address with Testing in place of Production.
                strings[StringArgument.UpdateUrl] = _defaultStrings[StringArgument.UpdateUrl].Replace(DefaultEnvironmentName, environment);
            }

            // A passed bare name such as "my-func" replaces only the function-name segment of the
            // default address.
            if (strings[StringArgument.AdTrackingFunctionName] != _defaultStrings[StringArgument.AdTrackingFunctionName])
            {
                strings[StringArgument.AdTrackingFunctionName] = _defaultStrings[StringArgument.AdTrackingFunctionName].Replace(DefaultAdTrackingFunctionName,
                    strings[StringArgument.AdTrackingFunctionName]);
            }

            // The function's address lies under the ad tracking prefix, which a passed value replaces.
            strings[StringArgument.AdTrackingFunctionName] = strings[StringArgument.AdTrackingFunctionName].Replace(_defaultStrings[StringArgument.AdTrackingUrlPrefix], strings[StringArgument.AdTrackingUrlPrefix]);

            var review = strings[StringArgument.Review];

            if (!string.IsNullOrWhiteSpace(review))
            {
                // The word "staging", in any case, is shorthand for the staging station host.
                if (review.Equals("staging", StringComparison.OrdinalIgnoreCase))
                {
                    review = "https://staging-station.vrarcade.example";
                }

                if (review.EndsWith("/", StringComparison.Ordinal))
                {
                    review = review.Substring(0, review.Length - 1);
                }

                CheckForStaging(StringArgument.ApiUrlPrefix);
                CheckForStaging(StringArgument.ContentApiUrlPrefix);
                CheckForStaging(StringArgument.OperatorPanelUrlPrefix);

                // The UI and video reel prefixes are rebuilt from their defaults with the station
                // host replaced by the review target, so any values passed for them are discarded.
                foreach (var argument in new[] {StringArgument.UiUrlPrefix, StringArgument.VideoReelUrlPrefix})
                {
                    strings[argument] = _defaultStrings[argument].Replace("https://station.vrarcade.example", review);
                }
            }

            Strings = strings;
            var timeSpans = new Dictionary<TimeSpanArgument, TimeSpan>();

            foreach (var argument in ((TimeSpanArgument[])Enum.GetValues(typeof(TimeSpanArgument))))
            {
                var keyIndex = args.FindIndex(item => string.Equals(item, argument.ToString(), StringComparison.InvariantCultureIgnoreCase));
                // Values are whole minutes; "IdleModeTimeout 10" gives 10 minutes, while a missing
                // or non-integer value keeps the default.
                var span = keyIndex != -1 && keyIndex + 1 < args.Count && int.TryParse(args[keyIndex + 1], out var minutes)
                    ? TimeSpan.FromMinutes(minutes)
                    : _defaultTimeSpans[argument];
                timeSpans[argument] = span;
            }

            TimeSpans = timeSpans;
        }
    }
}
