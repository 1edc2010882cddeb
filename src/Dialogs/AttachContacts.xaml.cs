/*
 * Code-behind for a WPF dialog where the user picks contacts from the primary Act database and
 * collects them in a second list. When the window source is created, the code loads companies and
 * groups and then selects the first filter option, whose SelectionChanged handler fills the
 * choose-from list. Picking a company or group in the contact-view combo loads that entity's
 * contacts instead. Text typed in the look-for box narrows the choose-from view through a
 * collection-view filter on full name. The add and remove buttons copy items into SelectedContacts
 * or take them out, and OK or Cancel sets DialogResult for the caller.
 */
using System;
using System.Linq;
using System.Windows.Interop;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Act.WebAPI.Contracts;
using System.Collections.Generic;
using ActOutlookAddIn.Services;
using System.ComponentModel;
using ActOutlookAddIn.Properties;
using Act.WebAPI;

namespace ActOutlookAddIn.Dialogs
{
  public partial class AttachContacts
  {
    private const string LOG_SOURCE = "AttachContacts";
    private ILogSupport _log;

    public Nullable<Boolean> ShowDialog(bool doInterop)
    {
      // Giving the interop helper the main window handle of the current process as Owner ties the
      // dialog to the host application's window, so it stays in front of that window while open.
      // The doInterop argument is not read.
      WindowInteropHelper helper = new WindowInteropHelper(this)
      {
        Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle
      };
      return base.ShowDialog();
    }

    /// <summary>
    /// The order of these entries sets the combo indexes: 0 is All, 1 is Companies and 2 is Groups.
    /// Both selection handlers switch on those numbers, so reordering this list changes which
    /// branch runs.
    /// </summary>
    private List<string> filterOptions { get; set; } =
      new List<string>()
      { 
        Properties.Resources.Preferences_All,
        Properties.Resources.Companies,
        Properties.Resources.Groups
      };

    public BindingList<Contact> SelectedContacts { get; set; } = new BindingList<Contact>();
    /// <summary>
    /// Items are looked up by cmbContactView.SelectedIndex, so this list must stay in the same
    /// order as the combo items that ReloadComboListBox copies from it.
    /// </summary>
    internal List<Company> contactViewCompanies = new List<Company>();
    internal List<Group> contactViewGroups = new List<Group>();
    public List<Contact> Contacts { get; set; } = new List<Contact>();
    internal List<Contact> contactViewContacts = new List<Contact>();
    internal List<Contact> seededContacts = new List<Contact>();

    public delegate void AddChosenContact(string fullname, string contactId);

    public AttachContacts()
    {
      _log = ServiceContainer.Current.Get<ILogSupport>();
      _log.LogDebug(">>AttachContacts");

      // Required to initialise variables
      InitializeComponent();

      LocalizeStrings();
      _log.LogDebug("<<AttachContacts");
    }

    private void LocalizeStrings()
    {
      PageHeader.Content = Properties.Resources.AttachContacts_PageHeader;
      grpFilter.Header = Properties.Resources.AttachContacts_Filter;
      lblLookFor.Content = Properties.Resources.AttachContacts_lblLookFor;
      btnNewContact.Content = Properties.Resources.AttachContacts_btnNewContact;
      lblChooseFromContacts.Content = Properties.Resources.AttachContacts_lblChooseFromContacts;
      lblSelectedContacts.Content = Properties.Resources.AttachContacts_lblSelectedContacts;
      chkPrivate.Content = Properties.Resources.AttachContacts_chkPrivate;
      btnCancel.Content = Properties.Resources.AttachContacts_btnCancel;
      btnOK.Content = Properties.Resources.AttachContacts_btnOk;
    }


    /// <summary>
    /// Used as the collection-view predicate for the choose-from list. Empty search text passes
    /// every item. Otherwise an item passes only if it is a Contact whose FullName contains the
    /// text, ignoring case. For example, "smi" keeps "John Smith", and a contact with a null
    /// FullName is dropped.
    /// </summary>
    private bool ContactFilter(object item)
    {
      bool filterInto = false;
      string filterValue = txtLookFor.Text;

      if (String.IsNullOrEmpty(filterValue))
      {
        return true;
      }

      Contact con = item as Contact;
      if (con?.FullName != null)
      {
        filterInto = con.FullName.IndexOf(filterValue, StringComparison.OrdinalIgnoreCase) != -1;
      }

      return filterInto;
    }

    private void CmbFilterOptions_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      _log.LogDebug("CmbFilterOptions_SelectionChanged");
      switch ((sender as ComboBox).SelectedIndex)
      {
        // The All option reloads from contactViewContacts, an internal list that other code in the
        // assembly can fill. The contact-view combo is disabled because no company or group
        // applies.
        case 0:
          cmbContactView.IsEnabled = false;
          ReloadChooseFromListBox(contactViewContacts);
          break;
        case 1:
          cmbContactView.IsEnabled = true;
          // Reloading the combo sets its SelectedIndex to 0. That fires
          // CmbContactView_SelectionChanged, which loads the first company's contacts.
          ReloadComboListBox(cmbContactView, contactViewCompanies);
          break;
        case 2:
          cmbContactView.IsEnabled = true;
          ReloadComboListBox(cmbContactView, contactViewGroups);
          break;
      }

