/*
 * Backs the create-activity dialog with bindable type, priority, alarm, text, privacy and invitee
 * fields, plus computed results such as StartDateTime and ActivityFamily. The constructor loads
 * activity and priority types from the primary database's activity service and seeds today's date,
 * a start time slot taken from the current time and an end slot after it. Each date or time setter
 * calls OnDateChange, which moves the other end of the range to keep it after the start, with a
 * flag so that its nested setter calls don't react again. Commands close the window and open the
 * address book through callbacks the window supplies.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using ActOutlookAddIn.WPF;
using Act.WebAPI.Contracts;
using ActOutlookAddIn.Services;

namespace ActOutlookAddIn.Dialogs
{
    public class CreateActivityViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Neither value raises PropertyChanged; each read rebuilds it from the date and time
        /// fields, so it reflects the current AllDay setting.
        /// </summary>
        public DateTime? StartDateTime { get { return GetProcessedDate(StartDate, StartTime); } }
        public DateTime? EndDateTime { get { return GetProcessedDate(EndDate, EndTime); } }
        /// <summary>
        /// Combines a day with a time string: a null date means today, the date's own time of day
        /// is dropped, and the parsed time is added. With AllDay set or no time string the result
        /// is midnight; a start date holding any time plus a string that parses to 09:30 yields
        /// 09:30 on that day.
        /// </summary>
        private DateTime GetProcessedDate(DateTime? sourceDate, string timeString)
        {
            DateTime datePart = sourceDate ?? DateTime.Today;
            // Drop any time information from the date part; the time comes from timeString
            datePart = new DateTime(datePart.Year, datePart.Month, datePart.Day, 0, 0, 0);
            if (AllDay || string.IsNullOrEmpty(timeString)) return datePart;
            // Parsed never fails: an unreadable string becomes the current time of day.
            TimeSpan time = Parsed(timeString);
            return datePart.Add(time);
        }

        public string StartTime
        {
            get { return startTime; }
            set
            {
                // The equality check stops repeat work; OnDateChange runs before the notification,
                // so any EndDate or EndTime it adjusts is announced before StartTime itself.
                if (startTime == value) return;
                startTime = value;
                OnDateChange(SelectedDateChanged.StartTime);
                OnPropertyChanged("StartTime");
            }
        }
        public string EndTime
        {
            get { return endTime; }
            set
            {
                if (endTime == value) return;
                endTime = value;
                OnDateChange(SelectedDateChanged.EndTime);
                OnPropertyChanged("EndTime");
            }
        }

        /// <summary>
        /// Stores the value as given, including any time of day, since SetTimeRange passes a full
        /// DateTime; StartDateTime strips it, but the StartDate == EndDate checks in OnDateChange
        /// compare full values.
        /// </summary>
        public DateTime? StartDate
        {
            get { return _startDate; }
            set
            {
                if (_startDate == value) return;
                _startDate = value;
                OnDateChange(SelectedDateChanged.StartDate);
                OnPropertyChanged();
            }
        }
        public DateTime? EndDate
        {
            get { return _endDate; }
            set
            {
                if (_endDate == value) return;
                _endDate = value;
                OnDateChange(SelectedDateChanged.EndDate);
                OnPropertyChanged();
            }
        }
        public bool IsPrivate
        {
            get { return _isPrivate; }
            set
            {
                if (_isPrivate == value) return;
                _isPrivate = value;
                OnPropertyChanged();
            }
        }
        public bool CreateOutlookAppointmentItem
        {
            get { return _createOutlookAppointmentItem; }
            set
            {
                if (_createOutlookAppointmentItem == value) return;
                _createOutlookAppointmentItem = value;
                OnPropertyChanged();
            }
        }
        public string Regarding
        {
            get { return _regarding; }
            set
            {
                if (_regarding == value) return;
                _regarding = value;
                OnPropertyChanged();
            }
        }
        public string Location
        {
            get { return _location; }
            set
            {
                if (_location == value) return;
                _location = value;
                OnPropertyChanged();
            }
        }
        public string Details
        {
            get { return _details; }
            set
            {
                if (_details == value) return;
                _details = value;
                OnPropertyChanged();
            }
        }
        public bool AllDay
        {
            get { return _allDay; }
            set
            {
                if (_allDay == value) return;
                _allDay = value;
                OnPropertyChanged();
            }
        }
        public ActivityType SelectedType
        {
            get { return _selectedType; }
            set
            {
                if (_selectedType == value) return;
                _selectedType = value;
                OnPropertyChanged();
            }
        }
        public PriorityType SelectedPriority
        {
            get { return _selectedPriority; }
            set
            {
                if (_selectedPriority == value) return;
                _selectedPriority = value;
                OnPropertyChanged();
            }
        }
        public ActivityAlertRange SelectedAlarm
        {
            get { return _selectedAlarm; }
            set
            {
                if (_selectedAlarm == value) return;
                _selectedAlarm = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// These lists raise no notification and are filled in the constructor before the window
        /// binds; PriorityTypes stays null when the database has no activity service.
        /// </summary>
        public List<ActivityType> ActivityTypes { get; set; }
        public List<PriorityType> PriorityTypes { get; set; }
        public List<ActivityAlertRange> AlertRanges { get; set; }
        public List<TimeItem> StartTimes { get; set; }
        public List<TimeItem> EndTimes { get; set; }

        /// <summary>
        /// DoAddAttendees refills this instance in place; the property raises no notification, so
        /// bindings would not see a replaced list.
        /// </summary>
        public BindingList<Contact> Invitees { get; set; }

        public ICommand CreateActivityCommand { get; set; }
        public ICommand CancelCommand { get; set; }
        public ICommand AddAttendeesCommand { get; set; }

        /// <summary>
        /// The window passes one callback that closes it with a result and one that returns it as
        /// the owner for child dialogs.
        /// </summary>
        public CreateActivityViewModel(Action<bool> closeDialogCallback, Func<Window> getOwnerDialogCallback)
        {
            // Labels are filled first; they raise no change notification, so they must hold their
            // text before the view reads them.
            Localize();
            _closeDialogCallback = closeDialogCallback;
            _ownerDialogCallback = getOwnerDialogCallback;
            // Initialize commands
            CreateActivityCommand = new CommandBase(CanCreateActivity, DoCreateActivity);
            CancelCommand = new CommandBase(CanCancel, DoCancel);
            AddAttendeesCommand = new CommandBase(CanAddAttendees, DoAddAttendees);
            // Load initial settings
            ActDatabase db = ServiceContainer.Current.Get<IActDatabaseService>().PrimaryDatabase;
            // With no activity service, ActivityTypes stays empty, PriorityTypes stays null, and
            // no type or priority is selected.
            IActivityService activities = db.Activities;
            ActivityTypes = new List<ActivityType>();
            List<ActivityAlertRange> alertRanges;
            if (activities != null)
            {
                // Wait blocks the calling thread until the cache is built, so the list read next
                // is complete.
                activities.BuildActivityTypeCache().Wait();
                List<ActivityType> types = activities.ActivityTypeCache;
                if (types.Count > 0)
                {
                    // With no types, SelectedType stays null.
                    ActivityTypes.AddRange(types);
                    // The second type is the meeting type, as for accepted meetings; a lone type is
                    // taken as it is.
                    SelectedType = types[types.Count > 1 ? 1 : 0];
                }
                activities.BuildPriorityTypeCache().Wait();
                PriorityTypes = new List<PriorityType>();
                List<PriorityType> priorities = activities.PriorityTypeCache;
                if (priorities.Count > 0)
                {
                    PriorityTypes.AddRange(priorities);
                    // FirstOrDefault leaves SelectedPriority null when no priority has Id 2.
                    SelectedPriority = PriorityTypes.FirstOrDefault(p => p.Id == 2);
                }
            }
            // Setting StartDate runs OnDateChange while both time strings are still null: both
            // indexes are -1, si > ei is false, and EndDate becomes today too. GetIndexOfTime
            // returns before touching StartTimes, which is not yet assigned.
            StartDate = DateTime.Today;
            // StartTimes must exist before any GetTimestring call, which indexes into it.
            StartTimes = TimeItem.GetTimes();
            EndTimes = TimeItem.GetTimes();
            // With EndTime still null, OnDateChange takes its unknown-index branch: EndDate and
            // EndTime are set a quarter hour past the start, moving to tomorrow if that crosses
            // midnight.
            StartTime = GetTimestring(DateTime.Now);
            // This normally matches the end slot just derived, so the setter returns without
            // change.
            EndTime = GetTimestring(DateTime.Now.AddMinutes(15));
            Invitees = new BindingList<Contact>();
            alertRanges = ActivityAlertRange.GetDefaultRanges();
            AlertRanges = alertRanges;
            SelectedAlarm = alertRanges[0];
        }

        private bool CanCreateActivity(object context)
        {
            // The create command is enabled only while at least one invitee is chosen.
            return Invitees.Count > 0;
        }
        private void DoCreateActivity(object context)
        {
            // Checked again when run; with no invitees a message is shown and the dialog stays
            // open.
            if (Invitees.Count > 0)
            {
                if (_closeDialogCallback != null)
                    _closeDialogCallback(true);
            }
            else
            {
                string msg = Properties.Resources.NoContactsSelectedMsg;
                MessageBox.Show(msg);
            }
        }
        private bool CanCancel(object context)
        {
            return true;
        }
        private void DoCancel(object context)
        {
            if (_closeDialogCallback != null)
                _closeDialogCallback(false);
        }
        private bool CanAddAttendees(object context)
        {
            return true;
        }
        private void DoAddAttendees(object context)
        {
            // Opens the address book modally, seeded with the current invitees, and afterwards
            // replaces the invitees with its selection.
            ActAddressBookViewModel vm = new ActAddressBookViewModel();
            var dialog = new ActAddressBook(vm);
            Window owner = _ownerDialogCallback != null ? _ownerDialogCallback() : null;
            dialog.Owner = owner;
            if (Invitees != null && Invitees.Count > 0)
            {
                foreach(Contact c in Invitees)
                {
                    vm.Selected.Add(c);
                }
            }
            dialog.ShowDialog();
            // The selection is read however the address book closed; an empty or null selection
            // leaves the current invitees untouched, so the list can't be emptied this way.
            if (vm.Selected == null || vm.Selected.Count == 0) return;
            BindingList<Contact> selectedContacts = vm.Selected;
            if( selectedContacts != null)
            {
                // Clearing and refilling the same instance lets controls bound to Invitees see the
                // change through BindingList notifications.
                Invitees.Clear();
                foreach (Contact c in selectedContacts) Invitees.Add(c);
            }
        }

        #region Localized text properties
        public string CreationTitleText { get; set; }

        public string TypeLabelText { get; set; }
        public string StartDateLabelText { get; set; }
        public string StartTimeLabelText { get; set; }
        public string EndDateLabelText { get; set; }
        public string EndTimeLabelText { get; set; }
        public string AllDayCheckText { get; set; }
        public string AttendeesHeaderText { get; set; }
        public string RegardingLabelText { get; set; }
        public string LocationLabelText { get; set; }
        public string DetailsTabText { get; set; }
        public string PrivateCheckText { get; set; }
        public string CancelButtonText { get; set; }
        public string AddButtonText { get; set; }
        public string AlertLabelText { get; set; }
        public string AddInviteesText { get; set; }
        public string SendEmailText { get; set; }
        public string PriorityLabelText { get; set; }
        #endregion

        /// <summary>
        /// Reminder length in minutes for the chosen alarm, or 0 with none selected.
        /// </summary>
        public int AlarmMinutes { get
            {
                if (SelectedAlarm != null) return SelectedAlarm.Minutes;
                else return 0;
            }
        }
        private void Localize()
        {
            CreationTitleText = Properties.Resources.CreateActivity_creationTitle;
            TypeLabelText = Properties.Resources.CreateActivity_typeLabel;
            StartDateLabelText = Properties.Resources.CreateActivity_startDateLabel;
            StartTimeLabelText = Properties.Resources.CreateActivity_startTimeLabel;
            EndDateLabelText = Properties.Resources.CreateActivity_endDateLabel;
            EndTimeLabelText = Properties.Resources.CreateActivity_endTimeLabel;
            AllDayCheckText = Properties.Resources.CreateActivity_allDayCheck;
            AttendeesHeaderText = Properties.Resources.CreateActivity_attendeesTabLabel;
            RegardingLabelText = Properties.Resources.CreateActivity_regardingLabel;
            LocationLabelText = Properties.Resources.CreateActivity_locationLabel;
            DetailsTabText = Properties.Resources.CreateActivity_detailsLabel;
            PrivateCheckText = Properties.Resources.AttachContacts_chkPrivate;
            CancelButtonText = Properties.Resources.AttachContacts_btnCancel;
            AddButtonText = Properties.Resources.CreateActivity_addButton;
            AlertLabelText = Properties.Resources.CreateActivity_alarmLabel;
            AddInviteesText = Properties.Resources.CreateActivity_AddAttendeesLabel;
            SendEmailText = Properties.Resources.SendEmailText;
            PriorityLabelText = Properties.Resources.PriorityLabelText;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call it without
        /// arguments.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Builds a new list on every read, one entry per invitee with its full name and Id; with
        /// no invitees it is empty, never null.
        /// </summary>
        public List<EmbeddedActivityContact> ActivityFamily
        {
            get
            {
                List<EmbeddedActivityContact> family = new List<EmbeddedActivityContact>();
                if (Invitees != null && Invitees.Count > 0)
                {
                    foreach(Contact c in Invitees)
                    {
                        EmbeddedActivityContact member = new EmbeddedActivityContact()
                        {
                            DisplayName = c.FullName,
                            Id = c.Id
                        };
                        family.Add(member);
                    }
                }
                return family;
            }
        }

        /// <summary>
        /// Set while OnDateChange runs, so the setters it calls, which call OnDateChange again,
        /// return at once instead of cascading.
        /// </summary>
        private bool _isInChange;

        private enum SelectedDateChanged
        {
            StartDate,
            EndDate,
            StartTime,
            EndTime
        }

        /// <summary>
        /// Reacts to one changed field by adjusting the other end of the range. Times are compared
        /// by slot index in the time lists, with -1 for empty or off-list; the time cases act only
        /// when both dates are equal.
        /// </summary>
        private void OnDateChange(SelectedDateChanged changedDate)
        {
            if (_isInChange) return;
            _isInChange = true;
            // Both indexes are read before any change, so each case decides on the values as they
            // stood when the edit arrived.
            int si = GetIndexOfTime(StartTime);
            int ei = GetIndexOfTime(EndTime);
            switch(changedDate)
            {
                case SelectedDateChanged.StartTime:
                    if (StartDate == EndDate)
                    {
                        // An off-list time puts the end a quarter hour after the start, possibly
                        // tomorrow; a start on the last slot moves the end to the first slot of
                        // the next day; an end at or before the start moves to the slot after it,
                        // so start slot 40 with end slot 38 gives end slot 41.
                        if (si == -1 || ei == -1)
                        {
                            DateTime st = MergeDateTime(StartDate.GetValueOrDefault(), StartTime);
                            DateTime et = st.AddMinutes(15);
                            EndDate = new DateTime(et.Year, et.Month, et.Day);
                            EndTime = GetTimestring(et);
                        }
                        else if (si == EndTimes.Count - 1)
                        {
                            EndDate = StartDate.GetValueOrDefault().AddDays(1);
                            EndTime = EndTimes[0].DisplayName;
                        }
                        else if (ei <= si)
                        {
                            // si is an index into StartTimes but is used on EndTimes here; both
                            // lists come from TimeItem.GetTimes.
                            EndTime = EndTimes[si+1].DisplayName;
                        }
                    }
                    break;
                case SelectedDateChanged.StartDate:
                    // A start slot later than the end slot means the range crosses midnight, so
                    // the end date is the day after the start; start 22:00 with end 01:00 gives
                    // the next day, otherwise both share one date.
                    EndDate = (si > ei) ? StartDate.GetValueOrDefault().AddDays(1) : StartDate;
                    break;
                case SelectedDateChanged.EndDate:
                    // The mirror rule: an end slot at or after the start slot keeps one date,
                    // otherwise the start is the day before.
                    StartDate = (ei >= si) ? EndDate : EndDate.GetValueOrDefault().AddDays(-1);
                    break;
                case SelectedDateChanged.EndTime:
                    if (StartDate == EndDate)
                    {
                        // With an off-list time, full date-times are compared, and an end before
                        // the start moves the start a quarter hour earlier than the end, possibly
                        // to the previous day. Otherwise an end at or before the start pulls the
                        // start to the slot before the end.
                        if (ei == -1 || si == -1)
                        {
                            DateTime st = MergeDateTime(StartDate.GetValueOrDefault(), StartTime);
                            DateTime et = MergeDateTime(EndDate.GetValueOrDefault(), EndTime);
                            if (et < st)
                            {
                                DateTime nst = et.AddMinutes(-15);
                                StartDate = new DateTime(nst.Year, nst.Month, nst.Day);
                                StartTime = GetTimestring(nst);
                            }
                        }
                        else if (ei <= si && ei > 0) StartTime = StartTimes[ei - 1].DisplayName;
                        // Runs after the checks above: an end on the first slot puts the start on
                        // the last slot of the previous day.
                        if (ei == 0)
                        {
                            StartTime = StartTimes[StartTimes.Count - 1].DisplayName;
                            StartDate = EndDate.GetValueOrDefault().AddDays(-1);
                        }
                    }
                    break;
            }
            _isInChange = false;
        }
        /// <summary>
        /// Only the start date is set; the StartDate handler derives EndDate, and the time setters
        /// then adjust it. Only endDateTime's time of day is used, not its date.
        /// </summary>
        public void SetTimeRange(DateTime startDateTime, DateTime endDateTime)
        {
            StartDate = startDateTime;
            StartTime = GetTimestring(startDateTime);
            EndTime = GetTimestring(endDateTime);
        }

        private string GetTimestring(DateTime dateTime)
        {
            // Maps a time to a slot by quarter hours, treating StartTimes as slots counted from
            // midnight: 13:40 gives 13*4 + 40/15 = 52 + 2 = index 54, as integer division drops
            // the leftover minutes.
            int hours = dateTime.Hour * 4;
            int mins = dateTime.Minute / 15;
            return StartTimes[hours + mins].DisplayName;
        }

        private TimeSpan Parsed(string timePart)
        {
            CultureInfo culture = CultureInfo.CurrentUICulture;
            string pattern = culture.DateTimeFormat.ShortTimePattern;
            try
            {
                DateTime dt;
                if (DateTime.TryParseExact(timePart, pattern, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                {
                    return dt.TimeOfDay;
                }
                // For a 12-hour pattern, "h:mm tt" becomes "HH:mm" once h is replaced and the
                // designator is dropped and trimmed.
                if (pattern.Contains("tt"))
                {
                    // Must try again without AM/PM, since we're always using 24 hours
                    string reducedPattern = pattern.Replace("h", "HH").Replace("tt", "").Trim();
                    if (DateTime.TryParseExact(timePart, reducedPattern, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                    {
                        return dt.TimeOfDay;
                    }
                }
            }
            catch (Exception)
            {
                //  Just return now, if format conversion fails
                //  Same as if parsing fails in the first place
            }
            // A string that matches neither pattern, including null, yields the current time of
            // day, seconds included.
            return DateTime.Now.TimeOfDay;
        }
        private DateTime MergeDateTime(DateTime datePart, string timePart)
        {
            // The date's own time of day is discarded before the parsed time is added.
            TimeSpan time = Parsed(timePart);
            DateTime result = new DateTime(datePart.Year, datePart.Month, datePart.Day)
                                .Add(time);
            return result;
        }

        /// <summary>
        /// Normalizes a time string by parsing it and formatting it again with the UI culture's
        /// short time pattern, then returns the position of the matching entry in StartTimes. Empty
        /// input or a time on no slot gives -1; an unparseable string is looked up as the current
        /// time.
        /// </summary>
        private int GetIndexOfTime(string timeString)
        {
            string formatted;
            DateTimeFormatInfo dtFormat = CultureInfo.CurrentUICulture.DateTimeFormat;
            if (string.IsNullOrEmpty(timeString)) return -1;
            TimeSpan time = Parsed(timeString);
            DateTime dt = new DateTime(2000, 1, 1).Add(time);
            formatted = dt.ToString(dtFormat.ShortTimePattern, dtFormat);
            TimeItem item = StartTimes.FirstOrDefault(t => t.DisplayName == formatted);
            if (item != null)
            {
                return StartTimes.IndexOf(item);
            }
            else return -1;
        }

        private DateTime? _startDate;
        private DateTime? _endDate;
        private bool _isPrivate;
        private string _regarding;
        private string _location;
        private string _details;
        private bool _allDay;
        private ActivityAlertRange _selectedAlarm;
        private ActivityType _selectedType;
        private readonly Action<bool> _closeDialogCallback;
        private readonly Func<Window> _ownerDialogCallback;
        private bool _createOutlookAppointmentItem;
        private string startTime;
        private string endTime;
        private PriorityType _selectedPriority;
    }
}
