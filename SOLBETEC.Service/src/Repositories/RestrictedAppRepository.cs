/*
 * Supplies restricted-app lists either from the shared in-memory DataStore or by downloading a
 * JSON array from a given URI and deserializing it. The URI overload returns null instead of
 * throwing on failure. It logs content that fails to parse as an error and any other failure as a
 * warning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Newtonsoft.Json;
using NLog;
using SOLBETEC.Service.Data;
using SOLBETEC.Service.Repositories.Interfaces;
using SOLBETEC.Service.Utilities;

namespace SOLBETEC.Service.Repositories
{
    internal sealed class RestrictedAppRepository : IKeyedDataRepository<Uri, IEnumerable<RestrictedApp>>
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public IEnumerable<RestrictedApp> GetData()
        {
            return Singleton<DataStore>.Instance.RestrictedApps;
        }

        public IEnumerable<RestrictedApp> GetData(Uri uri)
        {
            IEnumerable<RestrictedApp> apps;

            try
            {
                using (WebResponse webResponse = WebRequest.Create(uri.ToString()).GetResponse())
                using (Stream stream = webResponse.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream ?? throw new InvalidOperationException()))
                {
                    // The whole body is read into a string before parsing. A JSON null literal
                    // also yields null here, so callers must treat null as no data whatever the
                    // cause.
                    apps = JsonConvert.DeserializeObject<IEnumerable<RestrictedApp>>(reader.ReadToEnd());
                }
            }
            catch (JsonException exception)
            {
                _logger.Error(exception, "Failed to deserialize the restricted app data.");
                return null;
            }
            catch (Exception exception)
            {
                _logger.Warn(exception, "Failed getting data from web request.");
                return null;
            }

            return apps;
        }
    }
}
