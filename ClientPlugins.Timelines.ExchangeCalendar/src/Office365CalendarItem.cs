/*
 * Holds one calendar event as plain data, and each property shown here only reads or writes its
 * own backing field, with no validation, conversion or side effect. Scalars such as the subject,
 * flags and timestamps sit on the outer class. Structured parts such as response status, body,
 * start and end, locations and organizer are nested classes that the item refers to. No field is
 * initialized, so a new item has null strings, lists and nested objects, false flags, zero
 * reminder minutes and DateTime.MinValue timestamps until a caller assigns them. The class is
 * partial, so other files may declare more members on it.
 */
using System;
using System.Collections.Generic;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public partial class Office365CalendarItem
    {
        /// <summary>
        /// Every property below follows one pattern: a private field plus a public getter and
        /// setter that pass the value straight through. Reading a property returns exactly the last
        /// assigned value, including null.
        /// </summary>
        private string _id;

        /// <summary>
        /// Property names are lower camel case, and a serializer that matches by property name
        /// binds to them as spelled, so renaming one changes the key it reads or writes.
        /// </summary>
        public string id
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// DateTime values keep whatever Kind the caller assigns, and no time zone conversion
        /// happens here, so zone information travels only in the separate string fields.
        /// </summary>
        private DateTime _createdDateTime;

        public DateTime createdDateTime
        {
            get { return _createdDateTime; }
            set { _createdDateTime = value; }
        }


        private DateTime _lastModifiedDateTime;

        public DateTime lastModifiedDateTime
        {
            get { return _lastModifiedDateTime; }
            set { _lastModifiedDateTime = value; }
        }


        private string _changeKey;

        public string changeKey
        {
            get { return _changeKey; }
            set { _changeKey = value; }
        }


        /// <summary>
        /// The list is not created here, so categories stays null until assigned, and enumerating
        /// or adding to it before then throws NullReferenceException.
        /// </summary>
        private List<object> _categories;

        public List<object> categories
        {
            get { return _categories; }
            set { _categories = value; }
        }


        /// <summary>
        /// Zone names are kept as raw strings and are not parsed or checked against any zone list.
        /// </summary>
        private string _originalStartTimeZone;

        public string originalStartTimeZone
        {
            get { return _originalStartTimeZone; }
            set { _originalStartTimeZone = value; }
        }


        private string _originalEndTimeZone;

        public string originalEndTimeZone
        {
            get { return _originalEndTimeZone; }
            set { _originalEndTimeZone = value; }
        }


        private string _iCalUId;

        public string iCalUId
        {
            get { return _iCalUId; }
            set { _iCalUId = value; }
        }


        /// <summary>
        /// Defaults to 0, so an item whose reminder minutes were never assigned reads the same as
        /// one explicitly set to 0.
        /// </summary>
        private int _reminderMinutesBeforeStart;

        public int reminderMinutesBeforeStart
        {
            get { return _reminderMinutesBeforeStart; }
            set { _reminderMinutesBeforeStart = value; }
        }


        /// <summary>
        /// Unassigned flags read as false, which is indistinguishable from an explicit false.
        /// </summary>
        private bool _isReminderOn;

        public bool isReminderOn
        {
            get { return _isReminderOn; }
            set { _isReminderOn = value; }
        }


        private bool _hasAttachments;

        public bool hasAttachments
        {
            get { return _hasAttachments; }
            set { _hasAttachments = value; }
        }


        private string _subject;

        public string subject
        {
            get { return _subject; }
            set { _subject = value; }
        }


        private string _bodyPreview;

        public string bodyPreview
        {
            get { return _bodyPreview; }
            set { _bodyPreview = value; }
        }


        private string _importance;

        public string importance
        {
            get { return _importance; }
            set { _importance = value; }
        }


        private string _sensitivity;

        public string sensitivity
        {
            get { return _sensitivity; }
            set { _sensitivity = value; }
        }


        private bool _isAllDay;

        public bool isAllDay
        {
            get { return _isAllDay; }
            set { _isAllDay = value; }
        }


        private bool _isCancelled;

        public bool isCancelled
        {
            get { return _isCancelled; }
            set { _isCancelled = value; }
        }


        private bool _isOrganizer;

        public bool isOrganizer
        {
            get { return _isOrganizer; }
            set { _isOrganizer = value; }
        }


        private bool _responseRequested;

        public bool responseRequested
        {
            get { return _responseRequested; }
            set { _responseRequested = value; }
        }


        /// <summary>
        /// Typed as object, so any value can be stored. Reading code must test or cast the runtime
        /// type, and a cast to the wrong type throws InvalidCastException.
        /// </summary>
        private object _seriesMasterId;

        public object seriesMasterId
        {
            get { return _seriesMasterId; }
            set { _seriesMasterId = value; }
        }


        private string _showAs;

        public string showAs
        {
            get { return _showAs; }
            set { _showAs = value; }
        }


        private string _type;

        public string type
        {
            get { return _type; }
            set { _type = value; }
        }


        private string _webLink;

        public string webLink
        {
            get { return _webLink; }
            set { _webLink = value; }
        }


        private object _onlineMeetingUrl;

        public object onlineMeetingUrl
        {
            get { return _onlineMeetingUrl; }
            set { _onlineMeetingUrl = value; }
        }


        /// <summary>
        /// Also held as object, so the same casting rule as seriesMasterId applies here and to
        /// onlineMeetingUrl.
        /// </summary>
        private object _recurrence;

        public object recurrence
        {
            get { return _recurrence; }
            set { _recurrence = value; }
        }


        /// <summary>
        /// Nested objects are stored by reference. Assigning one shares the instance, so later
        /// changes made through either reference are visible through both.
        /// </summary>
        private ResponseStatus _responseStatus;

        public ResponseStatus responseStatus
        {
            get { return _responseStatus; }
            set { _responseStatus = value; }
        }


        private Body _body;

        public Body body
        {
            get { return _body; }
            set { _body = value; }
        }


        /// <summary>
        /// Start and End have identical members but are separate types, so an End cannot be
        /// assigned where a Start is expected. Each type pairs a DateTime with its zone name as a
        /// string.
        /// </summary>
        private Start _start;

        public Start start
        {
            get { return _start; }
            set { _start = value; }
        }


        private End _end;

        public End end
        {
            get { return _end; }
            set { _end = value; }
        }


        /// <summary>
        /// The single location and the locations list are stored independently, and nothing here
        /// keeps location in step with any entry of locations.
        /// </summary>
        private Location _location;

        public Location location
        {
            get { return _location; }
            set { _location = value; }
        }


        private List<Location> _locations;

        public List<Location> locations
        {
            get { return _locations; }
            set { _locations = value; }
        }


        /// <summary>
        /// Null until assigned, and its elements are plain objects, so each one must be cast before
        /// its members can be used.
        /// </summary>
        private List<object> _attendees;

        public List<object> attendees
        {
            get { return _attendees; }
            set { _attendees = value; }
        }


        private Organizer _organizer;

        public Organizer organizer
        {
            get { return _organizer; }
            set { _organizer = value; }
        }
        /// <summary>
        /// Pairs a response string with its DateTime. An unset time reads as DateTime.MinValue, not
        /// null.
        /// </summary>
        public class ResponseStatus
        {
            private string _response;

            public string response
            {
                get { return _response; }
                set { _response = value; }
            }


            private DateTime _time;

            public DateTime time
            {
                get { return _time; }
                set { _time = value; }
            }

        }

        /// <summary>
        /// contentType and content are independent strings, and nothing checks that the content
        /// matches the declared type.
        /// </summary>
        public class Body
        {
            private string _contentType;

            public string contentType
            {
                get { return _contentType; }
                set { _contentType = value; }
            }


            private string _content;

            public string content
            {
                get { return _content; }
                set { _content = value; }
            }

        }

        public class Start
        {
            private DateTime _dateTime;

            public DateTime dateTime
            {
                get { return _dateTime; }
                set { _dateTime = value; }
            }


            private string _timeZone;

            public string timeZone
            {
                get { return _timeZone; }
                set { _timeZone = value; }
            }
        }

        public class End
        {
            private DateTime _dateTime;

            public DateTime dateTime
            {
                get { return _dateTime; }
                set { _dateTime = value; }
            }


            private string _timeZone;

            public string timeZone
            {
                get { return _timeZone; }
                set { _timeZone = value; }
            }
        }

        public class Address
        {

        }

        /// <summary>
        /// Both strings are stored as given, with no format check on address.
        /// </summary>
        public class EmailAddress
        {
            private string _name;

            public string name
            {
                get { return _name; }
                set { _name = value; }
            }


            private string _address;

            public string address
            {
                get { return _address; }
                set { _address = value; }
            }
        }

        /// <summary>
        /// Wraps one EmailAddress. Reading organizer.emailAddress.address throws
        /// NullReferenceException unless both organizer and emailAddress have been assigned.
        /// </summary>
        public class Organizer
        {
            private EmailAddress _emailAddress;

            public EmailAddress emailAddress
            {
                get { return _emailAddress; }
                set { _emailAddress = value; }
            }

        }

        /// <summary>
        /// Both doubles default to 0.0, so unset coordinates read as latitude 0 and longitude 0.
        /// There is no range check, so a value such as 200 is kept as given.
        /// </summary>
        public class Coordinates
        {
            private double _latitude;

            public double latitude
            {
                get { return _latitude; }
                set { _latitude = value; }
            }


            private double _longitude;

            public double longitude
            {
                get { return _longitude; }
                set { _longitude = value; }
            }
        }

        /// <summary>
        /// Groups the descriptive strings of one place with optional address and coordinates
        /// objects. The same class serves both the item's single location and each entry of its
        /// locations list.
        /// </summary>
        public class Location
        {
            private string _displayName;

            public string displayName
            {
                get { return _displayName; }
                set { _displayName = value; }
            }


            private string _locationUri;

            public string locationUri
            {
                get { return _locationUri; }
                set { _locationUri = value; }
            }


            private string _locationType;

            public string locationType
            {
                get { return _locationType; }
                set { _locationType = value; }
            }


            private string _uniqueId;

            public string uniqueId
            {
                get { return _uniqueId; }
                set { _uniqueId = value; }
            }


            /// <summary>
            /// The uniqueId and uniqueIdType strings are independent fields, so setting one does
            /// not set or clear the other.
            /// </summary>
            private string _uniqueIdType;

            public string uniqueIdType
            {
                get { return _uniqueIdType; }
                set { _uniqueIdType = value; }
            }


            private Address _address;

            public Address address
            {
                get { return _address; }
                set { _address = value; }
            }


            /// <summary>
            /// The address and coordinates fields are null until assigned, so a location with only
            /// displayName set has both null, and code that reads coordinates.latitude must check
            /// for that first.
            /// </summary>
            private Coordinates _coordinates;

            public Coordinates coordinates
            {
                get { return _coordinates; }
                set { _coordinates = value; }
            }
        }
    }
}
