using System;
using System.Windows.Forms;
using NLog;
using SOLBETEC.Service.Systems.ContentDistribution;
using SOLBETEC.Service.Utilities;

namespace SOLBETEC.Service.UI
{
	/// <summary>
	/// Lists the titles pinned to a build and unpins the one chosen.
	/// </summary>
	internal sealed class UnpinGameForm : Form
	{
		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

		internal readonly ListBox cavesListBox = new ListBox { Width = 400, Height = 150 };
		internal readonly Button unpinButton = new Button { Text = "Unpin", AutoSize = true };
		internal readonly Label statusLabel = new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(400, 0) };

		public UnpinGameForm()
		{
			Name = nameof(UnpinGameForm);
			Text = $"{Application.ProductName} - Unpin Game";
			StartPosition = FormStartPosition.CenterScreen;
			AutoSize = true;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;

			var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(10) };
			layout.Controls.AddRange(new Control[] { new Label { Text = "Pinned games", AutoSize = true }, cavesListBox, unpinButton, statusLabel });
			Controls.Add(layout);

			// Only pinned titles are listed.
			Load += async (_, _) => await SwitchGameBuildForm.CaveItem.FillAsync(cavesListBox, statusLabel, cave => cave.pinned);
			unpinButton.Click += async (_, _) =>
			{
				// Ignored until a title is selected.
				if (!(cavesListBox.SelectedItem is SwitchGameBuildForm.CaveItem caveItem)) return;
				unpinButton.Enabled = false;
				try
				{
					await Singleton<ContentDistributionSystem>.Instance.UnpinCave(caveItem.Cave);
					_logger.Info("Unpinned '{0}'.", caveItem);
					// Refilled so the unpinned title drops out. FillAsync reports its own
					// failures, so the catch below only sees unpinning errors.
					await SwitchGameBuildForm.CaveItem.FillAsync(cavesListBox, statusLabel, cave => cave.pinned);
				}
				catch (Exception exception)
				{
					_logger.Error(exception, "Tried unpinning '{0}'.", caveItem);
					statusLabel.Text = "Unpinning failed: " + exception.Message;
				}
				finally
				{
					// Re-enabled in every case so the user can try again.
					unpinButton.Enabled = true;
				}
			};
		}
	}
}
