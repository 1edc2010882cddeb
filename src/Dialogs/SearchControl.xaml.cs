using System;
using System.Windows.Controls;
using System.Windows.Input;

using Act.WebAPI;

namespace ActOutlookAddIn.Dialogs
{
	/// <summary>
	/// Interaction logic for SearchControl.xaml
	/// </summary>
	public partial class SearchControl : UserControl
	{
		/// <summary>
		/// Milliseconds without a key-up before the search runs.
		/// </summary>
		const int TypeAheadInterval = 1000;//time until type ahead timer goes off
		private readonly System.Timers.Timer _timer;

		public SearchControl()
		{
			InitializeComponent();

			SearchButton.Content = Properties.Resources.SearchControl_SearchButton_Text;

			_timer = new System.Timers.Timer(TypeAheadInterval);
			_timer.Elapsed += _timer_Elapsed;
		}

		/// <summary>
		/// Elapsed runs on a pool thread, so the search is marshalled to the UI thread. The timer
		/// auto-resets, so disabling it here makes it fire once.
		/// </summary>
		void _timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			_timer.Enabled = false;//to prevent restart, so stops just after 1 tick
			//asyncronous delegates to allow UI thread
			SearchButton.Dispatcher.BeginInvoke(new Action(InvokeSearch));
		}

		//only way to make UI element a ICommandSource is to control the body
		//which means it needs to be on the XAML
		private void UIElement_OnKeyUp(object sender, KeyEventArgs e)
		{

            //IF Enter key then ivoke the search
            if (e.Key == Key.Return)
			{
				this._timer.Enabled = false;
				InvokeSearch();
			}
			//else restart our timer if not already on
			else
			{
				// Disabling then enabling restarts the countdown, so each key-up pushes the search
				// a full second further. Enter cancels it and searches at once.
				if (!_timer.Enabled)
					_timer.Enabled = true;
				else 
				{
					_timer.Enabled = false;
					_timer.Enabled = true;
				}
			}
		}

		private void InvokeSearch()
		{
			try
			{
				var cmd = SearchButton.Command;
				// With no bound command nothing happens, and exceptions from the command are
				// logged.
				if (cmd == null) return;

				if (cmd.CanExecute(SearchButton))
				{
					cmd.Execute(SearchButton);
				}
			}
			catch (Exception ex)
			{
				Services.ServiceContainer.Logger.LogError(ex, nameof(InvokeSearch));
			}

		}
	}
}
