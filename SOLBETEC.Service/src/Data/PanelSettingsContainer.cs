using System.Collections.Generic;
using Transform = SOLBETEC.IPC.Transform;

namespace SOLBETEC.Service.Data
{
	/// <summary>
	/// The panel settings file: the panel transforms and the sharpness multiplier.
	/// </summary>
	internal sealed class PanelSettingsContainer
	{
		public PanelTransformsContainer TransformsContainer;

		public PanelSharpnessMultiplierContainer SharpnessMultiplierContainer;
	}

	internal sealed class PanelTransformsContainer
	{
		public IDictionary<string, Transform> TransformsById = new Dictionary<string, Transform>();
	}

	internal sealed class PanelSharpnessMultiplierContainer
	{
		public float Multiplier = 1.0F;
	}
}
