/*
 * Name and Id pair; ToString returns Name so bound lists show it.
 */
namespace ActOutlookAddIn.Dialogs
{
	public class GroupItem
	{

		public string Name {get; set;}
		public string Id { get; set; }

		public override string ToString()
		{
			return Name;
		}
	}
}
