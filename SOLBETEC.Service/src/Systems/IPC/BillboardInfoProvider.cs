/*
 * Keeps a local cache of an experience's banner images and tells the IPC client which billboards
 * are available. On each experience change it downloads any missing launcher and station banners
 * into the banner cache directory. It then builds the billboard list pointing at the local files
 * and pushes a copy of that list to the subscribed callback. Subscribing sends the current list at
 * once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using JetBrains.Annotations;
using SOLBETEC.IPC;
using SOLBETEC.Service.Data;
using SOLBETEC.Service.Utilities;
using Zyan.Communication.Protocols.Tcp.DuplexChannel;

namespace SOLBETEC.Service.Systems.IPC
{
    internal sealed class BillboardInfoProvider : IpcInfoProviderBase, IBillboardInfoProvider
    {
        /// <summary>
        /// Replaced as a whole by CacheBannersAsync and never changed in place. It starts empty, so
        /// an early subscriber receives an empty array.
        /// </summary>
        private BillboardInfo[] _billboards = Array.Empty<BillboardInfo>();
        private Func<BillboardInfo[], bool> _billboardsChangeSubscription;

        [UsedImplicitly]
        public BillboardInfoProvider()
        {
            // Notification waits for caching, so the pushed list reflects the banners of the
            // experience just received.
            ServiceSystem.Communication.SubscribeAsync<ValvaTec.Communication.Data.Models.Experience>(true, async _ =>
            {
                await CacheBannersAsync().ConfigureAwait(false);
                NotifyAboutBillboardsChanged();
            });
        }

        public override void ResetAllSubscriptions()
        {
            _billboardsChangeSubscription = null;
        }

        public void SubscribeToBillboardChanges(Func<BillboardInfo[], bool> subscription)
        {
            _billboardsChangeSubscription = subscription;
            NotifyAboutBillboardsChanged();
        }

        private async Task CacheBannersAsync()
        {
            var billboards = new List<BillboardInfo>();
            ValvaTec.Communication.Data.Models.Experience experience = await ServiceSystem.Communication.GetAsync<ValvaTec.Communication.Data.Models.Experience>().ConfigureAwait(false);
            // No experience or no banners clears the list. The caller still notifies, so the
            // client receives an empty array.
            if (experience?.Banners == null)
            {
                _billboards = Array.Empty<BillboardInfo>();
                return;
            }

            string cacheDirectoryPath = Paths.Directories.Data.Caches.Banners;
            if (!Directory.Exists(cacheDirectoryPath))
            {
                Directory.CreateDirectory(cacheDirectoryPath);
            }

            foreach (var banner in experience.Banners)
            {
                // Banners of any other type are left out entirely.
                if (banner.Type == ValvaTec.Communication.Data.Models.BannerType.Launcher || banner.Type == ValvaTec.Communication.Data.Models.BannerType.Station)
                {
                    // The cache key is the banner id plus the URL's extension: id 42 with an image
                    // URL ending in .png is stored as 42.png. An existing file is reused without
                    // checking whether the remote image changed.
                    string fileName = banner.Id + Path.GetExtension(banner.ImageUrl);
                    string cacheFilePath = Path.Combine(cacheDirectoryPath, fileName);
                    if (!File.Exists(cacheFilePath))
                    {
                        try
                        {
                            using (var client = new WebClient())
                            {
                                await client.DownloadFileTaskAsync(new Uri(banner.ImageUrl), cacheFilePath).ConfigureAwait(false);
                            }
                        }
                        catch (Exception exception)
                        {
                            Logger.Error(exception, "Tried downloading banner image from '{url}'.", banner.ImageUrl);
                            try
                            {
                                // Removes any partly written file so a later run does not take it
                                // for a cached image. The banner is left out of this list.
                                File.Delete(cacheFilePath);
                            }
                            catch
                            {
                                // ignored
                            }

                            continue;
                        }
                    }

                    // Any type other than Station maps to Launcher, and at this point only
                    // Launcher can reach that branch.
                    BannerType type = banner.Type == ValvaTec.Communication.Data.Models.BannerType.Station ? BannerType.Station : BannerType.Launcher;
                    BillboardOrientation orientation;
                    switch (banner.Size)
                    {
                        case ValvaTec.Communication.Data.Models.BannerSize.Square:
                            orientation = BillboardOrientation.Square;
                            break;
                        case ValvaTec.Communication.Data.Models.BannerSize.Portrait:
                            orientation = BillboardOrientation.Portrait;
                            break;
                        case ValvaTec.Communication.Data.Models.BannerSize.Landscape:
                            orientation = BillboardOrientation.Landscape;
                            break;
                        case ValvaTec.Communication.Data.Models.BannerSize.Full:
                            orientation = BillboardOrientation.Full;
                            break;
                        case ValvaTec.Communication.Data.Models.BannerSize.Half:
                            orientation = BillboardOrientation.Half;
                            break;
                        // Unrecognised sizes fall back to Portrait.
                        default:
                            orientation = BillboardOrientation.Portrait;
                            break;
                    }

                    // ImageUrl carries the local cache path, not the remote URL.
                    BillboardInfo info = new BillboardInfo {Type = type, Orientation = orientation, Id = banner.Id, ImageUrl = cacheFilePath};
                    billboards.Add(info);
                }
            }

            _billboards = billboards.ToArray();
        }

        private void NotifyAboutBillboardsChanged()
        {
            // Sends a copy, so the array the client gets is separate from the provider's field.
            Notify(_billboardsChangeSubscription, _billboards.ToArray());
        }
    }
}
