// Working replacement of NLog.Windows.Forms (RichTextBox log target), only the members part 005 calls.
using System.Drawing;
using NLog.Conditions;

namespace NLog.Windows.Forms
{
	/// <summary>
	/// Colours a whole row when its condition holds for the log event. Colours are names that
	/// Color.FromName knows; "Empty" keeps the text box's own colour.
	/// </summary>
	public class RichTextBoxRowColoringRule
	{
		public RichTextBoxRowColoringRule() : this(null, "Empty", "Empty", FontStyle.Regular) { }

		public RichTextBoxRowColoringRule(string condition, string fontColor, string backgroundColor, FontStyle style)
		{
			Condition = condition;
			FontColor = fontColor;
			BackgroundColor = backgroundColor;
			Style = style;
		}

		public ConditionExpression Condition { get; set; }

		public string FontColor { get; set; }

		public string BackgroundColor { get; set; }

		public FontStyle Style { get; set; }

		public bool CheckCondition(LogEventInfo logEvent) => true.Equals(Condition?.Evaluate(logEvent));
	}

	/// <summary>What is kept of the lines written while no text box is attached.</summary>
	public enum RichTextBoxTargetMessageRetentionStrategy
	{
		/// <summary>Lines written without a text box are dropped.</summary>
		None,
		/// <summary>Every line is kept and written again into each text box attached later.</summary>
		All,
		/// <summary>Only lines written without a text box are kept, for the next text box attached.</summary>
		OnlyMissed
	}
}
