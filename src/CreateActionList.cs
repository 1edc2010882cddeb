/*
 * Collects CreateAction results and turns them into a notification message grouped by status.
 */
using Act.WebAPI;
using ActOutlookAddIn.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ActOutlookAddIn
{
    public class CreateActionList : List<CreateAction>
    {
        /// <summary>
        /// Sections come in a fixed order: created, not created, no matches. An empty list gives an
        /// empty string.
        /// </summary>
        public string GetNotificationMessage(ILogSupport logger)
        {
            StringBuilder message = new StringBuilder();
            AddMatched(logger, CreateStatus.Create, message, "History Created:", Resources.ActRibbon_HistoryCreated);
            AddMatched(logger, CreateStatus.NotCreated, message, "No History Created:", Resources.ActRibbon_NoHistCreated);
            AddMatched(logger, CreateStatus.NoMatches, message, "No Matches:", Resources.ActRibbon_NoContactsMatched);
            return message.ToString();
        }

        /// <summary>
        /// Example: two Create actions with subjects A and B add the created header, a blank line
        /// from the extra NewLine, then A and B each indented by a tab. A status with no actions
        /// adds nothing, and prefix only labels the log entry.
        /// </summary>
        private void AddMatched(ILogSupport logger, CreateStatus status, StringBuilder builder, string prefix, string message)
        {
            var matched = this.Where(a => a.Status == status).ToList();
            if (matched.Count > 0)
            {
                logger.LogDebug($"{prefix} {String.Join(Environment.NewLine, matched.Select(c => c.SubjectLine).ToList())} ");
                builder.AppendLine(message + Environment.NewLine);
                foreach (var action in matched)
                {
                    builder.AppendLine("\t" + action.SubjectLine);
                }
            }
        }

        public void Add(CreateStatus status, string subject, List<Act.WebAPI.Contracts.Contact> contacts)
        {
            if (contacts == null)
            {
                this.Add(new CreateAction(status, subject));
            }
            else
                this.Add(new CreateAction(status, subject, contacts));
        }
    }
}
