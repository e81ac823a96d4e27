/*
 * Reads Outlook calendar appointments through late-bound COM and turns them into activities and
 * groups for a timeline, and also lists the calendar folders a user can choose from. GetEvents
 * attaches to a running Outlook or starts one, builds groups from the Outlook categories, then
 * walks each requested calendar's items in the range and clips them to it. Each activity is
 * grouped either by its first category through OutlookGroups or by its subject. OutlookGroups
 * needs SetDefaultGroup before GetGroup, and GetEvents resets that default for each calendar.
 * Every COM object fetched is released with Marshal.ReleaseComObject, and the Outlook application
 * object is released in a finally block.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Category groups for one import plus one default group, the one for the calendar being read,
    /// which GetGroup falls back to.
    /// </summary>
    public class OutlookGroups : List<Group>
    {
        /// <summary>
        /// Null until SetDefaultGroup is first called; GetGroup throws while it is null.
        /// </summary>
        private Group defaultGroup;

        public Group DefaultGroup => defaultGroup;

        public void SetDefaultGroup(Group defaultGroup)
        {
            // Takes the previous default out of the list, so the list holds one default at a time
            // instead of one per calendar read.
            if (Contains(this.defaultGroup))
            {
                Remove(this.defaultGroup);
            }

            this.defaultGroup = defaultGroup;
            // The default is appended after the category groups, so a category that shares the
            // calendar's name is found first by GetGroup.
            Add(this.defaultGroup);
        }

        /// <summary>
        /// Maps an Outlook category colour index 0 to 25 to a fixed RGB value. Any other index
        /// throws ArgumentOutOfRangeException, and GetEvents only catches COMException around it,
        /// so that exception leaves GetEvents.
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            //Set color based on Outlook category's color.
            //Outlook do not provide common way to get RGB color by it's name.
            switch (outlookColor)
            {
                case 0: //Red
                    return ColorHelper.RgbValuesToColor(255, 160, 160);
                case 1: //Orange, 
                    return ColorHelper.RgbValuesToColor(255, 224, 192);
                case 2: //Peach
                    return ColorHelper.RgbValuesToColor(255, 255, 192);
                case 3: //Yellow
                    return ColorHelper.RgbValuesToColor(255, 255, 128);
                case 4: //Green
                    return ColorHelper.RgbValuesToColor(192, 255, 192);
                case 5: //Teal
                    return ColorHelper.RgbValuesToColor(192, 255, 255);
                case 6: //Olive
                    return ColorHelper.RgbValuesToColor(192, 255, 31);
                case 7: //Blue
                    return ColorHelper.RgbValuesToColor(192, 192, 255);
                case 8: //Purple
                    return ColorHelper.RgbValuesToColor(255, 192, 255);
                case 9: //Maroon
                    return ColorHelper.RgbValuesToColor(255, 0, 128);
                case 10: //Steel
                    return ColorHelper.RgbValuesToColor(0, 128, 160);
                case 11: //DarkSteel
                    return ColorHelper.RgbValuesToColor(128, 96, 255);
                case 12: //Gray
                    return ColorHelper.RgbValuesToColor(128, 128, 128);
                case 13: //DarkGray
                    return ColorHelper.RgbValuesToColor(64, 64, 64);
                case 14: //Black
                    return ColorHelper.RgbValuesToColor(32, 32, 32);
                case 15: //DarkRed
                    return ColorHelper.RgbValuesToColor(160, 0, 0);
                case 16: //DarkOrange
                    return ColorHelper.RgbValuesToColor(192, 128, 0);
                case 17: //DarkPeach
                    return ColorHelper.RgbValuesToColor(255, 128, 64);
                case 18: //DarkYellow
                    return ColorHelper.RgbValuesToColor(128, 128, 0);
                case 19: //DarkGreen
                    return ColorHelper.RgbValuesToColor(0, 128, 0);
                case 20: //DarkTeal
                    return ColorHelper.RgbValuesToColor(0, 64, 128);
                case 21: //DarkOlive
                    return ColorHelper.RgbValuesToColor(64, 128, 0);
                case 22: //DarkBlue
                    return ColorHelper.RgbValuesToColor(0, 0, 255);
                case 23: //DarkPurple
                    return ColorHelper.RgbValuesToColor(128, 0, 128);
                case 24: //DarkMaroon
                    return ColorHelper.RgbValuesToColor(128, 0, 64);
                case 25: //DarkSteel
                    return ColorHelper.RgbValuesToColor(128, 128, 96);
                // An index outside the table is rejected rather than given a fallback colour.
                default:
                    throw new ArgumentOutOfRangeException(nameof(outlookColor));
            }
        }

        /// <summary>
        /// Resolves an item's Outlook category string to a group by its first category name,
        /// falling back to the default group.
        /// </summary>
        public Group GetGroup(string categories)
        {
            if (DefaultGroup == null)
            {
                throw new Exception("DefaultGroup is not set");
            }

            // Items with no categories go to the default group, the calendar's own group in
            // GetEvents.
            if (String.IsNullOrEmpty(categories))
            {
                return DefaultGroup;
            }

            //use first Outlook category (for now...)
            var firstCategory = categories.Split(';').First().Trim();
            // The name is matched exactly and case-sensitively. For "Work; Personal" the string is
            // split on ';' and trimmed to "Work", which returns the group named "Work" if one
            // exists and the default group if not.
            return this.FirstOrDefault(x => x.DisplayName == firstCategory) ?? DefaultGroup;
        }
    }

    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// Returns one activity per kept appointment of the given calendars in from..to. New Group
        /// and Activity objects come from the two factories; useCategories picks grouping by
        /// category or by subject.
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories,
            Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            // Kept outside the inner try so the finally block can release it whatever fails after
            // it is set.
            object outlook = null;
            try
            {
                //get already running instance or create new
                try
                {
                    try
                    {
                        outlook = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (FileNotFoundException fnf)
                    {
                        // Any other FileNotFoundException is rethrown. This one is logged and the
                        // lookup is tried once more.
                        if (!fnf.Message.Contains("0x800401E3")) //MK_E_UNAVAILABLE
                            throw;

                        ApplicationLog.WriteError(fnf);

                        outlook = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (COMException cex)
                {
                    // When no running instance can be got, a new Outlook instance is created from
                    // its ProgID.
                    ApplicationLog.WriteError(cex);
                    outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                }

                // The session is used to open calendars by ID, and the MAPI namespace below to
                // read categories and the default folder.
                var session = InvokeMember(outlook, "Session", System.Reflection.BindingFlags.GetProperty,
                    Array.Empty<object>());

                var result = new List<Activity>();
                var outlookGroups = new OutlookGroups();
                var namespaceObj = InvokeMember(outlook, "GetNamespace",
                    System.Reflection.BindingFlags.InvokeMethod, new object[] { "MAPI" });

                try
                {
                    // Each Outlook category becomes a group whose name also serves as its display
                    // key and source ID, so GetGroup can find it by name.
                    var categories =
                        (IEnumerable)InvokeMember(namespaceObj, "Categories",
                            System.Reflection.BindingFlags.GetProperty, Array.Empty<object>());

                    foreach (var category in categories)
                    {
                        var group = getNewGroup.Invoke();
                        group.DisplayName = InvokeMember(category, "Name", System.Reflection.BindingFlags.GetProperty,
                            Array.Empty<object>()).ToString();
                        group.DisplayKey = group.DisplayName;
                        group.Color = OutlookGroups.MapOutlookColorToColor((int)InvokeMember(category, "Color",
                            System.Reflection.BindingFlags.GetProperty, Array.Empty<object>()));
                        group.SourceId = group.DisplayName;
                        outlookGroups.Add(group);
                    }

                    // Only reached when every category was read; if a COMException occurs, no
                    // category groups are added.
                    Marshal.ReleaseComObject(categories);
                }
                catch (COMException)
                {
                    //Don't import categories.
                    //On some systems user do not have access to Outlook categories
                }

                // Outlook Restrict filter for items that start no later than to and end no later
                // than from is wrong; it keeps items starting at or before to and ending at or
                // after from, with both dates written with ToString("g") in the current culture's
                // short date and time format.
                var rangeFilter = "[Start] <= " + '"' + to.ToString("g") + '"' + " AND [End] >= " + '"' + @from.ToString("g") + '"';

                foreach (var outlookCalendar in outlookCalendars)
                {
                    // A calendar with no ID is read from the namespace's default folder with
                    // argument 9; otherwise it is opened by its ID.
                    var outlookFolder = outlookCalendar.OutlookCalendarId == null
                        ? InvokeMember(namespaceObj, "GetDefaultFolder",
                            System.Reflection.BindingFlags.InvokeMethod, new object[] { 9 })
                        : InvokeMember(session, "GetFolderFromID", System.Reflection.BindingFlags.InvokeMethod,
                            new object[] { outlookCalendar.OutlookCalendarId });

                    var outlookCalendarItems = InvokeMember(outlookFolder, "Items",
                        System.Reflection.BindingFlags.InvokeMethod, null);

                    // Each calendar gets its own group carrying the calendar's ID, name and
                    // colour. It becomes the default group so items with no usable category land
                    // in it.
                    var group = getNewGroup.Invoke();
                    group.SourceId = outlookCalendar.OutlookCalendarId;
                    group.DisplayName = outlookCalendar.Name;

                    //Assign color to the group based on the Calendar's color
                    group.Color = outlookCalendar.Color;

                    group.DisplayKey = group.DisplayName;
                    outlookGroups.SetDefaultGroup(group);

                    // Sort by Start ascending and IncludeRecurrences are set before Restrict so
                    // recurring appointments are expanded into single occurrences in start order.
                    InvokeMember(outlookCalendarItems, "Sort",
                        System.Reflection.BindingFlags.InvokeMethod, new object[] { "[Start]", false });

                    InvokeMember(outlookCalendarItems, "IncludeRecurrences",
                        System.Reflection.BindingFlags.SetProperty, new object[] { true });

                    var restrictedItems = InvokeMember(outlookCalendarItems, "Restrict",
                        System.Reflection.BindingFlags.InvokeMethod, new object[] { rangeFilter });

                    var outlookCalendarItem = InvokeMember(restrictedItems, "GetFirst",
                        System.Reflection.BindingFlags.InvokeMethod, null);

                    // Subject groups are rebuilt per calendar, so the same subject in two
                    // calendars gives two separate groups.
                    var subjectGroups = new Dictionary<string, Group>();

                    // GetFirst/GetNext walk the restricted items until GetNext returns null.
                    while (outlookCalendarItem != null)
                    {
                        var outlookStartTime = (DateTime)InvokeMember(outlookCalendarItem, "Start",
                            System.Reflection.BindingFlags.GetProperty, null);

                        var outlookEndTime = (DateTime)InvokeMember(outlookCalendarItem, "End",
                            System.Reflection.BindingFlags.GetProperty, null);

                        var allDayEvent = (bool)InvokeMember(outlookCalendarItem, "AllDayEvent",
                            System.Reflection.BindingFlags.GetProperty, null);

                        // The range is checked again in .NET because the filter text only carries
                        // minutes. Timed items must overlap from..to and have a positive length;
                        // all-day items go on to the next check.
                        if (allDayEvent || (outlookStartTime <= to && outlookEndTime >= from && outlookStartTime < outlookEndTime))
                        {
                            // Timed items always pass. An all-day item is kept only when
                            // DateTimeHelper.FromUnshiftedDateTime of its start is not after
                            // from.AsStartDate(dayStartShift).
                            if (!allDayEvent || DateTimeHelper.FromUnshiftedDateTime(outlookStartTime) <= from.AsStartDate(dayStartShift))
                            {
                                var subject = InvokeMember(outlookCalendarItem, "Subject", System.Reflection.BindingFlags.GetProperty, null).ToString();

                                var entryId = InvokeMember(outlookCalendarItem, "EntryID",
                                    System.Reflection.BindingFlags.GetProperty, null).ToString();

                                var bodyFormatted = InvokeMember(outlookCalendarItem, "BodyFormatted",
                                    System.Reflection.BindingFlags.GetProperty, null).ToString();

                                var categories = InvokeMember(outlookCalendarItem, "Categories",
                                    System.Reflection.BindingFlags.GetProperty, null).ToString();

                                var location = InvokeMember(outlookCalendarItem, "Location",
                                    System.Reflection.BindingFlags.GetProperty, null).ToString();

                                var newActivity = getNewActivity.Invoke();
                                newActivity.SourceId = entryId;
                                // The location is appended in brackets: subject "Standup" with
                                // location "Room 1" becomes "Standup (Room 1)".
                                newActivity.DisplayName = subject + (!string.IsNullOrEmpty(location) ? $" ({location})" : "");

                                if (useCategories)
                                {
                                    newActivity.Group = outlookGroups.GetGroup(categories);
                                }
                                else
                                {
                                    // The subject groups use the lower-cased subject as key, so
                                    // "Standup" and "STANDUP" share one group named after the
                                    // first spelling met.
                                    var key = subject;

                                    if (!subjectGroups.ContainsKey(key.ToLower()))
                                    {
                                        var newGroup = getNewGroup();
                                        newGroup.DisplayName = key;
                                        newGroup.DisplayKey = newGroup.DisplayName;
                                        newGroup.Color = RandomColorGenerator.GetRandomColor(key);
                                        newGroup.SourceId = key;
                                        subjectGroups.Add(key.ToLower(), newGroup);
                                    }

                                    newActivity.Group = subjectGroups[key.ToLower()];
                                }

                                // Four cases: both empty gives ""; notes and location give "Notes:
                                // <notes>", a newline, then the location; notes alone give "Notes:
                                // <notes>"; location alone gives the location.
                                newActivity.TooltipDescription = string.IsNullOrEmpty(bodyFormatted) && string.IsNullOrEmpty(location)
                                    ? ""
                                    : !String.IsNullOrEmpty(bodyFormatted)
                                        ? !String.IsNullOrEmpty(location)
                                            ? $"Notes: {bodyFormatted}{Environment.NewLine}{location}"
                                            : $"Notes: {bodyFormatted}"
                                        : location;
                                // The raw text is kept here because the next two lines overwrite
                                // TooltipDescription with formatted versions built from it.
                                var description = newActivity.TooltipDescription;

                                newActivity.DetailsDescription = newActivity.DisplayName.GetPluginDetailsDescription(description);
                                newActivity.TooltipDescription = newActivity.DisplayName.GetPluginTooltipDescription(description);

                                // A kept all-day item spans the whole from..to range and is marked
                                // inactive.
                                if (allDayEvent)
                                {
                                    newActivity.StartTime = from;
                                    newActivity.EndTime = to;
                                    newActivity.IsActive = false;
                                }
                                else
                                {
                                    // Timed items are clipped to the range: with from 9:00, to
                                    // 17:00 and an item 8:30–10:00, the activity runs 9:00–10:00.
                                    newActivity.StartTime = from > outlookStartTime ? from : outlookStartTime;
                                    newActivity.EndTime = to < outlookEndTime ? to : outlookEndTime;
                                }

                                result.Add(newActivity);
                            }
                        }

                        // Each item is released before GetNext fetches the next one.
                        Marshal.ReleaseComObject(outlookCalendarItem);

                        outlookCalendarItem = InvokeMember(restrictedItems, "GetNext",
                            System.Reflection.BindingFlags.InvokeMethod, null);

                    }

                    //Release COM references to objects here
                    Marshal.ReleaseComObject(restrictedItems);
                    Marshal.ReleaseComObject(outlookCalendarItems);
                    Marshal.ReleaseComObject(outlookFolder);
                }

                // Released only on the success path; if an exception is thrown earlier, only the
                // application object is released in the finally block.
                Marshal.ReleaseComObject(namespaceObj);
                Marshal.ReleaseComObject(session);

                return result.ToArray();
            }
            finally
            {
                if (outlook != null)
                {
                    Marshal.ReleaseComObject(outlook);
                }
            }
        }

        /// <summary>
        /// Lists every calendar folder with a backslash-separated path name and its EntryID. It
        /// always creates an Outlook instance from the ProgID instead of looking for a running one.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            object outlook = null;
            try
            {
                var type = Type.GetTypeFromProgID("Outlook.Application");
                // Type.GetTypeFromProgID returns null when the ProgID is not registered, which is
                // turned into an InvalidOperationException.
                if (type == null)
                    throw new InvalidOperationException("Ouutlook not configured");

                outlook = Activator.CreateInstance(type);

                var namespaceObj = InvokeMember(outlook, "Session",
                    System.Reflection.BindingFlags.GetProperty, Array.Empty<object>());

                var folders = InvokeMember(namespaceObj, "Folders", System.Reflection.BindingFlags.GetProperty,
                    Array.Empty<object>());

                var calendarFolders = new List<OutlookCalendarFolder>();
                // The walk starts at the session's top-level folders with an empty path and level
                // 1.
                ProcessFolder(calendarFolders, "", folders);

                Marshal.ReleaseComObject(namespaceObj);
                Marshal.ReleaseComObject(folders);

                return calendarFolders;
            }
            finally
            {
                if (outlook != null)
                {
                    Marshal.ReleaseComObject(outlook);
                }
            }
        }

        /// <summary>
        /// Walks one folder collection depth-first and adds the folders whose DefaultItemType is 1,
        /// named by their path from the top.
        /// </summary>
        private static void ProcessFolder(List<OutlookCalendarFolder> calendarFolders, string parentPath, object folders, int level = 1)
        {
            var folder = InvokeMember(folders, "GetFirst", System.Reflection.BindingFlags.InvokeMethod, null);
            while (folder != null)
            {
                try
                {
                    var type = InvokeMember(folder, "DefaultItemType", System.Reflection.BindingFlags.GetProperty, Array.Empty<object>());
                    var name = InvokeMember(folder, "Name", System.Reflection.BindingFlags.GetProperty, Array.Empty<object>());

                    // Top-level folders get their bare name; deeper ones get the parent path
                    // prefixed, such as "Mailbox\Calendar".
                    if ((int)type == 1)
                    {
                        var entryId = InvokeMember(folder, "EntryID", System.Reflection.BindingFlags.GetProperty, Array.Empty<object>());
                        calendarFolders.Add(new OutlookCalendarFolder()
                        {
                            Name = string.IsNullOrEmpty(parentPath) ? name.ToString() : $"{parentPath}\\{name}",
                            Id = entryId.ToString()
                        });
                    }

                    var subfolders = InvokeMember(folder, "Folders", System.Reflection.BindingFlags.GetProperty, Array.Empty<object>());
                    // Recursion reaches every folder at levels 1 and 2, but below that it
                    // continues only under folders of type 1. For example, an "Inbox" at level 2
                    // is searched, while a non-calendar folder inside it at level 3 is not.
                    if ((int)type == 1 || level <= 2)
                    {
                        ProcessFolder(calendarFolders, string.IsNullOrEmpty(parentPath) ? name.ToString() : $"{parentPath}\\{name}", subfolders, level + 1);
                    }

                    Marshal.ReleaseComObject(subfolders);
                }
                catch (Exception ex)
                {
                    // A folder that throws is logged and skipped, and the walk goes on with its
                    // siblings.
                    ApplicationLog.WriteError(ex);
                }

                // Released outside the try so skipped folders are released too before GetNext.
                Marshal.ReleaseComObject(folder);
                folder = InvokeMember(folders, "GetNext",
                    System.Reflection.BindingFlags.InvokeMethod, Array.Empty<object>());
            }
        }

        /// <summary>
        /// Late-bound COM call by name through Type.InvokeMember with the default binder; flags
        /// choose between property get, property set and method call.
        /// </summary>
        private static object InvokeMember(object target, string name, System.Reflection.BindingFlags flags, params object[] args)
        {
            return target.GetType().InvokeMember(name, flags, null, target, args);
        }
    }
}
