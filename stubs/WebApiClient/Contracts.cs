// Stand-in for the CRM web API client library's contracts and its metadata Field, which cannot
// be had here: the members that the add-in uses.
// They travel as JSON between the client stand-in and the server stand-in.
using System;
using System.Collections.Generic;

namespace Act.WebAPI.Contracts
{
    public class Address
    {
        public string Line1 { get; set; }
        public string Line2 { get; set; }
        public string Line3 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string PostalCode { get; set; }
        public string Country { get; set; }
    }

    public class Contact
    {
        public string Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string FullName { get; set; }
        public string Company { get; set; }
        public string JobTitle { get; set; }
        public string BusinessPhone { get; set; }
        public string BusinessExtension { get; set; }
        public string MobilePhone { get; set; }
        public string FaxPhone { get; set; }
        public string EmailAddress { get; set; }
        public string Website { get; set; }
        public Address BusinessAddress { get; set; }
        public bool? IsPrivate { get; set; }
        public bool? IsUser { get; set; }

        public override string ToString() => $"{FullName} <{EmailAddress}>";
    }

    public class EmbeddedContact
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
    }

    public class EmbeddedActivityContact
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
    }

    public class ActivityOccurrence
    {
        public string Id { get; set; }
        public string ExternalId { get; set; }
        public string ActivityTypeId { get; set; }
        public string ActivityTypeName { get; set; }
        public string ActivityPriorityName { get; set; }
        public List<EmbeddedActivityContact> Contacts { get; set; }
        public string Subject { get; set; }
        public string Details { get; set; }
        public string Location { get; set; }
        public DateTimeOffset? StartTime { get; set; }
        public DateTimeOffset? EndTime { get; set; }
        public bool? IsPrivate { get; set; }
        public bool? IsTimeless { get; set; }
        public bool? IsAlarmed { get; set; }
        public int? LeadMinutes { get; set; }
        public bool? IsAlarmCleared { get; set; }
        public bool? IsCleared { get; set; }
    }

    public class History
    {
        public string Id { get; set; }
        public List<EmbeddedContact> Contacts { get; set; }
        public DateTimeOffset? StartTime { get; set; }
        public DateTimeOffset? EndTime { get; set; }
        public int? HistoryTypeID { get; set; }
        public bool? IsPrivate { get; set; }
        public string Regarding { get; set; }
        public string Details { get; set; }
        public string AttachmentFileName { get; set; }
    }

    public class HistoryType2
    {
        public int? Id { get; set; }
        public string Name { get; set; }
    }

    public class ActivityType
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public override string ToString() => Name;
    }

    public class PriorityType
    {
        public int? Id { get; set; }
        public string Name { get; set; }
        public bool? IsActive { get; set; }
        public override string ToString() => Name;
    }

    public class Company
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class Group
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class Preference
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public object Value { get; set; }

        public override string ToString() => $"{Name}={Value}";
    }

    public class UserInfo
    {
        public string Id { get; set; }
        public string UserName { get; set; }
        public string ContactId { get; set; }
    }
}

namespace Act.WebAPI.Repository
{
    /// <summary>A field of the contact entity, as the metadata service describes it.</summary>
    public class Field
    {
        public string name { get; set; }
        public string displayName { get; set; }
    }
}
