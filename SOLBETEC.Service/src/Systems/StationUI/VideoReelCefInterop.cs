/*
 * Provides a video reel variant of the page interop in which every abstract command is a no-op.
 * Only the inherited identity, file-cache and state-notification members do any work.
 */
using System.Windows.Forms;
using NLog;
using SOLBETEC.Service.Data;
using SOLBETEC.Service.Utilities;
using ValvaTec.Communication.Data.Models;
using static SOLBETEC.Service.Utilities.StringExtensions;

// Ignoring naming conventions cause we need to match the JavaScript methodology.
// ReSharper disable InconsistentNaming
// ReSharper disable IdentifierTypo
namespace SOLBETEC.Service.Systems.StationUI
{
    internal sealed class VideoReelCefInterop : CefInteropBase
    {
        /// <summary>
        /// Change notifications are accepted and discarded.
        /// </summary>
        public override void PanelsChanged(string json)
        {

        }

        public override void StationChanged(string json)
        {

        }

        public override void GamesChanged(string json)
        {

        }

        public override void BookingChanged(string json)
        {
           
        }

        /// <summary>
        /// Returns an empty string rather than null, and no game is started.
        /// </summary>
        public override string StartGame(string json)
        {
            return string.Empty;
        }

        public override void CancelLaunch()
        {
           
        }

        public override void QuitCurrentApp()
        {

        }

        public override void RestartBrowser()
        {

        }

        public override void RestartBackgroundService()
        {
            
        }

        /// <summary>
        /// Dashboard, idle and audio settings are ignored.
        /// </summary>
        public override void SetDashboard(string json)
        {
           
        }

        public override void ForceSetIdle(string json)
        {
           
        }

        public override void SetAudio(string json)
        {

        }

        public override void InsertSession(string json)
        {

        }

        /// <summary>
        /// Returns an empty string instead of session data; inserts and deletes are ignored as
        /// well.
        /// </summary>
        public override string GetAllSessions()
        {
            return string.Empty;
        }

        public override void DeleteAllSessions()
        {

        }
    }
}
// ReSharper restore IdentifierTypo
// ReSharper restore InconsistentNaming
