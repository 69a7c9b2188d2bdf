using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using NLog;
using SOLBETEC.Service.Systems.ContentDistribution;
using SOLBETEC.Service.Systems.ContentDistribution.CLIReferences;
using SOLBETEC.Service.Utilities;

namespace SOLBETEC.Service.UI
{
	/// <summary>
	/// Lists the installed titles; the one chosen is queued for a version switch, and when the
	/// content CLI asks, the user picks one of its builds. Closing the form cancels a pending pick.
	/// </summary>
	internal sealed class SwitchGameBuildForm : Form
	{
		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

		internal readonly ListBox cavesListBox = new ListBox { Width = 400, Height = 150 };
		internal readonly Button switchButton = new Button { Text = "Switch Build", AutoSize = true };
		internal readonly ListBox buildsListBox = new ListBox { Width = 400, Height = 150, Enabled = false };
		internal readonly Button chooseButton = new Button { Text = "Use This Build", AutoSize = true, Enabled = false };
		internal readonly Label statusLabel = new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(400, 0) };

		/// <summary>
		/// The pick still waited for. It is replaced when new builds arrive and cancelled when the
		/// form closes.
		/// </summary>
		private TaskCompletionSource<long> _choice;

		public SwitchGameBuildForm()
		{
			Name = nameof(SwitchGameBuildForm);
			Text = $"{Application.ProductName} - Switch Game Builds";
			StartPosition = FormStartPosition.CenterScreen;
			AutoSize = true;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;

			var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(10) };
			layout.Controls.AddRange(new Control[] { new Label { Text = "Installed games", AutoSize = true }, cavesListBox, switchButton, new Label { Text = "Builds", AutoSize = true }, buildsListBox, chooseButton, statusLabel });
			Controls.Add(layout);

			switchButton.Click += async (_, _) => await QueueSwitchAsync();
			chooseButton.Click += (_, _) =>
			{
				// Ignored until a build is selected.
				if (buildsListBox.SelectedIndex < 0) return;
				chooseButton.Enabled = false;
				buildsListBox.Enabled = false;
				statusLabel.Text = "Switching to the chosen build.";
				// The index matches the builds array, because the list holds one entry per build
				// in that order. TrySetResult makes a second click, or a click after a cancel, do
				// nothing.
				_choice?.TrySetResult(buildsListBox.SelectedIndex);
			};
			// This filter lets every installed title through.
			Load += async (_, _) => await CaveItem.FillAsync(cavesListBox, statusLabel, cave => true);
		}

		/// <summary>
		/// Shows the builds and waits for the user's pick: the index in builds.
		/// </summary>
		public Task<long> SetBuildsAndWaitForChoice(Build[] builds)
		{
			// RunContinuationsAsynchronously keeps the waiting code from running inline on the UI
			// thread inside the click handler.
			var choice = new TaskCompletionSource<long>(TaskCreationOptions.RunContinuationsAsynchronously);
			// May be called from another thread, so the controls are changed on the UI context.
			// The task is returned at once and completes on the user's pick.
			ApplicationContext.Instance.RunOnUiContext(() =>
			{
				// An earlier pick still waited for is cancelled before it is replaced.
				_choice?.TrySetCanceled();
				_choice = choice;
				buildsListBox.Items.Clear();
				// Shows userVersion, or version when that is null, then the creation date and id.
				buildsListBox.Items.AddRange(builds.Select(build => (object)$"{build.userVersion ?? build.version.ToString()} ({build.createdAt:yyyy-MM-dd}, id {build.id})").ToArray());
				buildsListBox.Enabled = true;
				chooseButton.Enabled = true;
				statusLabel.Text = "Pick the build to use.";
			});
			return choice.Task;
		}

		private async Task QueueSwitchAsync()
		{
			if (!(cavesListBox.SelectedItem is CaveItem caveItem)) return;
			switchButton.Enabled = false;
			statusLabel.Text = $"Asking for the builds of '{caveItem}'.";
			try
			{
				// This only queues the switch; the builds arrive later through
				// SetBuildsAndWaitForChoice when the content CLI asks.
				if (!await Singleton<ContentDistributionSystem>.Instance.QueueInstallVersionSwitch(caveItem.Cave))
				{
					statusLabel.Text = "The version switch could not be queued.";
				}
			}
			finally
			{
				switchButton.Enabled = true;
			}
		}

		protected override void OnFormClosed(FormClosedEventArgs eventArgs)
		{
			// Whoever awaits the pick sees a cancellation instead of waiting forever.
			_choice?.TrySetCanceled();
			base.OnFormClosed(eventArgs);
		}

		/// <summary>
		/// A list entry for an installed title.
		/// </summary>
		internal sealed class CaveItem
		{
			public readonly Cave Cave;

			public CaveItem(Cave cave) => Cave = cave;

			/// <summary>
			/// Falls back to "Unknown Game" without a game title and appends " (pinned)" for pinned
			/// titles.
			/// </summary>
			public override string ToString() => $"{Cave.game?.title ?? "Unknown Game"}{(Cave.pinned ? " (pinned)" : string.Empty)}";

			/// <summary>
			/// Fills the list with the installed titles that pass the filter; a failure is shown
			/// in the label.
			/// </summary>
			public static async Task FillAsync(ListBox listBox, Label statusLabel, Func<Cave, bool> filter)
			{
				try
				{
					Cave[] caves = await Singleton<ContentDistributionSystem>.Instance.GetAllCavesAsync();
					// Cleared only after the fetch succeeds, so on failure the old entries stay.
					listBox.Items.Clear();
					listBox.Items.AddRange(caves.Where(filter).Select(cave => (object)new CaveItem(cave)).ToArray());
					statusLabel.Text = listBox.Items.Count == 0 ? "No games found." : string.Empty;
				}
				catch (Exception exception)
				{
					_logger.Error(exception, "Tried getting the installed games.");
					statusLabel.Text = "The installed games could not be read: " + exception.Message;
				}
			}
		}
	}
}
