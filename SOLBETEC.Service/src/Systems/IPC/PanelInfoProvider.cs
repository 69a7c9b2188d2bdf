/*
 * Bridges the station UI panels to an IPC client. It pushes texture, panel layout, panel transform
 * and sharpness changes to client callbacks, and feeds the client's pointer input into the
 * offscreen browser. Data store property changes drive most notifications, and each subscription
 * also sends the current value at once. Transforms coming back from the client are written to the
 * store without being echoed back. A panel can be reset to its default transform from the embedded
 * default settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CefSharp;
using CefSharp.OffScreen;
using JetBrains.Annotations;
using Newtonsoft.Json;
using SOLBETEC.IPC;
using SOLBETEC.Service.Data;
using SOLBETEC.Service.Properties;
using SOLBETEC.Service.Systems.StationUI;
using SOLBETEC.Service.Extensions;
using SOLBETEC.Service.Utilities;
using CefEventFlags = CefSharp.CefEventFlags;
using MouseEvent = CefSharp.MouseEvent;
using PanelInfo = SOLBETEC.IPC.PanelInfo;

namespace SOLBETEC.Service.Systems.IPC
{
    internal sealed class PanelInfoProvider : IpcInfoProviderBase, IPanelInfoProvider
    {
        private TextureInfo? _textureInfo;
        private Func<TextureInfo?, bool> _textureChangeSubscription;
        private Func<PanelInfo[], bool> _panelsChangeSubscription;
        private Func<IDictionary<string, Transform>, bool> _panelTransformsChangeSubscription;
        private Func<float, bool> _panelSharpnessMultiplierChangeSubscription;
        /// <summary>
        /// Last pressed state, used to turn successive pointer samples into press, release or move
        /// events.
        /// </summary>
        private bool _wasPointerPressed;

        [UsedImplicitly]
        public PanelInfoProvider()
        {
            // Listening starts at construction, before any client subscribes. Notify does nothing
            // while a subscription is null.
            Singleton<DataStore>.Instance.PropertyChanged += OnPropertyChanged;
        }

        public override void ResetAllSubscriptions()
        {
            _textureChangeSubscription = null;
            _panelsChangeSubscription = null;
            _panelTransformsChangeSubscription = null;
            _panelSharpnessMultiplierChangeSubscription = null;
        }

        public void SetTextureInfo(TextureInfo? value)
        {
            // Notifies only on an actual change, so repeated identical values send nothing.
            if (_textureInfo == value)
            {
                return;
            }

            _textureInfo = value;
            Notify(_textureChangeSubscription, _textureInfo);
        }

        public void SubscribeToTextureChanges(Func<TextureInfo?, bool> subscription)
        {
            _textureChangeSubscription = subscription;
            Notify(_textureChangeSubscription, _textureInfo);
        }

        public void SubscribeToPanelChanges(Func<PanelInfo[], bool> subscription)
        {
            _panelsChangeSubscription = subscription;
            NotifyAboutPanelInfos();
        }

        public void SubscribeToPanelTransformChanges(Func<IDictionary<string, Transform>, bool> subscription)
        {
            _panelTransformsChangeSubscription = subscription;
            Notify(_panelTransformsChangeSubscription, Singleton<DataStore>.Instance.PanelTransformsById);
        }

        public void SubscribeToPanelSharpnessMultiplierChanges(Func<float, bool> subscription)
        {
            _panelSharpnessMultiplierChangeSubscription = subscription;
            Notify(_panelSharpnessMultiplierChangeSubscription, Singleton<DataStore>.Instance.PanelSharpnessMultiplier);
        }

        public void HandlePointerState(Vector2 position, bool isPressed)
        {
            // Coordinates are rounded with Math.Round's default round-half-to-even rule, so 10.5
            // becomes 10 and 11.5 becomes 12. Moves made while pressed carry the left-button flag.
            MouseEvent mouseEvent = new MouseEvent((int) Math.Round(position.X), (int) Math.Round(position.Y), isPressed ? CefEventFlags.LeftMouseButton : CefEventFlags.None);

            ChromiumWebBrowser browser = Singleton<StationUiSystem>.Instance.Browser;
            CefSharp.IBrowserHost browserHost = browser?.GetBrowserHost();
            if (browserHost != null)
            {
                // The samples false, true, true, false produce a move, a button down, a move, and
                // then a button up. The true argument marks the release.
                if (_wasPointerPressed && !isPressed)
                {
                    browserHost.SendMouseClickEvent(mouseEvent, CefSharp.MouseButtonType.Left, true, 1);
                }
                else if (!_wasPointerPressed && isPressed)
                {
                    browserHost.SendMouseClickEvent(mouseEvent, CefSharp.MouseButtonType.Left, false, 1);
                }
                else
                {
                    browserHost.SendMouseMoveEvent(mouseEvent, false);
                }
            }

            // Updated even when no browser exists, so the next sample is always compared with the
            // latest input.
            _wasPointerPressed = isPressed;
        }

        public void PanelTransformsChanged(IDictionary<string, Transform> transformsById)
        {
            if (transformsById != null)
            {
                // The handler is detached around the store, so the client's own transforms are not
                // sent straight back to it. A null dictionary is ignored.
                Singleton<DataStore>.Instance.PropertyChanged -= OnPropertyChanged;
                Singleton<DataStore>.Instance.PanelTransformsById = transformsById;
                Singleton<DataStore>.Instance.PropertyChanged += OnPropertyChanged;
            }
        }

        public void ResetPanel(string panelId)
        {
            if (string.IsNullOrEmpty(panelId))
            {
                return;
            }

            // Defaults are parsed from the embedded JSON resource on every call.
            PanelSettingsContainer defaultContainer = JsonConvert.DeserializeObject<PanelSettingsContainer>(Resources.DefaultPanelSettings);
            if (defaultContainer.TransformsContainer == null)
            {
                return;
            }

            // Copies the current transforms and replaces only the one panel, so the setter
            // receives a new dictionary.
            IDictionary<string, Transform> newPanels = new Dictionary<string, Transform>(Singleton<DataStore>.Instance.PanelTransformsById);
            newPanels[panelId] = defaultContainer.TransformsContainer.TransformsById[panelId];

            // Set on a background task with the handler still attached, so the reset transforms
            // are pushed to the client. The method returns before the store is updated.
            Task.Run(() => Singleton<DataStore>.Instance.PanelTransformsById = newPanels);
        }

        public bool GetPanelEditorEnabled()
        {
            return LaunchArguments.Toggles[LaunchArguments.ToggleArgument.AllowPanelEditor];
        }

        /// <summary>
        /// Other property names are ignored. Texture changes arrive only through SetTextureInfo.
        /// </summary>
        private void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
        {
            switch (eventArgs.PropertyName)
            {
                case nameof(DataStore.PanelInfos):
                    NotifyAboutPanelInfos();
                    break;
                case nameof(DataStore.PanelTransformsById):
                    Notify(_panelTransformsChangeSubscription, Singleton<DataStore>.Instance.PanelTransformsById);
                    break;
                case nameof(DataStore.PanelSharpnessMultiplier):
                    Notify(_panelSharpnessMultiplierChangeSubscription, Singleton<DataStore>.Instance.PanelSharpnessMultiplier);
                    break;
            }
        }

        private void NotifyAboutPanelInfos()
        {
            // Only panels with launcher usage are sent, converted to their IPC form. A store with
            // none of them yields an empty array.
            Notify(_panelsChangeSubscription,
                Singleton<DataStore>.Instance.PanelInfos
                    .Where(info => info.Usage == Data.PanelUsage.Launcher)
                    .Select(info => new PanelInfo
                    {
                        Id = info.Id,
                        ModalParentId = info.ModalParentId,
                        RenderRectangle = info.RenderRectangle.ToIpc(),
                        CollisionRectangles = info.CollisionRectangles.Select(rectangle => rectangle.ToIpc()).ToArray()
                    })
                    .ToArray()
            );
        }
    }
}
