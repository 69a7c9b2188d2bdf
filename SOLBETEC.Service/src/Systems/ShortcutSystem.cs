/*
 * Keeps a folder of Windows shortcuts in step with the station's enabled content while the system
 * is running. Entering Running opens a Communication subscription to Station data. Each change is
 * cut down to the enabled games and pushed into an Rx subject, which is throttled so the folder is
 * rebuilt only after five quiet seconds. A rebuild empties or creates the folder, adds five fixed
 * entries and writes one .lnk per game that starts the control executable with the game's id.
 * Leaving Running cancels the token that both subscriptions share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using IWshRuntimeLibrary;
using SOLBETEC.Service.Systems.ContentDistribution;
using SOLBETEC.Service.Utilities;
using ValvaTec.Communication.Data.Models;
using Stateless;
using Station = ValvaTec.Communication.Data.Models.Station;
using IShellLink = IWshRuntimeLibrary.IWshShortcut;
using Game = SOLBETEC.Service.Data.Game;
using WshShell = IWshRuntimeLibrary.WshShell;

namespace SOLBETEC.Service.Systems
{
    internal sealed class ShortcutSystem : System<ShortcutSystem.State, ShortcutSystem.Trigger, ShortcutSystem>
    {
        /// <summary>
        /// Stopped is the initial state and Start moves it to Running. A second Start while
        /// Running, or a Stop while Stopped, is ignored rather than rejected by the state machine.
        /// </summary>
        private ShortcutSystem() : base(new StateMachine<State, Trigger>(State.Stopped), Trigger.Stop)
        {
            StateMachine.Configure(State.Stopped)
                .Ignore(Trigger.Stop)
                .Permit(Trigger.Start, State.Running);

            // Shared by the entry and exit actions. Entry creates a fresh source each time, and
            // exit cancels it, which ends both the throttled subscription and the Communication
            // subscription started with its token.
            CancellationTokenSource stationChangeSubscriptionCancellationTokenSource = null;
            StateMachine.Configure(State.Running)
                .Ignore(Trigger.Start)
                .Permit(Trigger.Stop, State.Stopped)
                .OnEntry(() =>
                    {
                        stationChangeSubscriptionCancellationTokenSource = new CancellationTokenSource();
                        var cancellationToken = stationChangeSubscriptionCancellationTokenSource.Token;

                        var subject = new Subject<IReadOnlyList<Game>>();
                        // Throttle lets a list through only after five seconds pass with no newer
                        // one. Station changes at 0s, 1s and 2s therefore give one rebuild at
                        // about 7s, using the list from 2s.
                        subject.Throttle(TimeSpan.FromSeconds(5))
                            .Subscribe(games =>
                            {
                                var shortcutDirectory = new DirectoryInfo(ShortcutFolderPath);
                                if (shortcutDirectory.Exists)
                                {
                                    Logger.Info("Shortcut folder already exists. Deleting all files and folders inside of it.");
                                    // Deletion errors are logged and the rebuild carries on, so
                                    // new shortcuts may get numbered names beside leftover files.
                                    try
                                    {
                                        foreach (var file in shortcutDirectory.GetFiles())
                                            file.Delete();
                                        foreach (var subDirectory in shortcutDirectory.GetDirectories())
                                            subDirectory.Delete(true);
                                    }
                                    catch (Exception exception)
                                    {
                                        Logger.Error(exception, "Tried deleting all files and folders at path '{path}'.", shortcutDirectory.FullName);
                                    }
                                }
                                else
                                {
                                    Logger.Info("Shortcut folder doesn't exist yet. Creating it.");
                                    Directory.CreateDirectory(ShortcutFolderPath);
                                }

                                // The five fixed entries get shortcuts on every rebuild, even when
                                // no station content is enabled, and come after the station's
                                // games.
                                games = games.Concat(new[]
                                {
                                    Game.LauncherRooftop,
                                    Game.LauncherWasteland,
                                    Game.LauncherSkyline,
                                    Game.LegacyStandaloneTutorial,
                                    Game.VideoReel,
                                }).ToList();

                                Logger.Info($"Creating {games.Count} shortcuts.");
                                foreach (var game in games)
                                    CreateShortcut(game);
                            }, cancellationToken);

                        // Drops entries that have no content; a null station gives a null list.
                        IReadOnlyList<StationContent> StationTransformFunc(Station station)
                        {
                            return station?.Content.Where(content => content.Content != null)
                                .ToList();
                        }

                        // Only enabled entries reach the subject. The returned task is already
                        // complete because the real work runs later, on the throttled
                        // subscription.
                        Task OnStationChangedAsync(IReadOnlyList<StationContent> list)
                        {
                            subject.OnNext(list.Where(content => content.Enabled)
                                .Select(content => (Game) content.Content)
                                .ToList());
                            return Task.CompletedTask;
                        }

                        // The element comparer handed to SequenceEqualityComparer looks only at
                        // Id, Enabled and TargetStatus of each entry.
                        ServiceSystem.Communication.SubscribeAsync<Station, IReadOnlyList<StationContent>>(true, StationTransformFunc, OnStationChangedAsync, new SequenceEqualityComparer<StationContent>(new StatusAndContentIgnoringStationContentComparer()), cancellationToken);
                    },
                    "Handles the current state and subscribes to data changes through Communications.")
                .OnExit(() =>
                    {
                        // The null-conditional call makes an exit without a prior entry do
                        // nothing. Clearing the field lets the next entry start from a new source.
                        stationChangeSubscriptionCancellationTokenSource?.Cancel();
                        stationChangeSubscriptionCancellationTokenSource = null;
                    },
                    "Cancel listening to data changes through Communications.");
        }

        /// <summary>
        /// Starting only fires Start; the subscriptions are set up by the Running entry action.
        /// </summary>
        protected override Task DoStartAsync() => StateMachine.FireAsync(Trigger.Start);

        /// <summary>
        /// Shortcuts live in a Content subfolder, named after the application's company, inside the
        /// current user's Start menu Programs folder.
        /// </summary>
        public static readonly string ShortcutFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Application.CompanyName, "Content");

        /// <summary>
        /// Shortcut targets resolve to Assets\Control under the service's base directory,
        /// normalized to an absolute path.
        /// </summary>
        private static readonly string _shortcutWorkingDirectory = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Control"));
        private static readonly string _shortcutTargetPath = Path.Combine(_shortcutWorkingDirectory, "valvatec-control.exe");
        
        /// <summary>
        /// Builds the file name from the title: "Race: Night" first becomes "Race -  Night", and
        /// the whitespace pass makes it "Race - Night". The default launcher gets " (Default)"
        /// appended, and a clash gets a counter starting at 2. Errors while saving are logged, not
        /// thrown.
        /// </summary>
        private static void CreateShortcut(Game game)
        {
            // Get valid "friendly" file name.
            var fileName = game.Title.Replace(":", " - ")
                               .GetValidFileName()
                               .Trim();
            
            // Replace all white space with a single space.
            fileName = Regex.Replace(fileName, @"\s+", " ");
            
            // Append "(Default)" to the shortcut if the content is the Default game.
            if (game.Id == ServiceSystem.Communication.GetAsync<Experience>()
                    .GetAwaiter()
                    .GetResult()
                    .Launcher
                    .Id)
            {
                // Matches when the game's Id equals the Launcher Id of the Experience, which is
                // fetched with a blocking wait on every call.
                fileName += " (Default)";
            }

            var newFile = new FileInfo(Path.Combine(ShortcutFolderPath, fileName + ".lnk"));

            // Avoid duplicate file names.
            var duplicateCount = 1;
            // The folder is emptied before each rebuild, so clashes come from titles that
            // normalize to the same name: two "Race: Night" games give "Race - Night.lnk" and
            // "Race - Night (2).lnk".
            while (newFile.Exists)
            {
                duplicateCount++;
                newFile = new FileInfo(Path.Combine(ShortcutFolderPath, $"{fileName} ({duplicateCount}).lnk"));
            }

            // Create and save shortcut.
            try
            {
                // WshShell.CreateShortcut builds the link in memory only; nothing is written until
                // Save.
                IShellLink link = (IShellLink) new WshShell().CreateShortcut(newFile.FullName);
                link.Description = $"Starts '{game.Title}' via {Application.ProductName}.";
                link.WorkingDirectory = _shortcutWorkingDirectory;
                link.RelativePath = _shortcutWorkingDirectory;
                link.TargetPath = _shortcutTargetPath;
                // The id is quoted so that it reaches the control executable as one argument even
                // if it holds spaces.
                link.Arguments = $"start content \"{game.Id}\"";
                link.Save();
            }
            catch (Exception e)
            {
                Logger.Error(e, "Tried to create shortcut at {filePath}.", newFile.FullName);
            }
        }

        /// <summary>
        /// Two entries are equal when Id, Enabled and TargetStatus all match. The hash uses only Id
        /// and TargetStatus, a subset of those fields, so equal entries still share a hash.
        /// </summary>
        private sealed class StatusAndContentIgnoringStationContentComparer : IEqualityComparer<StationContent>
        {
            public bool Equals(StationContent x, StationContent y)
            {
                // A null on either side, including both, counts as unequal.
                if (ReferenceEquals(y, null) || ReferenceEquals(x, null))
                    return false;
                if (ReferenceEquals(x, y))
                    return true;

                return string.Equals(x.Id, y.Id) && x.Enabled == y.Enabled && x.TargetStatus == y.TargetStatus;
            }

            public int GetHashCode(StationContent obj)
            {
                // unchecked lets the multiply by 397 wrap on overflow instead of throwing in a
                // checked build.
                unchecked
                {
                    var hashCode = obj.Id.GetHashCode();
                    hashCode = (hashCode * 397) ^ obj.TargetStatus.GetHashCode();
                    return hashCode;
                }
            }
        }

        public enum State
        {
            Stopped,
            Running
        }

        public enum Trigger
        {
            Start,
            Stop
        }
    }
}
