/*
 * WPF user control code-behind that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace ActOutlookAddIn.Dialogs
{
	public partial class TimeControl : UserControl
	{
		public TimeControl()
		{
			InitializeComponent();
		}
	}
}
