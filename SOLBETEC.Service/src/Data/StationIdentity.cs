/*
 * Identifies this station by ID and token along with the running application's product version.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
using ValvaTec.Communication.Data.Models;

namespace SOLBETEC.Service.Data
{
    [ExcludeFromCodeCoverage]
    internal sealed class StationIdentity
    {
        public string Id;
        public string Token;
        /// <summary>
        /// Captured when each instance is constructed.
        /// </summary>
        public string Version = Application.ProductVersion;
    }
}
