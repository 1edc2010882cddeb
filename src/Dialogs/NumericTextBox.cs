/*
 * Drops each typed chunk that int.TryParse rejects, so digits pass while letters or a lone minus
 * sign do not.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace ActOutlookAddIn.Dialogs
{
	public class NumericTextBox : TextBox
	{
		protected override void OnPreviewTextInput(TextCompositionEventArgs e)
		{
			int numValue;
			if (!int.TryParse(e.Text, out numValue))
				e.Handled = true;

			base.OnPreviewTextInput(e);
		}
	}
}