      if (lstChooseFrom.ItemsSource != null)
      {
        CollectionView view = (CollectionView)CollectionViewSource.GetDefaultView(lstChooseFrom.ItemsSource);
        // Assigning Filter makes the view re-evaluate ContactFilter for every item, so the current
        // search rule applies to the newly loaded contacts.
        view.Filter = ContactFilter;
      }
      // Clearing the text raises txtLookFor_TextChanged, which refreshes the view with an empty
      // filter, so every contact shows again.
      txtLookFor.Text = String.Empty;
    }

    private void CmbFilterOptions_DropDownOpened(object sender, EventArgs e)
    {
      _log.LogDebug(string.Format("CmbFilterOptions_DropDownOpened: {0}", (sender as ComboBox).IsDropDownOpen));
    }

    private void CmbFilterOptions_DropDownClosed(object sender, EventArgs e)
    {
      _log.LogDebug(string.Format("CmbFilterOptions_DropDownClosed: {0}", (sender as ComboBox).IsDropDownOpen));
    }

    private void CmbContactView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      _log.LogDebug(">>CmbContactView_SelectionChanged");
      // SelectedIndex is -1 while ReloadComboListBox clears the items. Returning here stops the
      // handler from indexing the company or group list with -1.
      if (cmbContactView.SelectedIndex == -1)
        return;

      ActDatabase pd = ServiceContainer.Current.Get<IActDatabaseService>().PrimaryDatabase;
      switch (cmbFilterOptions.SelectedIndex)
      {
        case 1:
          if (contactViewCompanies.Any())
          {
            // The combo index is used directly as an index into contactViewCompanies. This works
            // because ReloadComboListBox added the companies in the same order.
            string companyId = contactViewCompanies[cmbContactView.SelectedIndex].Id;
            List<Contact> contactsChoices = (pd.Contacts.LoadSelectedCompanyContacts(companyId)).ToList();
            ReloadChooseFromListBox(contactsChoices);
          }
          break;
        case 2:
          if (contactViewGroups.Any())
          {
            string groupId = contactViewGroups[cmbContactView.SelectedIndex].Id;
            List<Contact> contactsChoices = (pd.Contacts.LoadSelectedGroupContacts(groupId)).ToList();
            ReloadChooseFromListBox(contactsChoices);
          }
          break;
      }

