/*
 * Turns Office 365 calendar events into at most four timeline activities for one date range.
 * Enumerate splits the query at the /ampm=AM and /ampm=PM markers into three keys. It fetches the
 * events whose Query equals one of those keys and folds each key's events into one summary
 * activity with merged times, groups and body text. When a recorded project description equals the
 * absence pattern and morning events exist, a fourth activity is added. GetParentGroup fills group
 * objects here and for the day-view loader. Enumerate is an iterator, so none of this runs until
 * the caller starts enumerating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using ManicTime.Office365Calendar;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Keeps the factory, credentials, calendar service and settings given at construction.
    /// Enumerate reads them, and when the credentials lack an email it also writes the settings
    /// back.
    /// </summary>
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        readonly ITimelineEntityFactory timelineEntityFactory;
        readonly Office365Credentials _credentials;
        readonly Office365CalendarService _office365CalendarService;
        /// <summary>
        /// In the code shown, used only to persist _globalAppSettings after Enumerate switches on
        /// the SSO flag.
        /// </summary>
        readonly IPE _ipe;
        readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials,
            Office365CalendarService office365CalenderService, IPE iIpe, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _office365CalendarService = office365CalenderService;
            _ipe = iIpe;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// startDate and endDate are yyyymmdd integers. The query must read
        /// tUser/ampm=AM…/ampm=PM…$, with /kindclub= between the markers, or the Substring and
        /// Remove calls throw on the first MoveNext.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, 
            DefaultNodeBehavior defaultNodeBehavior)
        {
            // Each call creates a new entity bound to this timeline; every slot, group and the
            // absence activity is built this way.
            Group MakeGroup() => this.timelineEntityFactory.Create<Group>(timeline);
            Activity MakeActivity() => this.timelineEntityFactory.Create<Activity>(timeline);
            
            const string amPattern = "/ampm=AM";
            const string pmPattern = "/ampm=PM";
            const string origKindclubPattern = "/kindclub=";
            const string kindclubPattern = "/kindclub=RBN_";

            // Example query X/ampm=AMY/kindclub=Z/ampm=PM/kindclub=W$ gives tUser X, qPm
            // Y/kindclub=Z/ampm=PM/kindclub=W$ and tPmUser Y/kindclub=Z. A missing /ampm=AM, or a
            // missing /ampm=PM after it, makes IndexOf return -1 and Substring throw.
            var tUser = query.Substring(0, query.IndexOf(amPattern, StringComparison.Ordinal));
            var qPm = query.Substring(tUser.Length + amPattern.Length);
            var tPmUser = qPm.Substring(0, qPm.IndexOf(pmPattern, StringComparison.Ordinal));
            string tStaffNumber;
            // The staff number is the text before the first slash of the user's GUID/mail string.
            // It is empty when there is no slash or the slash comes first, and it is a fixed
            // marker text when automatic login is off.
            if (_globalAppSettings.ExternalModules.SSO.AutomaticAppLoginEnabled == true)
            {
                var userGuMail = Office365Authentication.Instance.GetUserGUIDAndMail();

                tStaffNumber = userGuMail.IndexOf("/", StringComparison.Ordinal) > 0
                    ? userGuMail.Substring(0, userGuMail.IndexOf("/", StringComparison.Ordinal))
                    : "";
            }
            else
            {
                tStaffNumber = "NOT IMPLEMENTED";
            }
            var qPmUser = qPm;
            // Only a qPm that itself starts with /kindclub= has every /kindclub= rewritten to
            // /kindclub=RBN_. The length check keeps the prefix Substring in range.
            if (origKindclubPattern.Length < qPmUser.Length)
            {
                if (qPmUser.Substring(0, origKindclubPattern.Length) == origKindclubPattern)
                {
                    qPmUser = qPmUser.Replace(origKindclubPattern, kindclubPattern);
                }
            }
            // In the example, qPmUserRest is /kindclub=W$, which starts with /kindclub= and so
            // becomes /kindclub=RBN_W$.
            var qPmUserRest = qPmUser.Substring(qPmUser.IndexOf(pmPattern, StringComparison.Ordinal) + pmPattern.Length);
            if (origKindclubPattern.Length < qPmUserRest.Length)
            {
                if (qPmUserRest.Substring(0, origKindclubPattern.Length) == origKindclubPattern)
                {
                    qPmUserRest = qPmUserRest.Replace(origKindclubPattern, kindclubPattern);
                }
                qPmUser = qPmUser.Substring(0, qPmUser.IndexOf(pmPattern, StringComparison.Ordinal) + pmPattern.Length)
                    + qPmUserRest;
            }
            // Cuts at the first $, giving /kindclub=RBN_W in the example; a missing $ makes
            // Substring throw.
            var tPmUserRest = qPmUserRest.Substring(0, qPmUserRest.IndexOf("$", StringComparison.Ordinal));

            // Keeps the part of tPmUser before /kindclub= (Y in the example), which is then
            // token-matched against every fetched event.
            var tKindclub = tPmUser.Remove(tPmUser.IndexOf("/kindclub=", StringComparison.Ordinal));
            
            var extended = true;
            // value / 10000 is the year, / 100 % 100 the month and % 100 the day, at midnight UTC.
            // endTime moves to the next midnight so that the whole end day is covered.
            var startTime = new DateTimeOffset(startDate / 10000, startDate / 100 % 100, startDate % 100, 0, 0, 0, TimeSpan.Zero);
            var endTime = new DateTimeOffset(endDate / 10000, endDate / 100 % 100, endDate % 100, 0, 0, 0, TimeSpan.Zero).AddDays(1);

            #region De kalender ophalen
            List<Activity> calendar;
            var authScopes = Office365Authentication.Instance.GetMSGraphAuthenticationScopes();
            // With an email present, the code blocks on the token task, fetches the events and
            // keeps those that match the kind token and whose Query equals a key plus $. Without
            // one, it switches on automatic SSO login, saves it, and the range yields nothing.
            if (_credentials.Email != null)
            {
                calendar = _office365CalendarService.GetEvents(_credentials.GetToken(authScopes).Result,
                                timeline.Name + timeline.Guid, startTime, endTime, extended)
                                .Where(activity => Parser.TokenMatchesEvent(tKindclub + "$", activity, 0))
                                .Where(activity => activity.Query == tUser + "$" || activity.Query == tPmUser + "$" || activity.Query == tPmUserRest + "$")
                                .ToList();
            }
            else
            {
                _globalAppSettings.ExternalModules.SSO.AutomaticAppLoginEnabled = true;
                _ipe.WriteAppSettings(_globalAppSettings);
                calendar = new List<Activity>();
            }
            #endregion

            #region TempList
            // Slots 0, 1 and 2 collect the tUser, tPmUser and tPmUserRest events. Slots whose
            // CalendarId stays empty are dropped later.
            var tempList = new[] { 
                new {
                    Activity = MakeActivity(),
                    CalendarId = new List<string>()
                },
                new {
                    Activity = MakeActivity(),
                    CalendarId = new List<string>()
                },
                new {
                    Activity = MakeActivity(),
                    CalendarId = new List<string>()
                },
            }.ToList();
            #endregion

            #region Splitsen naar meerdere patronen
            const string absPattern = "/absence=RBN_ATVER_VERLOF";
            const string userPattern = "/user=";
            const string matchedPattern = "/matched=True";
            #endregion
            
            #region Splitsen naar meerdere Users

            // With no parent name the group is named UserGroup, so every activity name becomes the
            // timeline's full name plus /UserGroup.
            var userGroup = GetParentGroup(MakeGroup());

            // For events that pass the first filter, the second filter reduces to the kind token
            // match. After sorting by EndTime, Last is the latest-ending event and First the
            // earliest-ending one, whose start becomes the summary start.
            var tCalendarAM = calendar
                .Where(activity => activity.Query == tUser + "$")
                .Where(activity => activity.Query != tUser + "$" || Parser.TokenMatchesEvent(tKindclub + "$", activity, 0))
                .OrderBy(a => a.EndTime)
                .ToList();

            if (tCalendarAM.Count > 0)
            {
                var tPatternCalendarAM0 = new[]
                {
                    amPattern,
                    userPattern + tStaffNumber,
                    matchedPattern,
                };

                tempList[0].Activity.Name = timeline.FullName + (userGroup != null ? ("/" + userGroup.Name) : "");
                // The summary query is tUser plus /ampm=AM, /user= with the staff number, and
                // /matched=True. In the example with staff number S it reads
                // X/ampm=AM/user=S/matched=True.
                tempList[0].Activity.Query = (tUser) + tPatternCalendarAM0.Aggregate("", (s1, s2) => s1 + s2);
                tempList[0].Activity.StartTime = tCalendarAM.First().StartTime;
                tempList[0].Activity.EndTime = tCalendarAM.Last().EndTime;
                tempList[0].Activity.UpdateTime = DateTimeOffset.UtcNow;

                // A timeline with parents gets one group per parent, named after that parent;
                // otherwise it gets a single UserGroup group.
                if (timeline.GetParent() != null)
                {
                    foreach (var parent in timeline.GetParents())
                    {
                        tempList[0].Activity.Groups.Add(GetParentGroup(MakeGroup(), parent.Name));
                    }
                }
                else
                {
                    tempList[0].Activity.Groups.Add(GetParentGroup(MakeGroup()));
                }

                // Each event adds its first project's description, so an event without projects
                // throws. It also appends its non-empty body after a newline; past 4000 characters
                // the text is cut to its first 3997.
                foreach (var activity in tCalendarAM) {
                    tempList[0].CalendarId.Add(activity.Projects[0].Description);
                    tempList[0].Activity.BodyText += string.IsNullOrEmpty(activity.BodyText) ? "" : "\n" + activity.BodyText;
                    var activityBodyText = tempList[0].Activity.BodyText;
                    if (activityBodyText != null && activityBodyText.Length > 4000)
                        tempList[0].Activity.BodyText = activityBodyText.Remove(3997);
                    else
                        tempList[0].Activity.BodyText = activityBodyText;
                }
            }

            // Repeats the morning steps keyed on tPmUser, writing /ampm=PM into the summary query.
            var tCalendarPM = calendar
                .Where(activity => activity.Query == tPmUser + "$")
                .Where(activity => activity.Query != tPmUser + "$" || Parser.TokenMatchesEvent(tKindclub + "$", activity, 0))
                .OrderBy(a => a.EndTime)
                .ToList();

            if (tCalendarPM.Count > 0)
            {
                var tPatternCalendarPM0 = new[]
                {
                    pmPattern,
                    userPattern + tStaffNumber,
                    matchedPattern,
                };

                tempList[1].Activity.Name = timeline.FullName + (userGroup != null ? ("/" + userGroup.Name) : "");
                tempList[1].Activity.Query = (tPmUser) + tPatternCalendarPM0.Aggregate("", (s1, s2) => s1 + s2);
                tempList[1].Activity.StartTime = tCalendarPM.First().StartTime;
                tempList[1].Activity.EndTime = tCalendarPM.Last().EndTime;
                tempList[1].Activity.UpdateTime = DateTimeOffset.UtcNow;

                if (timeline.GetParent() != null)
                {
                    foreach (var parent in timeline.GetParents())
                    {
                        tempList[1].Activity.Groups.Add(GetParentGroup(MakeGroup(), parent.Name));
                    }
                }
                else
                {
                    tempList[1].Activity.Groups.Add(GetParentGroup(MakeGroup()));
                }

                foreach (var activity in tCalendarPM)
                {
                    tempList[1].CalendarId.Add(activity.Projects[0].Description);
                    tempList[1].Activity.BodyText += string.IsNullOrEmpty(activity.BodyText) ? "" : "\n" + activity.BodyText;
                    var activityBodyText = tempList[1].Activity.BodyText;
                    if (activityBodyText != null && activityBodyText.Length > 4000)
                        tempList[1].Activity.BodyText = activityBodyText.Remove(3997);
                    else
                        tempList[1].Activity.BodyText = activityBodyText;
                }
            }

            // Third slot, keyed on tPmUserRest, also written with /ampm=PM.
            var tCalendarPMUserRest = calendar
                .Where(activity => activity.Query == tPmUserRest + "$")
                .Where(activity => activity.Query != tPmUserRest + "$" || Parser.TokenMatchesEvent(tKindclub + "$", activity, 0))
                .OrderBy(a => a.EndTime)
                .ToList();

            if (tCalendarPMUserRest.Count > 0)
            {
                var tPatternCalendarPM1 = new[]
                {
                    pmPattern,
                    userPattern + tStaffNumber,
                    matchedPattern,
                };

                tempList[2].Activity.Name = timeline.FullName + (userGroup != null ? ("/" + userGroup.Name) : "");
                tempList[2].Activity.Query = (tPmUserRest) + tPatternCalendarPM1.Aggregate("", (s1, s2) => s1 + s2);
                tempList[2].Activity.StartTime = tCalendarPMUserRest.First().StartTime;
                tempList[2].Activity.EndTime = tCalendarPMUserRest.Last().EndTime;
                tempList[2].Activity.UpdateTime = DateTimeOffset.UtcNow;

                if (timeline.GetParent() != null)
                {
                    foreach (var parent in timeline.GetParents())
                    {
                        tempList[2].Activity.Groups.Add(GetParentGroup(MakeGroup(), parent.Name));
                    }
                }
                else
                {
                    tempList[2].Activity.Groups.Add(GetParentGroup(MakeGroup()));
                }

                foreach (var activity in tCalendarPMUserRest)
                {
                    tempList[2].CalendarId.Add(activity.Projects[0].Description);
                    tempList[2].Activity.BodyText += string.IsNullOrEmpty(activity.BodyText) ? "" : "\n" + activity.BodyText;
                    var activityBodyText = tempList[2].Activity.BodyText;
                    if (activityBodyText != null && activityBodyText.Length > 4000)
                        tempList[2].Activity.BodyText = activityBodyText.Remove(3997);
                    else
                        tempList[2].Activity.BodyText = activityBodyText;
                }
            }
            #endregion

            #region Toevoegen Verlof op Kalenderstatus
            // After empty slots are dropped, the absence activity is built only when a kept slot
            // recorded a description exactly equal to absPattern and morning events exist.
            tempList.RemoveAll(x => x.CalendarId.Count == 0);
            var activityVerlofType = tempList
                .Find(x => x.CalendarId.Contains(absPattern));

            if (activityVerlofType != null && tCalendarAM.Count > 0)
            {
                var a = MakeActivity();
                a.Name = timeline.FullName + (userGroup != null ? ("/" + userGroup.Name) : "");
                // Uses tPmUserRest when the ATV marker appears past its first character, else
                // tPmUser, with no suffix added. The times are copied from the morning events.
                a.Query = tPmUserRest.IndexOf("absence=RBN_ATVER_ATV_VERZ", StringComparison.Ordinal) > 0
                ? (tPmUserRest) : (tPmUser);
                a.StartTime = tCalendarAM.First().StartTime;
                a.EndTime = tCalendarAM.Last().EndTime;
                a.UpdateTime = DateTimeOffset.UtcNow;

                if (timeline.GetParent() != null)
                {
                    foreach (var parent in timeline.GetParents())
                    {
                        a.Groups.Add(GetParentGroup(MakeGroup(), parent.Name));
                    }
                }
                else
                {
                    a.Groups.Add(GetParentGroup(MakeGroup()));
                }
                // Joins the kept slots' bodies with no separator, capped as before.
                foreach (var activity in tempList)
                {
                    a.BodyText += string.IsNullOrEmpty(activity.Activity.BodyText) ? "" : activity.Activity.BodyText;
                    var activityBodyText = a.BodyText;
                    if (activityBodyText != null && activityBodyText.Length > 4000)
                        a.BodyText = activityBodyText.Remove(3997);
                    else
                        a.BodyText = activityBodyText;
                }
                tempList.Add(new
                {
                    Activity = a,
                    CalendarId = new List<string>()
                        {
                        absPattern,
                        }
                });
            }
            #endregion
            #region Activity List
            // Activities are ordered by end time and kept only when they overlap [startTime,
            // endTime). If timeline.Query is the literal text null, nothing else is filtered;
            // otherwise each activity must token-match the query parameter.
            var activityList = timeline.Query.Equals("null") ? 
                tempList
                    .OrderBy(a => a.Activity.EndTime)
                    .Where(activity => activity.Activity.StartTime < endTime && activity.Activity.EndTime > startTime)
                    .Select(i => i.Activity).ToList() 
                : tempList
                    .OrderBy(a => a.Activity.EndTime)
                    .Where(activity => activity.Activity.StartTime < endTime && activity.Activity.EndTime > startTime)
                    .Where(activity => Parser.TokenMatchesEvent(query, activity.Activity, 0))
                    .Select(i => i.Activity).ToList();
            #endregion

            foreach (var activity in activityList)
            {
                // Text of 3000 characters or more is cut to 2999, which is tighter than the merge
                // cap. Each enumeration assigns fresh GUIDs.
                if (activity.BodyText?.Length >= 3000)
                    activity.BodyText = activity.BodyText?[..2999];
                activity.Guid = Guid.NewGuid().ToString();

                yield return activity;
            }
        }

        #region GroupHelper

        /// <summary>
        /// Mutates and returns the same group. Name is parentname or UserGroup, and ColorArgb is
        /// the default colour with its top (alpha) byte masked off. FullName joins the name, child
        /// and sub names with slashes, defaulting to UserChildGroup and UserSubGroup.
        /// </summary>
        internal static Group GetParentGroup(Group group, string parentname = null, string childname = null, string subname = null)
        {
            group.Name = parentname ?? "UserGroup";
            group.ColorArgb = Parser.DefaultColor.ToArgb() & 0xffffff;
            group.FullName = group.Name + "/" + (childname ?? "UserChildGroup") + "/" + (subname ?? "UserSubGroup");
            return group;
        }

        #endregion
    }
}
