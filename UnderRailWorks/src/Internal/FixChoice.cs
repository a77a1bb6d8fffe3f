using System.Linq;

namespace UnderRailWorks.Internal
{
	/// <summary>One button on a fix dialog.</summary>
	public sealed class FixChoice
	{
		/// What is written on the button.
		public readonly string Text;
		public readonly string Value;

		/// <param name="text">The button's label.</param>
		/// <param name="value">What choosing this button stands for.</param>
		public FixChoice(string text, string value)
		{
			Text = text;
			Value = value;
		}

		/// The button's text.
		public override string ToString() { return Text; }
		/// Choices with the same value are the same one.
		public override bool Equals(object o)
		{
			FixChoice c = o as FixChoice;
			return c != null && c.Value == Value;
		}
		/// Derived from the value only, like <see cref="Equals"/>.
		public override int GetHashCode() { return Value.GetHashCode(); }
	}
}
