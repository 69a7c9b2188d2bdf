using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using SOLBETEC.Service.Systems;

namespace SOLBETEC.Service.UI
{
	/// <summary>
	/// Binds one row of the diagnostics form to a system: its name, its state with the state
	/// addition, and a button that starts or stops it.
	/// </summary>
	internal sealed class SystemTransitionWatcher<TState, TTrigger, TSelf> where TSelf : Systems.System<TState, TTrigger, TSelf>
	{
		private readonly Systems.System<TState, TTrigger, TSelf> _system;
		private readonly Label _statusLabel;
		private readonly Button _button;

		public SystemTransitionWatcher(Systems.System<TState, TTrigger, TSelf> system, Control nameControl, Label statusLabel, Button button)
		{
			_system = system;
			_statusLabel = statusLabel;
			_button = button;

			nameControl.Text = system.Name;
			Update();

			system.StateMachine.OnTransitioned(_ => RunOnControl(Update));
			system.StateAdditionChanged += (_, _) => RunOnControl(Update);
			button.Click += async (_, _) =>
			{
				button.Enabled = false;
				try
				{
					await Task.Run(() => _system.IsRunning ? _system.StopAsync() : _system.StartAsync());
				}
				finally
				{
					button.Enabled = true;
					Update();
				}
			};
		}

		private void Update()
		{
			var stateAddition = _system.StateAddition;
			_statusLabel.Text = _system.StateMachine.State + (string.IsNullOrEmpty(stateAddition) ? string.Empty : " " + stateAddition);
			_button.Text = _system.IsRunning ? "Stop" : "Start";
		}

		/// <summary>
		/// Transitions come from any thread; a closed form's controls are left alone.
		/// </summary>
		private void RunOnControl(Action action)
		{
			if (_statusLabel.IsDisposed)
			{
				return;
			}

			if (_statusLabel.IsHandleCreated && _statusLabel.InvokeRequired)
			{
				try
				{
					_statusLabel.BeginInvoke(action);
				}
				catch (InvalidOperationException)
				{
					// The form closed meanwhile.
				}

				return;
			}

			action();
		}
	}
}
