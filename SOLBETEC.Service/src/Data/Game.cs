/*
 * Describes one launchable app: how it is started, by path, arguments, URI or app key, and which
 * ownership, license and preset it belongs to. It can be built from a Content model through an
 * implicit conversion. Equality is case-insensitive over every persisted field, and the hash mixes
 * the same fields with the 397 multiply-xor pattern so equal games hash alike. Static instances
 * define the built-in launchers, tutorials, video reel and an Unknown placeholder, grouped into
 * the home-app and all-included lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using static SOLBETEC.Service.Data.Paths;
using ValvaTec.Communication.Data.Models;

namespace SOLBETEC.Service.Data
{
    [ExcludeFromCodeCoverage]
    [SuppressMessage("ReSharper", "SA1201")]
    internal sealed class Game : IEquatable<Game>
    {
        public string Id = string.Empty;
        public string Title = string.Empty;
        public LaunchMethod? LaunchMethod;
        public string FilePath;
        public string Arguments;
        public string Uri;
        public string OwnershipId;
        public string LicenseId;
        public ContentPreset Preset;
        public string AppKey;

        /// <summary>
        /// Ordinal, case-sensitive Id check, unlike Equals, which ignores case.
        /// </summary>
        [JsonIgnore]
        public bool IsUnknown => Id == Unknown.Id;

        /// <summary>
        /// Not serialized, not part of equality, and shown only by ToDetailedString.
        /// </summary>
        [JsonIgnore]
        public string AppKeyGivenByOpenVr;

        /// <summary>
        /// Flattens the ownership and license objects to their IDs; a null content gives a null
        /// Game.
        /// </summary>
        public static implicit operator Game(Content content)
        {
            if (content == null)
            {
                return null;
            }

            return new Game
            {
                Id = content.Id,
                Title = content.Title,
                LaunchMethod = content.LaunchMethod,
                FilePath = content.FilePath,
                Arguments = content.Arguments,
                Uri = content.Uri,
                OwnershipId = content.Ownership?.Id,
                LicenseId = content.License?.Id,
                Preset = content.Preset,
                AppKey = content.AppKey
            };
        }

        public override string ToString() => $"'{Title}' with ID '{Id}'";

        /// <summary>
        /// Empty or whitespace fields are dropped. With a path and an OpenVR app key but no URI,
        /// the result is "'T' with ID 'X' (Path: p, AppKey: k)"; with none of the three, it ends in
        /// "(no details)".
        /// </summary>
        public string ToDetailedString()
        {
            string FormatIfNotNull(string formatString, string valueToPrint)
            {
                if (string.IsNullOrWhiteSpace(valueToPrint))
                {
                    return string.Empty;
                }

                return string.Format(formatString, valueToPrint);
            }

            var details = new[]
                {
                    FormatIfNotNull("Path: {0}", FilePath),
                    FormatIfNotNull("URI: {0}", Uri),
                    FormatIfNotNull("AppKey: {0}", AppKeyGivenByOpenVr)
                }
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToArray();

            return ToString() + " (" + (details.Any() ? string.Join(", ", details) : "no details") + ")";
        }

        public bool Equals(Game other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // AppKeyGivenByOpenVr is left out, so games differing only in that key are equal.
            return string.Equals(Id, other.Id, StringComparison.InvariantCultureIgnoreCase)
                   && string.Equals(Title, other.Title, StringComparison.InvariantCultureIgnoreCase)
                   && LaunchMethod == other.LaunchMethod
                   && string.Equals(FilePath, other.FilePath, StringComparison.InvariantCultureIgnoreCase)
                   && string.Equals(Arguments, other.Arguments, StringComparison.InvariantCultureIgnoreCase)
                   && string.Equals(Uri, other.Uri, StringComparison.InvariantCultureIgnoreCase)
                   && string.Equals(OwnershipId, other.OwnershipId, StringComparison.InvariantCultureIgnoreCase)
                   && string.Equals(LicenseId, other.LicenseId, StringComparison.InvariantCultureIgnoreCase)
                   && Preset == other.Preset
                   && string.Equals(AppKey, other.AppKey, StringComparison.InvariantCultureIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return obj is Game other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = StringComparer.InvariantCultureIgnoreCase.GetHashCode(Id);
                hashCode = (hashCode * 397) ^ StringComparer.InvariantCultureIgnoreCase.GetHashCode(Title);
                hashCode = (hashCode * 397) ^ LaunchMethod.GetHashCode();
                hashCode = (hashCode * 397) ^ (FilePath != null ? StringComparer.InvariantCultureIgnoreCase.GetHashCode(FilePath) : 0);
                hashCode = (hashCode * 397) ^ (Arguments != null ? StringComparer.InvariantCultureIgnoreCase.GetHashCode(Arguments) : 0);
                hashCode = (hashCode * 397) ^ (Uri != null ? StringComparer.InvariantCultureIgnoreCase.GetHashCode(Uri) : 0);
                hashCode = (hashCode * 397) ^ (OwnershipId != null ? StringComparer.InvariantCultureIgnoreCase.GetHashCode(OwnershipId) : 0);
                hashCode = (hashCode * 397) ^ (LicenseId != null ? StringComparer.InvariantCultureIgnoreCase.GetHashCode(LicenseId) : 0);
                hashCode = (hashCode * 397) ^ (Preset?.Id != null ? StringComparer.InvariantCultureIgnoreCase.GetHashCode(Preset.Id) : 0);
                hashCode = (hashCode * 397) ^ (AppKey != null ? StringComparer.InvariantCultureIgnoreCase.GetHashCode(AppKey) : 0);
                return hashCode;
            }
        }

        /// <summary>
        /// The static object.Equals handles null on either side and then calls the override above.
        /// </summary>
        public static bool operator ==(Game left, Game right) => Equals(left, right);

        public static bool operator !=(Game left, Game right) => !Equals(left, right);

        /// <summary>
        /// The three launcher entries share one executable and differ by the ID passed as an
        /// argument.
        /// </summary>
        public static readonly Game LauncherSkyline = new Game
        {
            Id = "3ef40fb-9e4d-48c4-8d9b-507de7e012bc",
            Title = "Launcher (Skyline)",
            FilePath = Path.Combine(Directories.Included.SkylineLauncher, "LauncherSkyline.exe"),
            Arguments = "-3ef40fb-9e4d-48c4-8d9b-507de7e012bc",
            LaunchMethod = default(ValvaTec.Communication.Data.Models.LaunchMethod)
        };

        public static readonly Game LauncherRooftop = new Game
        {
            Id = "93208360-21a6-11e8-b37e-5f1880ecba41",
            Title = "Launcher (Rooftop)",
            FilePath = Path.Combine(Directories.Included.SkylineLauncher, "LauncherSkyline.exe"),
            Arguments = "-93208360-21a6-11e8-b37e-5f1880ecba41",
            LaunchMethod = default(ValvaTec.Communication.Data.Models.LaunchMethod)
        };

        public static readonly Game LauncherWasteland = new Game
        {
            Id = "3871956f-e2b3-44ca-92e4-9d9c8c3a55e9",
            Title = "Launcher (Wasteland)",
            FilePath = Path.Combine(Directories.Included.SkylineLauncher, "LauncherSkyline.exe"),
            Arguments = "-3871956f-e2b3-44ca-92e4-9d9c8c3a55e9",
            LaunchMethod = default(ValvaTec.Communication.Data.Models.LaunchMethod)
        };

        /// <summary>
        /// Its arguments pass the Rooftop launcher's ID plus a tutorial flag, and it uses a
        /// different executable folder.
        /// </summary>
        public static readonly Game Tutorial = new Game
        {
            Id = "93201ef0-21a6-11e8-babc-87e64b063fa3",
            Title = "Tutorial",
            FilePath = Path.Combine(Directories.Included.Launcher, "Launcher.exe"),
            Arguments = "-93208360-21a6-11e8-b37e-5f1880ecba41 -tutorial",
            LaunchMethod = default(ValvaTec.Communication.Data.Models.LaunchMethod)
        };

        public static readonly Game LegacyStandaloneTutorial = new Game
        {
            Id = "Tutorial",
            Title = "Tutorial",
            FilePath = Path.Combine(Directories.Included.StandaloneTutorial, "Tutorial.exe"),
            LaunchMethod = default(ValvaTec.Communication.Data.Models.LaunchMethod),
            Uri = "vrarcade://launch/47992470-b927-11e7-a83c-11b047ac8425"
        };

        public static readonly Game VideoReel = new Game
        {
            Id = "Video Reel",
            Title = "Video Reel",
            LaunchMethod = default(ValvaTec.Communication.Data.Models.LaunchMethod)
        };

        public static readonly Game Unknown = new Game
        {
            Id = "Unknown App",
            Title = "Unknown Title",
            LaunchMethod = default(ValvaTec.Communication.Data.Models.LaunchMethod)
        };

        /// <summary>
        /// Three launchers plus the video reel; the tutorials and Unknown are excluded.
        /// </summary>
        public static readonly IReadOnlyCollection<Game> PotentialHomeApps = new[]
        {
            LauncherRooftop,
            LauncherWasteland,
            LauncherSkyline,
            VideoReel
        };

        /// <summary>
        /// All seven built-in instances, including Unknown.
        /// </summary>
        public static readonly IReadOnlyCollection<Game> AllIncludedGames = new[]
        {
            LauncherRooftop,
            LauncherWasteland,
            LauncherSkyline,
            Tutorial,
            LegacyStandaloneTutorial,
            VideoReel,
            Unknown
        };
    }
}
