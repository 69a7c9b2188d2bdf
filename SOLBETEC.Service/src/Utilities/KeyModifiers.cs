using System;

namespace SOLBETEC.Service.Utilities
{
	/// <summary>
	/// The modifier flags of a system-wide hot key, as the Win32 hot key API numbers them.
	/// </summary>
	[Flags]
	internal enum KeyModifiers
	{
		None = 0,
		Alt = 1,
		Control = 2,
		Shift = 4,
		Windows = 8,
		NoRepeat = 0x4000
	}
}
