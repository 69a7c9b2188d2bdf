using System.Windows.Forms;

namespace SOLBETEC.Service.UI
{
	/// <summary>
	/// Shown when the service is asked to stop during an update: the update goes on, and the user
	/// picks whether the service restarts or quits when it is done. Closing hides the form, so the
	/// choice stays readable.
	/// </summary>
	internal sealed class UpdateInProgressForm : Form
	{
		internal readonly RadioButton restartRadioButton = new RadioButton { Text = "Restart when the update is done", AutoSize = true, Checked = true };
		internal readonly RadioButton quitRadioButton = new RadioButton { Text = "Quit when the update is done", AutoSize = true };

		public UpdateInProgressForm()
		{
			Name = nameof(UpdateInProgressForm);
			Text = $"{Application.ProductName} - Update in Progress";
			StartPosition = FormStartPosition.CenterScreen;
			AutoSize = true;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;

			var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(10) };
			layout.Controls.Add(new Label { Text = "An update is being installed. Please wait.", AutoSize = true });
			layout.Controls.Add(restartRadioButton);
			layout.Controls.Add(quitRadioButton);
			Controls.Add(layout);
		}

		protected override void OnFormClosing(FormClosingEventArgs eventArgs)
		{
			if (eventArgs.CloseReason == CloseReason.UserClosing)
			{
				eventArgs.Cancel = true;
				Hide();
			}

			base.OnFormClosing(eventArgs);
		}
	}
}
