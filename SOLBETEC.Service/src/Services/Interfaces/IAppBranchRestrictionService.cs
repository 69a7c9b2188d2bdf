/*
 * Answers whether an app, by id, is in an allowed branch.
 */
namespace SOLBETEC.Service.Services.Interfaces
{
    internal interface IAppBranchRestrictionService
    {
        bool IsAppInAllowedBranch(string appId);
    }
}
