/*
 * Shared connection constants and provider contracts. Providers push texture, panel, transform,
 * sharpness and billboard updates to subscribed callbacks, and they accept pointer input,
 * transform edits, panel resets and content launches.
 */
using System;
using System.Collections.Generic;

namespace SOLBETEC.IPC
{
	static public class Configuration
	{
		public const string HostName = "ValvaTec-IPC";
		public const int TcpPortNumber = 3190;

		public const float OnePanelPixelInMeters = 1000f;
	}

	public interface IPanelInfoProvider
	{
		/// <summary>
		/// The texture argument is nullable, so subscribers must handle receiving null.
		/// </summary>
		void SubscribeToTextureChanges(Func<TextureInfo?, bool> subscription);
		void SubscribeToPanelChanges(Func<PanelInfo[], bool> subscription);
		void SubscribeToPanelTransformChanges(Func<IDictionary<string, Transform>, bool> subscription);
		void SubscribeToPanelSharpnessMultiplierChanges(Func<float, bool> subscription);

		void HandlePointerState(Vector2 position, bool isPressed);
		void PanelTransformsChanged(IDictionary<string, Transform> transformsById);
		void ResetPanel(string panelId);
		bool GetPanelEditorEnabled();
	}

	public interface IBillboardInfoProvider
	{
		void SubscribeToBillboardChanges(Func<BillboardInfo[], bool> subscription);
	}

	public interface ILaunchControlProvider
	{
		string StartContent(string uuid, bool restartIfRunning);
	}

	[Serializable]
	public sealed class PanelInfo
	{
		public string Id = String.Empty;
		public string ModalParentId;
		/// <summary>
		/// CollisionRectangles starts as an empty array rather than null, while ModalParentId has
		/// no default and stays null until assigned.
		/// </summary>
		public Rectangle[] CollisionRectangles = new Rectangle[0]; // in pixels
		public Rectangle RenderRectangle; // in pixels
	}

	public enum BillboardOrientation
	{
		Portrait,
		Landscape,
		Square,
		Half,
		Full
	}

	public enum BannerType
	{
		Station,
		Launcher
	}
}
