using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using SOLBETEC.Service.Data;
using SOLBETEC.Service.Utilities;
using Transform = SOLBETEC.IPC.Transform;
using Vector3 = SOLBETEC.IPC.Vector3;

namespace SOLBETEC.Service.UI
{
	/// <summary>
	/// Edits the stored transform of each panel and the panel sharpness multiplier; Apply saves
	/// them through the data store, which tells the station UI and the launcher.
	/// </summary>
	internal sealed class PanelEditorForm : Form
	{
		internal readonly ComboBox panelComboBox = new ComboBox { Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
		/// <summary>
		/// One per entry of _transformFields, in the same order: 0 to 2 position, 3 to 5 rotation,
		/// 6 to 8 scale. ShowTransform and Apply rely on this order.
		/// </summary>
		internal readonly NumericUpDown[] transformUpDowns;
		/// <summary>
		/// Sharpness runs from 0.1 to 10 in steps of 0.1.
		/// </summary>
		internal readonly NumericUpDown sharpnessUpDown = NewUpDown(0.1M, 10M, 0.1M);
		internal readonly Button applyButton = new Button { Text = "Apply", AutoSize = true };

		private static readonly string[] _transformFields =
		{
			"Position X", "Position Y", "Position Z", "Rotation X", "Rotation Y", "Rotation Z", "Scale X", "Scale Y", "Scale Z"
		};

		public PanelEditorForm()
		{
			Name = nameof(PanelEditorForm);
			Text = $"{Application.ProductName} - Panel Editor";
			StartPosition = FormStartPosition.CenterScreen;
			AutoSize = true;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;

			// Each transform field runs from -100 to 100 in steps of 0.01, shown with 3 decimals.
			transformUpDowns = _transformFields.Select(_ => NewUpDown(-100M, 100M, 0.01M)).ToArray();

			var layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(10) };
			void AddRow(string label, Control control)
			{
				layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
				layout.Controls.Add(control);
			}

			AddRow("Panel", panelComboBox);
			for (var index = 0; index < _transformFields.Length; index++)
			{
				AddRow(_transformFields[index], transformUpDowns[index]);
			}

			AddRow("Sharpness multiplier", sharpnessUpDown);
			AddRow(string.Empty, applyButton);
			Controls.Add(layout);

			var dataStore = Singleton<DataStore>.Instance;
			panelComboBox.Items.AddRange(dataStore.PanelTransformsById.Keys.OrderBy(id => id).Cast<object>().ToArray());
			panelComboBox.SelectedIndexChanged += (_, _) => ShowTransform(dataStore.PanelTransformsById[(string)panelComboBox.SelectedItem]);
			// Setting a NumericUpDown value outside its range throws, so the stored value is
			// clamped first; a stored 25 shows as 10.
			sharpnessUpDown.Value = Clamp(sharpnessUpDown, dataStore.PanelSharpnessMultiplier);
			if (panelComboBox.Items.Count > 0)
			{
				// This raises SelectedIndexChanged and shows the first panel. With no panels the
				// fields keep their defaults.
				panelComboBox.SelectedIndex = 0;
			}

			applyButton.Click += (_, _) => Apply();
		}

		private static NumericUpDown NewUpDown(decimal minimum, decimal maximum, decimal increment) =>
			new NumericUpDown { Minimum = minimum, Maximum = maximum, Increment = increment, DecimalPlaces = 3, Width = 100 };

		private static decimal Clamp(NumericUpDown upDown, float value) => Math.Min(upDown.Maximum, Math.Max(upDown.Minimum, (decimal)value));

		private void ShowTransform(Transform transform)
		{
			var values = new[]
			{
				transform.Position.X, transform.Position.Y, transform.Position.Z,
				transform.Rotation.X, transform.Rotation.Y, transform.Rotation.Z,
				transform.Scale.X, transform.Scale.Y, transform.Scale.Z
			};
			for (var index = 0; index < values.Length; index++)
			{
				transformUpDowns[index].Value = Clamp(transformUpDowns[index], values[index]);
			}
		}

		private void Apply()
		{
			var dataStore = Singleton<DataStore>.Instance;
			if (panelComboBox.SelectedItem is string panelId)
			{
				float Value(int index) => (float)transformUpDowns[index].Value;
				// A copy with only the selected panel replaced; assigning a new dictionary is what
				// goes through the store's setter.
				var transforms = new Dictionary<string, Transform>(dataStore.PanelTransformsById)
				{
					[panelId] = new Transform
					{
						Position = new Vector3 { X = Value(0), Y = Value(1), Z = Value(2) },
						Rotation = new Vector3 { X = Value(3), Y = Value(4), Z = Value(5) },
						Scale = new Vector3 { X = Value(6), Y = Value(7), Z = Value(8) }
					}
				};
				dataStore.PanelTransformsById = transforms;
			}

			// Saved even when no panel is selected.
			dataStore.PanelSharpnessMultiplier = (float)sharpnessUpDown.Value;
		}
	}
}
