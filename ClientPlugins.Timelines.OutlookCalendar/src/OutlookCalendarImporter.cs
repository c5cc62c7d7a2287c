/*
 * Reads appointments from Outlook through late-bound COM calls and turns them into activities, and
 * lists the folders a user can pick as calendars. GetEvents gets the application, builds groups
 * from Outlook's master category list, then for each selected calendar filters its items to the
 * requested range. It clips each item to that range and assigns it a group by category or by
 * subject. GetAllCalendarFolders walks the folder tree recursively through
 * GetAllOutlookCalendarFolders. Every Outlook call goes through InvokeMember, and COM references
 * are released with Marshal.ReleaseComObject as the code finishes with them, the application
 * itself in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShift;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// Returns one activity for each appointment in the chosen calendars that overlaps
        /// from..to, or that is an all-day event passing the start-date check below; with no
        /// calendars given the result is empty. getNewGroup and getNewActivity supply fresh
        /// instances, so the caller decides their concrete types.
        /// </summary>
        public static Activity[] GetEvents(
            List<OutlookCalendar> outlookCalendars, bool useCategories, 
            Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            // Kept null until obtained, so the finally block releases only an object that was
            // actually acquired.
            object outlookApplication = null;

            try
            {
                try
                {
                    try
                    {
                        // Attaches to an Outlook that is already running.
                        outlookApplication = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (System.IO.FileNotFoundException exc)
                    {
                        // Only a FileNotFoundException naming Outlook.exe is logged and retried
                        // once; any other FileNotFoundException propagates unchanged.
                        if (!exc.Message.Contains("Outlook.exe"))
                            throw;
                        ApplicationLog.WriteError(exc);
                        outlookApplication = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (COMException exc)
                {
                    // A COMException, including one thrown by the retry above, falls back to
                    // creating a new Outlook application from its ProgID.
                    ApplicationLog.WriteError(exc);
                    outlookApplication = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                }

                // The session is used only for GetFolderFromID, while the MAPI namespace below
                // serves the categories and the default folder.
                var session = InvokeMember(outlookApplication, "Session", BindingFlags.GetProperty);

                var activities = new List<Activity>();

                var outlookGroups = new OutlookGroups();

                var outlook = InvokeMember(outlookApplication, "GetNamespace", BindingFlags.InvokeMethod, "MAPI");

                try
                {
                    // Each master category becomes a group keyed by its name, with Outlook's
                    // colour number mapped to a colour; if a COM call here fails, the remaining
                    // categories are skipped and import goes on with the groups added so far.
                    var defaultCategories = (System.Collections.IEnumerable)InvokeMember(outlook, "Categories", BindingFlags.GetProperty);
                    foreach (var defCategory in defaultCategories)
                    {
                        var newGroup = getNewGroup();
                        newGroup.DisplayName = InvokeMember(defCategory, "Name", BindingFlags.GetProperty).ToString();
                        newGroup.DisplayKey = newGroup.DisplayName;
                        newGroup.Color = OutlookGroups.MapOutlookColorToColor(
                            (int)InvokeMember(defCategory, "Color", BindingFlags.GetProperty));
                        newGroup.SourceId = newGroup.DisplayName;
                        outlookGroups.Add(newGroup);
                    }
                    Marshal.ReleaseComObject(defaultCategories);
                }
                catch (COMException)
                {
                }

                // Outlook filter that keeps items overlapping the range: start no later than to
                // and end no earlier than from, written to the minute. Seconds are dropped, so
                // items are tested again exactly below.
                var outFilter = "[Start] <= \"" + to.ToString("MM/dd/yyyy HH:mm") + "\" AND [End] >= \"" + from.ToString("MM/dd/yyyy HH:mm") + "\"";

                foreach (var sel in outlookCalendars)
                {
                    object calendarFolder;
                    // A calendar without an id reads the default folder; otherwise the folder is
                    // looked up by its entry id.
                    if (sel.OutlookCalendarId == null)
                    {
                        calendarFolder = InvokeMember(outlook, "GetDefaultFolder", BindingFlags.InvokeMethod, 9);
                    }
                    else
                    {
                        calendarFolder = InvokeMember(session, "GetFolderFromID", BindingFlags.InvokeMethod, sel.OutlookCalendarId);
                    }
                    
                    var calItems = InvokeMember(calendarFolder, "Items", BindingFlags.InvokeMethod);

                    // The calendar's own group, built from its saved name and colour, is given to
                    // outlookGroups as the default group before any item is read.
                    var newGroup = getNewGroup();
                    newGroup.Color = sel.Color;
                    newGroup.DisplayName = sel.Name;
                    newGroup.DisplayKey = newGroup.DisplayName;
                    newGroup.SourceId = sel.OutlookCalendarId;
                    outlookGroups.SetDefaultGroup(newGroup);
                    
                    // Sorting by [Start] and setting IncludeRecurrences before Restrict is the
                    // order the Outlook object model needs for recurring appointments to come back
                    // as individual occurrences.
                    InvokeMember(calItems, "Sort", BindingFlags.InvokeMethod, "[Start]", false);
                    InvokeMember(calItems, "IncludeRecurrences", BindingFlags.SetProperty, true);
                    var restricted = InvokeMember(calItems, "Restrict", BindingFlags.InvokeMethod, outFilter);
                    var current = InvokeMember(restricted, "GetFirst", BindingFlags.InvokeMethod);

                    // Subject groups are cached per calendar, so the same subject in two calendars
                    // yields two separate groups.
                    var groupsByName = new Dictionary<string, Group>();

                    // Walks the restricted collection with GetFirst and GetNext until it returns
                    // null.
                    while (current != null)
                    {
                        var currentStart = (DateTime) InvokeMember(current, "Start", BindingFlags.GetProperty);
                        var currentEnd = (DateTime) InvokeMember(current, "End", BindingFlags.GetProperty);
                        bool allDayEvent = (bool)InvokeMember(current, "AllDayEvent", BindingFlags.GetProperty);

                        // Timed items are tested again against the exact range and must have a
                        // positive length, so a zero-length meeting is dropped; all-day items are
                        // kept when their start, converted with FromUnshiftedDateTime, is not
                        // after the start date of from under dayStartShift.
                        if ((!allDayEvent && currentStart <= to && currentEnd >= from && currentStart < currentEnd) || 
                            (allDayEvent && DateTimeHelper.FromUnshiftedDateTime(currentStart) <= from.AsStartDate(dayStartShift)))
                        {
                            var name = InvokeMember(current, "Subject", BindingFlags.GetProperty).ToString();
                            var description = InvokeMember(current, "Body", BindingFlags.GetProperty).ToString();
                            var location = InvokeMember(current, "Location", BindingFlags.GetProperty).ToString();
                            var globalId = InvokeMember(current, "GlobalAppointmentID", BindingFlags.GetProperty).ToString();
                            var category = InvokeMember(current, "Categories", BindingFlags.GetProperty).ToString(); 

                            var activity = getNewActivity();
                            activity.SourceId = globalId;
                            // Subject with the location in parentheses when there is one, e.g.
                            // "Review" in "Room 2" becomes "Review (Room 2)".
                            activity.DisplayName = name + (!string.IsNullOrEmpty(location) ? " (" + location + ")" : "");

                            if (useCategories)
                            {
                                // The Categories text is passed unchanged to outlookGroups to pick
                                // the group.
                                activity.Group = outlookGroups.GetGroup(category);
                            }
                            else
                            {
                                var groupName = name;
                                // Keyed by the lowercased subject, so "Standup" and "standup"
                                // share one group whose name and colour come from whichever
                                // appeared first.
                                if (!groupsByName.ContainsKey(groupName.ToLower()))
                                {
                                    var group = getNewGroup();
                                    group.DisplayName = groupName;
                                    group.DisplayKey = group.DisplayName;
                                    group.Color = RandomColorGenerator.GetRandomColor(groupName);
                                    group.SourceId = groupName;
                                    groupsByName.Add(groupName.ToLower(), group);
                                }
                                activity.Group = groupsByName[groupName.ToLower()];
                            }

                            // Empty when both texts are empty; otherwise whichever is present, or
                            // both on separate lines, the category labelled as such.
                            activity.AdditionalData = string.IsNullOrEmpty(description) && string.IsNullOrEmpty(category)
                                ? ""
                                : string.IsNullOrEmpty(description) ? "Category: " + category :
                                string.IsNullOrEmpty(category) ? description : description + Environment.NewLine + "Category: " + category;

                            // All-day items cover the whole requested range and are marked
                            // inactive instead of keeping their own times.
                            if (allDayEvent)
                            {
                                activity.StartTime = from;
                                activity.EndTime = to;
                                activity.IsActive = false;
                            }
                            else
                            {
                                // Timed items are clipped to the range: a 08:00–10:00 meeting with
                                // from at 09:00 gives 09:00–10:00.
                                activity.StartTime = from > currentStart ? from : currentStart;
                                activity.EndTime = to < currentEnd ? to : currentEnd;
                            }

                            activities.Add(activity);
                        }

                        // Each item is released before the next is fetched, so one appointment
                        // object is held at a time.
                        Marshal.ReleaseComObject(current);
                        current = InvokeMember(restricted, "GetNext", BindingFlags.InvokeMethod);
                    }

                    // Per-calendar references are released in the reverse order of acquisition.
                    Marshal.ReleaseComObject(restricted);
                    Marshal.ReleaseComObject(calItems);
                    Marshal.ReleaseComObject(calendarFolder);
                }

                Marshal.ReleaseComObject(outlook);
                Marshal.ReleaseComObject(session);

                return activities.ToArray();
            }
            finally
            {
                if (outlookApplication != null)
                {
                    Marshal.ReleaseComObject(outlookApplication);
                }
            }
        }

        /// <summary>
        /// Lists each folder reachable by the walk below whose DefaultItemType is 1, named by its
        /// path; the application is created from its ProgID rather than attached with
        /// GetActiveObject.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            object outlookApplication = null;
            try
            {
                outlookApplication = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));

                var outlook = InvokeMember(outlookApplication, "GetNamespace", BindingFlags.InvokeMethod, "MAPI");

                var folders = InvokeMember(outlook, "Folders", BindingFlags.GetProperty);

                var returnValue = new List<OutlookCalendarFolder>();
                // Starts at the namespace's top-level folders with an empty path and depth 0.
                GetAllOutlookCalendarFolders(returnValue, "", folders, 0);

                Marshal.ReleaseComObject(outlook);
                Marshal.ReleaseComObject(folders);

                return returnValue;
            }
            finally
            {
                if (outlookApplication != null)
                {
                    Marshal.ReleaseComObject(outlookApplication);
                }
            }
        }

        /// <summary>
        /// Appends each folder with DefaultItemType 1, named by its backslash-joined path. Folders
        /// at depth 0 and 1 are always entered; deeper ones only when they are type 1 themselves,
        /// so Store\Inbox\Projects\Cal is not found while Store\Calendar\Team\Sub is, given type-1
        /// folders along that path.
        /// </summary>
        private static void GetAllOutlookCalendarFolders(List<OutlookCalendarFolder> returnValue, string pathName, object folder, int depth)
        {
            var current = InvokeMember(folder, "First", BindingFlags.InvokeMethod);

            while (current != null)
            {
                // A failure on one folder is logged and skipped; the finally still releases it and
                // advances with Next, so its remaining siblings are read.
                try
                {
                    var folderType = InvokeMember(current, "DefaultItemType", BindingFlags.GetProperty);
                    var id = InvokeMember(current, "EntryID", BindingFlags.GetProperty);
                    var name = InvokeMember(current, "Name", BindingFlags.GetProperty);
                    if ((int)folderType == 1)
                    {
                        returnValue.Add(new OutlookCalendarFolder()
                        {
                            Name = string.IsNullOrEmpty(pathName) ? name.ToString() : pathName + @"\" + name,
                            Id = id.ToString()
                        });
                    }
                    var nextFolder = InvokeMember(current, "Folders", BindingFlags.GetProperty);
                    if ((int)folderType == 1 || depth <= 1)
                    {
                        GetAllOutlookCalendarFolders(returnValue, string.IsNullOrEmpty(pathName) ? name.ToString() : pathName + @"\" + name, nextFolder, depth + 1);
                    }
                    Marshal.ReleaseComObject(nextFolder);
                }
                catch (Exception exc)
                {
                    ApplicationLog.WriteError(exc);
                }
                finally
                {
                    Marshal.ReleaseComObject(current);
                    current = InvokeMember(folder, "Next", BindingFlags.InvokeMethod);
                }
            }
        }

        /// <summary>
        /// Late-bound reflection call, which COM objects answer through their dispatch interface;
        /// bindingFlags picks property get, property set or method call, and args pass straight
        /// through. value must not be null, since GetType is called on it.
        /// </summary>
        private static object InvokeMember(object value, string name, BindingFlags bindingFlags, params object[] args)
        {
            return value.GetType().InvokeMember(
                name, 
                bindingFlags, 
                null, 
                value, 
                args);
        }
    }
}
