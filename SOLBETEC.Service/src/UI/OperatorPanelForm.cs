using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp.WinForms;
using SOLBETEC.Service.Data;

namespace SOLBETEC.Service.UI
{
	/// <summary>
	/// The operator panel web page in a window, at the OperatorPanelUrlPrefix address. There is at
	/// most one; a second start brings it to the front.
	/// </summary>
	internal sealed class OperatorPanelForm : Form
	{
		public static OperatorPanelForm Instance { get; private set; }

		public readonly ChromiumWebBrowser Browser;

		private OperatorPanelForm()
		{
			Name = nameof(OperatorPanelForm);
			Text = $"{Application.ProductName} - Operator Panel";
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new System.Drawing.Size(1280, 800);

			Browser = new ChromiumWebBrowser(LaunchArguments.Strings[LaunchArguments.StringArgument.OperatorPanelUrlPrefix])
			{
				Dock = DockStyle.Fill
			};
			Controls.Add(Browser);
		}

		/// <summary>
		/// Opens the panel, or brings the open one to the front; reload also loads its address
		/// again.
		/// </summary>
		public static Task StartAsync(bool reload)
		{
			ApplicationContext.Instance.RunOnUiContext(() =>
			{
				if (Instance is null)
				{
					Instance = new OperatorPanelForm();
					Instance.FormClosed += (_, _) => Instance = null;
				}
				else if (reload)
				{
					Instance.Browser.Load(LaunchArguments.Strings[LaunchArguments.StringArgument.OperatorPanelUrlPrefix]);
				}

				Instance.Show();
				Instance.WindowState = FormWindowState.Normal;
				Instance.Activate();
			});

			return Task.CompletedTask;
		}
	}
}
