// Working replacement of NLog.Windows.Forms (RichTextBox log target), only the members part 005 calls.
// Writes each rendered event as a line into the RichTextBox named ControlName on the open form named
// FormName, coloured by the first matching row colouring rule, keeps at most MaxLines lines and scrolls
// to the end when AutoScroll is set.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using NLog.Targets;

namespace NLog.Windows.Forms
{
	[Target("RichTextBox")]
	public sealed class RichTextBoxTarget : TargetWithLayout
	{
		private static readonly List<RichTextBoxTarget> _activeTargets = new List<RichTextBoxTarget>();
		private readonly List<Tuple<string, RichTextBoxRowColoringRule>> _retained = new List<Tuple<string, RichTextBoxRowColoringRule>>();
		private SynchronizationContext _formContext;

		static RichTextBoxTarget()
		{
			DefaultRowColoringRules = new ReadOnlyCollection<RichTextBoxRowColoringRule>(new[]
			{
				new RichTextBoxRowColoringRule("level == LogLevel.Fatal", "White", "Red", FontStyle.Bold),
				new RichTextBoxRowColoringRule("level == LogLevel.Error", "Red", "Empty", FontStyle.Bold | FontStyle.Italic),
				new RichTextBoxRowColoringRule("level == LogLevel.Warn", "Orange", "Empty", FontStyle.Underline),
				new RichTextBoxRowColoringRule("level == LogLevel.Info", "Black", "Empty", FontStyle.Regular),
				new RichTextBoxRowColoringRule("level == LogLevel.Debug", "Gray", "Empty", FontStyle.Regular),
				new RichTextBoxRowColoringRule("level == LogLevel.Trace", "DarkGray", "Empty", FontStyle.Italic)
			});
		}

		public RichTextBoxTarget()
		{
			RowColoringRules = new List<RichTextBoxRowColoringRule>(DefaultRowColoringRules);
		}

		/// <summary>One rule per level: the rules used when none are configured.</summary>
		public static ReadOnlyCollection<RichTextBoxRowColoringRule> DefaultRowColoringRules { get; }

		public IList<RichTextBoxRowColoringRule> RowColoringRules { get; }

		public string FormName { get; set; }

		public string ControlName { get; set; }

		public bool AutoScroll { get; set; }

		/// <summary>Lines kept in the box; 0 keeps all.</summary>
		public int MaxLines { get; set; }

		/// <summary>The stand-in never creates a form of its own; the setting is only kept.</summary>
		public bool AllowAccessoryFormCreation { get; set; } = true;

		public RichTextBoxTargetMessageRetentionStrategy MessageRetention { get; set; }

		public RichTextBox TargetRichTextBox { get; private set; }

		public Form TargetForm { get; private set; }

		/// <summary>
		/// Attaches every active target whose FormName is the form's name to its control of that
		/// form, for forms created after logging was configured.
		/// </summary>
		public static void ReInitializeAllTextboxes(Form form)
		{
			RichTextBoxTarget[] targets;
			lock (_activeTargets)
				targets = _activeTargets.ToArray();

			foreach (var target in targets.Where(target => string.Equals(target.FormName, form.Name, StringComparison.Ordinal)))
			{
				if (form.Controls.Find(target.ControlName, true).FirstOrDefault() is RichTextBox textBox)
					target.Attach(form, textBox);
			}
		}

		protected override void InitializeTarget()
		{
			base.InitializeTarget();
			lock (_activeTargets)
				_activeTargets.Add(this);

			var form = Application.OpenForms.Cast<Form>().FirstOrDefault(openForm => openForm.Name == FormName);
			if (form != null && form.Controls.Find(ControlName, true).FirstOrDefault() is RichTextBox textBox)
				Attach(form, textBox);
		}

		protected override void CloseTarget()
		{
			lock (_activeTargets)
				_activeTargets.Remove(this);
			Detach();
			base.CloseTarget();
		}

		protected override void Write(LogEventInfo logEvent)
		{
			var line = RenderLogEvent(Layout, logEvent);
			var rule = RowColoringRules.FirstOrDefault(coloringRule => coloringRule.CheckCondition(logEvent));
			var textBox = TargetRichTextBox;

			if (textBox == null || textBox.IsDisposed)
			{
				if (MessageRetention != RichTextBoxTargetMessageRetentionStrategy.None)
					lock (_retained)
						_retained.Add(Tuple.Create(line, rule));
				return;
			}

			if (MessageRetention == RichTextBoxTargetMessageRetentionStrategy.All)
				lock (_retained)
					_retained.Add(Tuple.Create(line, rule));

			Post(textBox, () => SendTheMessageToRichTextBox(textBox, line, rule));
		}

		private void Attach(Form form, RichTextBox textBox)
		{
			Detach();
			TargetForm = form;
			TargetRichTextBox = textBox;
			_formContext = SynchronizationContext.Current;
			textBox.Disposed += OnTextBoxDisposed;

			Tuple<string, RichTextBoxRowColoringRule>[] lines;
			lock (_retained)
			{
				lines = _retained.ToArray();
				if (MessageRetention == RichTextBoxTargetMessageRetentionStrategy.OnlyMissed)
					_retained.Clear();
			}
			if (lines.Length > 0)
				Post(textBox, () =>
				{
					foreach (var retained in lines)
						SendTheMessageToRichTextBox(textBox, retained.Item1, retained.Item2);
				});
		}

		private void Detach()
		{
			if (TargetRichTextBox != null)
				TargetRichTextBox.Disposed -= OnTextBoxDisposed;
			TargetRichTextBox = null;
			TargetForm = null;
		}

		private void OnTextBoxDisposed(object sender, EventArgs eventArgs)
		{
			if (ReferenceEquals(sender, TargetRichTextBox))
				Detach();
		}

		/// <summary>
		/// Runs on the thread that attached the text box (the form's), else on the text box's thread
		/// once it has a handle, else right here.
		/// </summary>
		private void Post(Control control, Action action)
		{
			try
			{
				if (_formContext != null)
					_formContext.Post(state => action(), null);
				else if (control.IsHandleCreated && control.InvokeRequired)
					control.BeginInvoke(action);
				else
					action();
			}
			catch (ObjectDisposedException)
			{
			}
			catch (InvalidOperationException)
			{
			}
		}

		private void SendTheMessageToRichTextBox(RichTextBox textBox, string line, RichTextBoxRowColoringRule rule)
		{
			if (textBox.IsDisposed)
				return;

			textBox.SelectionStart = textBox.TextLength;
			textBox.SelectionLength = 0;
			if (rule != null)
			{
				textBox.SelectionFont = new Font(textBox.Font, rule.Style);
				textBox.SelectionColor = ToColor(rule.FontColor, textBox.ForeColor);
				textBox.SelectionBackColor = ToColor(rule.BackgroundColor, textBox.BackColor);
			}
			textBox.AppendText(line + "\n");

			if (MaxLines > 0)
			{
				var excess = textBox.Lines.Length - 1 - MaxLines;
				if (excess > 0)
				{
					textBox.SelectionStart = 0;
					textBox.SelectionLength = textBox.GetFirstCharIndexFromLine(excess);
					var readOnly = textBox.ReadOnly;
					textBox.ReadOnly = false;
					textBox.SelectedText = string.Empty;
					textBox.ReadOnly = readOnly;
				}
			}

			if (AutoScroll)
			{
				textBox.SelectionStart = textBox.TextLength;
				textBox.ScrollToCaret();
			}
		}

		private static Color ToColor(string name, Color fallback)
			=> string.IsNullOrEmpty(name) || name == "Empty" ? fallback : Color.FromName(name);
	}
}