      if (lstChooseFrom.ItemsSource != null)
      {
        CollectionView view = (CollectionView)CollectionViewSource.GetDefaultView(lstChooseFrom.ItemsSource);
        view.Filter = ContactFilter;
      }
      txtLookFor.Text = String.Empty;
      _log.LogDebug("<<CmbContactView_SelectionChanged");
    }

    private void CmbContactView_DropDownOpened(object sender, EventArgs e)
    {
      _log.LogDebug(string.Format("CmbContactView_DropDownOpened: {0}", (sender as ComboBox).IsDropDownOpen));
    }

    private void CmbContactView_DropDownClosed(object sender, EventArgs e)
    {
      _log.LogDebug(string.Format("CmbContactView_DropDownClosed: {0}", (sender as ComboBox).IsDropDownOpen));
    }

    private void LstChooseFrom_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      _log.LogDebug("LstChooseFrom_MouseDoubleClick");
    }

    private void BtnAddContact_Click(object sender, RoutedEventArgs e)
    {
      _log.LogDebug(">>BtnAddContact_Click");
      MoveToSelected();
      _log.LogDebug("<<BtnAddContact_Click");
    }

    private void BtnRemoveContact_Click(object sender, RoutedEventArgs e)
    {
      _log.LogDebug(">>BtnRemoveContact_Click");
      MoveFromSelected();
      _log.LogDebug("<<BtnRemoveContact_Click");
    }

    private void BtnAddAllContacts_Click(object sender, RoutedEventArgs e)
    {
      _log.LogDebug(">>BtnAddAllContacts_Click");
      // Selecting every item first lets MoveToSelected reuse its selected-items path. The
      // choose-from list is left with everything selected.
      lstChooseFrom.SelectAll();
      MoveToSelected();
      _log.LogDebug("<<BtnAddAllContacts_Click");
    }

    private void BtnRemoveAllContacts_Click(object sender, RoutedEventArgs e)
    {
      _log.LogDebug(">>BtnRemoveAllContacts_Click");
      lstSelected.SelectAll();
      MoveFromSelected();
      _log.LogDebug("<<BtnRemoveAllContacts_Click");
    }

    private void LstSelected_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      _log.LogDebug("LstSelected_MouseDoubleClick");
    }

    private void ChkPrivate_Checked(object sender, RoutedEventArgs e)
    {
      _log.LogDebug("ChkPrivate_Checked");
    }

    private void ChkPrivate_Unchecked(object sender, RoutedEventArgs e)
    {
      _log.LogDebug("ChkPrivate_Unchecked");
    }

    private void BtnNewContact_Click(object sender, RoutedEventArgs e)
    {
    }

    private void BtnOK_Click(object sender, RoutedEventArgs e)
    {
      _log.LogDebug("BtnOK_Click");
      // Setting DialogResult closes the modal window, and ShowDialog then returns this value to
      // the caller.
      DialogResult = true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
      _log.LogDebug("BtnCancel_Click");
      DialogResult = false;
    }

    private void Window_Activated(object sender, EventArgs e)
    {
      _log.LogDebug("Window_Activated");
    }

    private void Window_Deactivated(object sender, EventArgs e)
    {
      _log.LogDebug("Window_Deactivated");
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      _log.LogDebug(">>Window_Loaded");
      _log.LogDebug("<<Window_Loaded");
    }

    private void Window_Unloaded(object sender, RoutedEventArgs e)
    {
      _log.LogDebug("Window_Unloaded");
    }

    private void Window_Initialized(object sender, EventArgs e)
    {
      _log.LogDebug(">>Window_Initialized");
      // Initialized is raised before SourceInitialized, so the three filter entries already exist
      // when Window_SourceInitialized sets SelectedIndex to 0.
      filterOptions.ForEach(s => cmbFilterOptions.Items.Add(s));
      _log.LogDebug("<<Window_Initialized");
    }

    private void Window_SourceInitialized(object sender, EventArgs e)
    {
      _log.LogDebug(">>Window_SourceInitialized");
      ActDatabase pd = ServiceContainer.Current.Get<IActDatabaseService>().PrimaryDatabase;
      // Companies and groups must be loaded before the selection below. The handler that the
      // selection triggers, and later the contact-view handler, read these lists.
      contactViewCompanies = pd.Companies.Companies;
      contactViewGroups = pd.Groups.Groups;

      // This selection fires CmbFilterOptions_SelectionChanged with index 0, which fills the
      // choose-from list for the first time.
      cmbFilterOptions.SelectedIndex = 0;
      _log.LogDebug("<<Window_SourceInitialized");
    }

    /// <summary>
    /// Returns the first item in the choose-from list whose Id equals the argument's Id. It returns
    /// null for a null argument or when no item matches.
    /// </summary>
    private Contact FindContact(Contact contact)
    {
      Contact tempContact = null;

      if (contact == null)
        return null;

      foreach (Contact con in lstChooseFrom.Items)
      {
        if (con.Id != contact.Id)
          continue;
        tempContact = con;
        break;
      }
      return tempContact;
    }

    private void Window_ContentRendered(object sender, EventArgs e)
    {
      _log.LogDebug(">>Window_ContentRendered");
      _log.LogDebug("<<Window_ContentRendered");
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
      _log.LogDebug("Window_Closing");
    }

    private void Window_Closed(object sender, EventArgs e)
    {
      _log.LogDebug("Window_Closed");
    }

    private void ReloadComboListBox(System.Windows.Controls.Primitives.Selector list,
                  System.Collections.IEnumerable items, string noValuesValue = "")
    {
      // Clearing the items resets SelectedIndex to -1, which fires SelectionChanged once before
      // the list is refilled.
      list.Items.Clear();
      foreach (var c in items)
        list.Items.Add(c);

      list.SelectedIndex = 0;
    }

    private void ReloadChooseFromListBox(List<Contact> items, string noValuesValue = "")
    {
      // Contacts is cleared and refilled in place, so any code holding the list instance sees the
      // new contents.
      Contacts.Clear();
      foreach (Contact c in items)
        Contacts.Add(c);

      lstChooseFrom.SelectedIndex = 0;
    }

    private void MoveToSelected()
    {
      if (lstChooseFrom.SelectedItems.Count == 0)
        return;

      // The contacts are copied to the selected list and stay in the choose-from list; one
      // already selected is not added again.
      foreach (var item in lstChooseFrom.SelectedItems)
      {
        // Duplicates are detected by Id rather than by reference. A contact loaded again as a new
        // object, through another company or group, is still recognized as already selected.
        if (!SelectedContacts.Any(c => c.Id == ((Contact)item).Id))
          SelectedContacts.Add((Contact)item);
      }
    }

    private void MoveFromSelected()
    {
      // Each pass removes item 0 from the selection rather than using foreach, because the
      // selection collection changes during the loop. The loop ends once nothing is selected.
      // Removal from SelectedContacts uses Contact's own equality.
      while (lstSelected.SelectedItems.Count > 0)
      {
        object item = lstSelected.SelectedItems[0];
        lstSelected.SelectedItems.Remove(item);
        SelectedContacts.Remove((Contact)item);
      }
    }

    private void txtLookFor_TextChanged(object sender, TextChangedEventArgs e)
    {
      // Refresh re-runs ContactFilter on every item in the default view of the choose-from list,
      // so the visible contacts follow each keystroke.
      CollectionViewSource.GetDefaultView(lstChooseFrom.ItemsSource).Refresh();
    }
  }
}
