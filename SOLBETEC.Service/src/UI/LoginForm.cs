using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using NLog;
using SOLBETEC.Service.Systems;
using SOLBETEC.Service.Utilities;
using ValvaTec.Communication.Data.Models;

namespace SOLBETEC.Service.UI
{
	/// <summary>
	/// First-time setup: logs in to the backend, then lets the user pick a location and one of its
	/// stations or name a new one, and starts the service.
	/// </summary>
	internal sealed class LoginForm : Form
	{
		/// <summary>
		/// Always the first entry of the station list, so index 0 there means creating a new
		/// station rather than picking an existing one.
		/// </summary>
		private const string NewStationItem = "(New station)";

		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

		internal readonly TextBox emailTextBox = new TextBox { Width = 260 };
		internal readonly TextBox passwordTextBox = new TextBox { Width = 260, UseSystemPasswordChar = true };
		internal readonly Button logInButton = new Button { Text = "Log In", AutoSize = true };
		internal readonly ComboBox locationComboBox = new ComboBox { Width = 260, DropDownStyle = ComboBoxStyle.DropDownList, Enabled = false };
		internal readonly ComboBox stationComboBox = new ComboBox { Width = 260, DropDownStyle = ComboBoxStyle.DropDownList, Enabled = false };
		internal readonly TextBox stationNameTextBox = new TextBox { Width = 260, Enabled = false };
		internal readonly Button confirmButton = new Button { Text = "Set Up Station", AutoSize = true, Enabled = false };
		internal readonly Label errorLabel = new Label { AutoSize = true, ForeColor = Color.Firebrick, MaximumSize = new Size(360, 0) };

		private IReadOnlyList<AvailableLocation> _locations = Array.Empty<AvailableLocation>();

		public LoginForm()
		{
			Name = nameof(LoginForm);
			Text = $"{Application.ProductName} - Setup";
			StartPosition = FormStartPosition.CenterScreen;
			AutoSize = true;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;

			var layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(10) };
			void AddRow(string label, Control control)
			{
				layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
				layout.Controls.Add(control);
			}

			AddRow("E-mail", emailTextBox);
			AddRow("Password", passwordTextBox);
			AddRow(string.Empty, logInButton);
			AddRow("Location", locationComboBox);
			AddRow("Station", stationComboBox);
			AddRow("New station name", stationNameTextBox);
			AddRow(string.Empty, confirmButton);
			layout.Controls.Add(errorLabel);
			layout.SetColumnSpan(errorLabel, 2);
			Controls.Add(layout);
			AcceptButton = logInButton;

			logInButton.Click += async (_, _) => await LogInAsync();
			locationComboBox.SelectedIndexChanged += (_, _) => ShowStationsOfSelectedLocation();
			// The name box is enabled only while the new-station entry is chosen; Equals also
			// copes with no selection.
			stationComboBox.SelectedIndexChanged += (_, _) => stationNameTextBox.Enabled = Equals(stationComboBox.SelectedItem, NewStationItem);
			confirmButton.Click += async (_, _) => await SetUpStationAsync();
		}

		private async System.Threading.Tasks.Task LogInAsync()
		{
			errorLabel.Text = string.Empty;
			logInButton.Enabled = false;
			try
			{
				var (canPairStations, _, locations, loginSuccess) = await ServiceSystem.Communication.LogInAsync(emailTextBox.Text, passwordTextBox.Text);
				if (!loginSuccess)
				{
					errorLabel.Text = "The e-mail or password is wrong.";
					return;
				}

				// Compared with false rather than negated, so a null value, if the type allows
				// one, does not block the account.
				if (canPairStations == false)
				{
					errorLabel.Text = "This account may not set up stations.";
					return;
				}

				// A null location list is treated as empty. The order must match the combo box,
				// since stations are looked up by its selected index.
				_locations = locations ?? Array.Empty<AvailableLocation>();
				locationComboBox.Items.Clear();
				locationComboBox.Items.AddRange(_locations.Select(location => (object)location.Title).ToArray());
				locationComboBox.Enabled = true;
				stationComboBox.Enabled = true;
				confirmButton.Enabled = true;
				// From here Enter confirms the station instead of logging in again.
				AcceptButton = confirmButton;
				// Setting index 0 raises SelectedIndexChanged, which fills the stations. With no
				// locations no event fires, so the station list is filled directly and still
				// offers the new-station entry.
				if (locationComboBox.Items.Count > 0)
				{
					locationComboBox.SelectedIndex = 0;
				}
				else
				{
					ShowStationsOfSelectedLocation();
				}
			}
			catch (Exception exception)
			{
				_logger.Error(exception, "Tried logging in.");
				errorLabel.Text = "Logging in failed: " + exception.Message;
			}
			finally
			{
				// Re-enabled after a success as well, so logging in again reloads the locations.
				logInButton.Enabled = true;
			}
		}

		private void ShowStationsOfSelectedLocation()
		{
			stationComboBox.Items.Clear();
			stationComboBox.Items.Add(NewStationItem);
			if (locationComboBox.SelectedIndex >= 0)
			{
				// Station entries follow the new-station entry, in the order the location lists
				// them.
				stationComboBox.Items.AddRange(_locations[locationComboBox.SelectedIndex].Stations.Select(station => (object)new StationItem(station)).ToArray());
			}

			stationComboBox.SelectedIndex = 0;
		}

		private async System.Threading.Tasks.Task SetUpStationAsync()
		{
			errorLabel.Text = string.Empty;
			confirmButton.Enabled = false;
			try
			{
				// Anything that is not a StationItem, the new-station entry or no selection, takes
				// the create path.
				if (stationComboBox.SelectedItem is StationItem stationItem)
				{
					await ServiceSystem.Communication.SelectStationAsync(stationItem.Station);
				}
				else
				{
					if (string.IsNullOrWhiteSpace(stationNameTextBox.Text))
					{
						errorLabel.Text = "Please name the new station.";
						return;
					}

					await ServiceSystem.Communication.CreateStationAsync(stationNameTextBox.Text.Trim());
				}

				_logger.Info("The station is set up. Starting the service.");
				// The form closes first; the service then starts on the thread pool, off the UI
				// thread.
				Close();
				await System.Threading.Tasks.Task.Run(() => Singleton<ServiceSystem>.Instance.StartAsync());
			}
			catch (Exception exception)
			{
				_logger.Error(exception, "Tried setting up the station.");
				errorLabel.Text = "Setting up the station failed: " + exception.Message;
			}
			finally
			{
				// Close above may have disposed the form, so its controls are left alone then.
				if (!IsDisposed)
				{
					confirmButton.Enabled = true;
				}
			}
		}

		private sealed class StationItem
		{
			public readonly AvailableStation Station;

			public StationItem(AvailableStation station) => Station = station;

			/// <summary>
			/// The combo box shows this text while the item keeps the station itself.
			/// </summary>
			public override string ToString() => Station.Title;
		}
	}
}
