/*
 * Holds the service's shared settings and runtime state as one lazily shared instance and raises
 * PropertyChanged whenever a value really changes. The constructor loads restricted apps through
 * ServiceSystem.Communication and loads panel transforms and the sharpness multiplier from the
 * panel settings JSON file. If that file is absent, unreadable or incomplete, the embedded
 * defaults are used instead. Each setter first returns early when the new value equals the current
 * one. It then stores the value and persists it: restricted apps through Communication, panel
 * settings by rewriting the file. Hardware and booking info stay in memory only.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using NLog;
using Newtonsoft.Json;
using static SOLBETEC.Service.Data.Paths;
using SOLBETEC.IPC;
using SOLBETEC.Service.Systems;
using SOLBETEC.Service.Extensions;
using SOLBETEC.Service.Utilities;
using ValvaTec.Communication.Data.Models;
using Transform = SOLBETEC.IPC.Transform;

namespace SOLBETEC.Service.Data
{
    [ExcludeFromCodeCoverage]
    internal sealed class DataStore : Singleton<DataStore>, INotifyPropertyChanged
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Persisted through Communication as its own record, separate from the panel settings
        /// file.
        /// </summary>
        private readonly RestrictedAppsContainer _restrictedAppsContainer;
        /// <summary>
        /// This container and the sharpness multiplier container are always saved together as one
        /// PanelSettingsContainer, so changing either rewrites both.
        /// </summary>
        private readonly PanelTransformsContainer _panelTransformsContainer;
        private readonly PanelSharpnessMultiplierContainer _panelSharpnessMultiplierContainer;
        private HardwareInfo _hardwareInfo;
        private BookingInfo _bookingInfo;
        private IReadOnlyCollection<PanelInfo> _panelInfos = Array.Empty<PanelInfo>();

        public event PropertyChangedEventHandler PropertyChanged;

        public IReadOnlyCollection<RestrictedApp> RestrictedApps
        {
            get => _restrictedAppsContainer.RestrictedApps;

            set
            {
                // A null value never counts as equal, so it is stored and persisted; a stored null
                // is compared as an empty list, so assigning an empty list over it is skipped.
                if (value?.SequenceEqual(_restrictedAppsContainer.RestrictedApps ?? Array.Empty<RestrictedApp>()) == true)
                {
                    return;
                }

                _restrictedAppsContainer.RestrictedApps = value;
                // Blocks until the asynchronous save finishes, so listeners notified next see a
                // value that is already persisted.
                ServiceSystem.Communication.AddOrUpdateAsync(_restrictedAppsContainer, CancellationToken.None).GetAwaiter().GetResult();
                OnPropertyChanged();
            }
        }

        public IReadOnlyCollection<PanelInfo> PanelInfos
        {
            get => _panelInfos;

            set
            {
                // A null value would throw here; the comparison is by element order, so the same
                // panels in a new order count as a change.
                if (value.SequenceEqual(_panelInfos))
                {
                    return;
                }

                _panelInfos = value;

                // Panels that already have a transform keep it, and transforms of panels no longer
                // listed are not removed.
                foreach (var info in _panelInfos.Where(info => !PanelTransformsById.ContainsKey(info.Id)))
                {
                    // Writes into the existing dictionary rather than through the
                    // PanelTransformsById setter, so these default entries are neither saved to
                    // the file nor announced until the next real save.
                    PanelTransformsById[info.Id] = new Transform
                    {
                        Position = new Vector3(),
                        Rotation = new Vector3(),
                        Scale = new Vector3
                        {
                            X = 1.0F,
                            Y = 1.0F,
                            Z = 1.0F
                        }
                    };
                }

                OnPropertyChanged();
            }
        }

        public IDictionary<string, Transform> PanelTransformsById
        {
            get => _panelTransformsContainer.TransformsById;

            set
            {
                // DictionaryEqual is an extension whose code is not shown here; when it reports
                // equal, no file write or notification happens.
                if (value.DictionaryEqual(_panelTransformsContainer.TransformsById))
                {
                    return;
                }

                _panelTransformsContainer.TransformsById = value;
                SavePanelSettingsToJsonFile();
                OnPropertyChanged();
            }
        }

        public float PanelSharpnessMultiplier
        {
            get => _panelSharpnessMultiplierContainer.Multiplier;

            set
            {
                // float.Epsilon is the smallest positive float, so in practice only an identical
                // value is skipped: 1.0 to 1.0001 is saved and announced.
                if (Math.Abs(value - _panelSharpnessMultiplierContainer.Multiplier) < float.Epsilon)
                {
                    return;
                }

                _panelSharpnessMultiplierContainer.Multiplier = value;
                SavePanelSettingsToJsonFile();
                OnPropertyChanged();
            }
        }

        public HardwareInfo HardwareInfo
        {
            get => _hardwareInfo;

            set
            {
                // Uses whatever == the HardwareInfo type defines; these two properties are kept in
                // memory only.
                if (value == _hardwareInfo)
                {
                    return;
                }

                _hardwareInfo = value;
                OnPropertyChanged();
            }
        }

        public BookingInfo BookingInfo
        {
            get => _bookingInfo;

            set
            {
                if (value == _bookingInfo)
                {
                    return;
                }

                _bookingInfo = value;
                OnPropertyChanged();
            }
        }

        private DataStore()
        {
            // Runs synchronously inside the constructor; if nothing has been stored yet, an empty
            // container is used.
            _restrictedAppsContainer = ServiceSystem.Communication.GetAsync<RestrictedAppsContainer>(default(CancellationToken)).GetAwaiter().GetResult() ?? new RestrictedAppsContainer();

            PanelSettingsContainer panelSettingsContainer = null;

            try
            {
                if (File.Exists(Files.Settings.Panel))
                {
                    panelSettingsContainer = JsonConvert.DeserializeObject<PanelSettingsContainer>(File.ReadAllText(Files.Settings.Panel));
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Tried loading the panel settings from the file at '{0}'.", Files.Settings.Panel);
            }

            // The file is used only when both parts are present; if either is missing, both come
            // from the embedded defaults, so a half-valid file is ignored entirely.
            if (panelSettingsContainer?.TransformsContainer == null
                || panelSettingsContainer.SharpnessMultiplierContainer == null)
            {
                panelSettingsContainer = JsonConvert.DeserializeObject<PanelSettingsContainer>(Properties.Resources.DefaultPanelSettings);
                _logger.Info("Using the included panel settings.");
            }
            else
            {
                _logger.Info("Using the panel settings from the file at '{0}'.", Files.Settings.Panel);
            }

            // The fallbacks cover embedded defaults that lack either part.
            _panelTransformsContainer = panelSettingsContainer.TransformsContainer ?? new PanelTransformsContainer();
            _panelSharpnessMultiplierContainer = panelSettingsContainer.SharpnessMultiplierContainer ?? new PanelSharpnessMultiplierContainer();
        }

        private void SavePanelSettingsToJsonFile()
        {
            try
            {
                var panelSettingsContainer = new PanelSettingsContainer
                {
                    TransformsContainer = _panelTransformsContainer,
                    SharpnessMultiplierContainer = _panelSharpnessMultiplierContainer
                };

                // Overwrites the whole file with indented JSON; a failure is only logged, so the
                // in-memory value still changes and listeners are still notified.
                File.WriteAllText(Files.Settings.Panel, JsonConvert.SerializeObject(panelSettingsContainer, Formatting.Indented));
            }
            catch (Exception e)
            {
                _logger.Error(e, "Tried saving the panel settings to a file at '{0}'.", Files.Settings.Panel);
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, for example "PanelInfos".
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        private sealed class RestrictedAppsContainer : IPersistable
        {
            public IReadOnlyCollection<RestrictedApp> RestrictedApps;
        }
    }
}
