using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using SOLBETEC.Service.Data;
using SOLBETEC.Service.Repositories.Interfaces;
using SOLBETEC.Service.Services.Interfaces;

namespace SOLBETEC.Service.Services
{
    /// <summary>
    /// Checks a Steam app's installed branch against the downloaded branch restrictions.
    /// </summary>
    internal sealed class SteamAppBranchRestrictionService : IAppBranchRestrictionService
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly IKeyedDataRepository<Uri, IEnumerable<RestrictedApp>> _repository;
        private readonly IInstalledBranchService _installedBranchService;

        public SteamAppBranchRestrictionService(IKeyedDataRepository<Uri, IEnumerable<RestrictedApp>> repositoryIn, IInstalledBranchService installedBranchServiceIn)
        {
            _repository = repositoryIn;
            _installedBranchService = installedBranchServiceIn;
        }

        /// <summary>
        /// An app without restrictions is allowed. A restricted app is allowed only when its app
        /// manifest names one of its allowed branches; without a manifest its branch is unknown
        /// and it is refused.
        /// </summary>
        public bool IsAppInAllowedBranch(string appId)
        {
            var restrictedApp = _repository.GetData()?.FirstOrDefault(app => app.AppId == appId);
            if (restrictedApp == null)
                return true;

            var manifestFilePath = _installedBranchService.GetSteamAppIdManifestFilePath(appId);
            if (manifestFilePath == null)
            {
                _logger.Warn("Unable to find the app manifest of restricted Steam app '{appId}'.", appId);
                return false;
            }

            var branchName = _installedBranchService.GetInstalledBranchName(manifestFilePath);
            var isAllowed = restrictedApp.AllowedBranches?.Contains(branchName) == true;
            _logger.Info("Steam app '{appId}' is installed on branch '{branchName}', which is {allowed}.", appId, branchName, isAllowed ? "allowed" : "not allowed");
            return isAllowed;
        }
    }
}
