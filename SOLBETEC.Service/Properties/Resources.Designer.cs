using System.Drawing;
using System.Globalization;
using System.IO;
using System.Resources;

namespace SOLBETEC.Service.Properties
{
	/// <summary>
	/// Typed access to Resources.resx.
	/// </summary>
	internal static class Resources
	{
		private static ResourceManager _resourceManager;

		internal static ResourceManager ResourceManager => _resourceManager ?? (_resourceManager = new ResourceManager("SOLBETEC.Service.Properties.Resources", typeof(Resources).Assembly));

		internal static CultureInfo Culture { get; set; }

		/// <summary>
		/// The tray icon; the resource holds the bytes of an .ico file.
		/// </summary>
		internal static Icon Icon => new Icon(new MemoryStream((byte[])ResourceManager.GetObject(nameof(Icon), Culture)));

		/// <summary>
		/// The panel transforms and sharpness used when no panel settings file exists.
		/// </summary>
		internal static string DefaultPanelSettings => ResourceManager.GetString(nameof(DefaultPanelSettings), Culture);

		/// <summary>
		/// The credential of the cloud log target.
		/// </summary>
		internal static string GoogleCredential => ResourceManager.GetString(nameof(GoogleCredential), Culture);
	}
}
