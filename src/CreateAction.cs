/*
 * Holds the outcome of recording history for one email: its status, its subject line and, when
 * given, the contacts involved. CreateActionList groups these by status to build notification
 * text.
 */
using Act.WebAPI.Contracts;
using System.Collections.Generic;

namespace ActOutlookAddIn
{
    public class CreateAction
    {
        public CreateStatus Status { get; set; }
        public List<Contact> Contacts { get; set; }
        public string SubjectLine { get; set; }

        public CreateAction() { }

        public CreateAction(CreateStatus status, string subjectLine)
        {
            Status = status;
            SubjectLine = subjectLine;
        }

        public CreateAction(CreateStatus status, string subjectLine, List<Contact> contacts)
        {
            Status = status;
            SubjectLine = subjectLine;
            Contacts = contacts;
        }
    }
}
