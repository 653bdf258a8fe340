/*
 * Reads appointments from a running or newly started Outlook instance through late-bound COM calls
 * and turns those that overlap a time range into Activity objects; it also lists the calendar
 * folders a user can pick from. GetEvents first loads Outlook's categories into an OutlookGroups
 * list. For each requested calendar, it makes that calendar's group the default, restricts the
 * items with a date filter and walks them with GetFirst/GetNext. Each activity is grouped either
 * by its first category or by its subject. GetAllCalendarFolders walks the folder tree recursively
 * through TraverseFolders. All member access goes through InvokeMember, and COM objects are
 * released with Marshal.ReleaseComObject once they are no longer needed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.OutlookCalendar;

public static class OutlookCalendarImporter
{
	/// <summary>
	/// Returns activities for appointments that overlap from..to across the given calendars. Timed
	/// appointments are clipped to the range, while all-day ones span the whole range and are
	/// marked inactive. dayStartShift is used only when comparing an all-day event's start with the
	/// start date of from.
	/// </summary>
	public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from,
		DateTime to, TimeSpan dayStartShift)
	{
		// Declared outside the try so the finally block can release it whichever path obtained it.
		object? app = null;
		try
		{
			try
			{
				try
				{
					app = MarshalEx.GetActiveObject("Outlook.Application");
				}
				catch (FileNotFoundException exception)
				{
					// Only a FileNotFoundException carrying the class factory message is logged
					// and retried once; any other one propagates.
					if (!exception.Message.Contains("Retrieving the COM class factory"))
						throw;
					ApplicationLog.WriteError(exception);
					app = MarshalEx.GetActiveObject("Outlook.Application");
				}
			}
			catch (COMException exception)
			{
				// A COMException from attaching, including one thrown by the retry above, falls
				// back to creating a new Outlook instance from the ProgID.
				ApplicationLog.WriteError(exception);
				app = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application")!);
			}
			object session = InvokeMember(app!, "Session", BindingFlags.GetProperty, Array.Empty<object>())!;
			var activities = new List<Activity>();
			var outlookGroups = new OutlookGroups();

			object mapiNamespace = InvokeMember(app!, "GetNamespace", BindingFlags.InvokeMethod, "MAPI")!;
			try
			{
				// Categories are optional: a COMException while reading them is swallowed, so only
				// the calendar groups are used.
				var outlookCategories = (System.Collections.IEnumerable)InvokeMember(mapiNamespace, "Categories", BindingFlags.GetProperty, Array.Empty<object>())!;
				foreach (object category in outlookCategories)
				{
					var group = getNewGroup();
					group.DisplayName = InvokeMember(category, "Name", BindingFlags.GetProperty, Array.Empty<object>())!.ToString()!;
					group.DisplayKey = group.DisplayName;
					// The colour is read as an int index; a value outside 0..25 makes
					// MapOutlookColorToColor throw ArgumentOutOfRangeException, which this catch
					// does not handle.
					group.Color = OutlookGroups.MapOutlookColorToColor((int)InvokeMember(category, "Color", BindingFlags.GetProperty, Array.Empty<object>())!);
					group.SourceId = group.DisplayName;
					outlookGroups.Add(group);
				}

				Marshal.ReleaseComObject(outlookCategories);
			}
			catch (COMException)
			{
			}

			// The restriction keeps items that start before to and end after from, so 9:00–10:00
			// passes for the range 9:30–12:00. from and to are inserted using DateTime's default
			// string formatting.
			string filter = $"@SQL=(\"urn:schemas:calendar:dtstart\" < '{to}' AND \"urn:schemas:calendar:dtend\" > '{from}' AND \"http://schemas.microsoft.com/mapi/proptag/x8217000B\"=FALSE)";
			foreach (var outlookCalendar in outlookCalendars)
			{
				// A null OutlookCalendarId takes a default folder from the MAPI namespace;
				// otherwise the folder is looked up by its entry id.
				object calendar = outlookCalendar.OutlookCalendarId == null
					? InvokeMember(mapiNamespace, "GetDefaultFolder", BindingFlags.InvokeMethod, 9)!
					: InvokeMember(session, "GetFolderFromID", BindingFlags.InvokeMethod, outlookCalendar.OutlookCalendarId)!;
				object items = InvokeMember(calendar, "Items", BindingFlags.InvokeMethod, null)!;

				var calendarGroup = getNewGroup();
				calendarGroup.Color = outlookCalendar.Color;
				calendarGroup.DisplayName = outlookCalendar.Name;
				calendarGroup.DisplayKey = calendarGroup.DisplayName;
				calendarGroup.SourceId = outlookCalendar.OutlookCalendarId;
				// SetDefaultGroup swaps out the previous calendar's group, so GetGroup always
				// falls back to the group of the calendar being read.
				outlookGroups.SetDefaultGroup(calendarGroup);

				// Sort and IncludeRecurrences are applied to items before Restrict is called, so
				// the restricted collection is built with these settings.
				InvokeMember(items, "Sort", BindingFlags.InvokeMethod, "[Start]", false);
				InvokeMember(items, "IncludeRecurrences", BindingFlags.SetProperty, true);
				object restrictedItems = InvokeMember(items, "Restrict", BindingFlags.InvokeMethod, filter)!;
				object? appointment = InvokeMember(restrictedItems, "GetFirst", BindingFlags.InvokeMethod, null);
				var groups = new Dictionary<string, Group>();
				// GetNext returns null after the last item, which ends the loop.
				while (appointment is not null)
				{
					// The UTC times are turned to local time, as from and to are.
					var start = ((DateTime)InvokeMember(appointment, "StartUTC", BindingFlags.GetProperty, null)!).ToLocalTime();
					var end = ((DateTime)InvokeMember(appointment, "EndUTC", BindingFlags.GetProperty, null)!).ToLocalTime();
					var allDayEvent = (bool)InvokeMember(appointment, "AllDayEvent", BindingFlags.GetProperty, null)!;
					// && binds tighter than ||, so this tests two separate cases. A timed item
					// must overlap inclusively and have positive length, so a zero-length item at
					// 10:00 is skipped. An all-day item is kept when its unshifted start is on or
					// before from's start date under dayStartShift.
					if (!allDayEvent && start <= to && end >= from && start < end || allDayEvent && DateTimeHelper.FromUnshiftedDateTime(start) <= from.AsStartDate(dayStartShift))
					{
						string subject = InvokeMember(appointment, "Subject", BindingFlags.GetProperty, null)!.ToString()!;
						string location = InvokeMember(appointment, "Location", BindingFlags.GetProperty, null)!.ToString()!;
						string entryId = InvokeMember(appointment, "EntryID", BindingFlags.GetProperty, null)!.ToString()!;
						string body = InvokeMember(appointment, "Body", BindingFlags.GetProperty, null)!.ToString()!;

						var activity = getNewActivity();
						activity.SourceId = entryId;
						// For example, subject "Review" with location "Room 2" gives "Review at
						// Room 2"; an empty location leaves the subject alone.
						activity.DisplayName = subject + (string.IsNullOrEmpty(location) ? "" : $" at {location}");
						var categories = InvokeMember(appointment, "Categories", BindingFlags.GetProperty, null)!.ToString()!;
						if (useCategories)
							activity.Group = outlookGroups.GetGroup(categories);
						else
						{
							// Groups are keyed by the lower-cased subject, so "Standup" and
							// "standup" share one group named after the first spelling met. Its
							// colour comes from RandomColorGenerator applied to that subject. The
							// dictionary is rebuilt for each calendar.
							var groupKey = subject;
							if (!groups.ContainsKey(groupKey.ToLower()))
							{
								var group = getNewGroup();
								group.DisplayName = groupKey;
								group.DisplayKey = group.DisplayName;
								group.Color = RandomColorGenerator.GetRandomColor(groupKey);
								group.SourceId = groupKey;
								groups.Add(groupKey.ToLower(), group);
							}

							activity.Group = groups[groupKey.ToLower()];
						}

						// Gives "Location: X", a newline and the body when both are present, only
						// the one that is present otherwise, and an empty string when neither is.
						activity.TooltipDescription = (!string.IsNullOrEmpty(location) || !string.IsNullOrEmpty(body))
							? (!string.IsNullOrEmpty(location)
								? !string.IsNullOrEmpty(body)
									? "Location: " + location + Environment.NewLine + body
									: "Location: " + location
								: body)
							: "";
						// The combined text is kept before TooltipDescription is overwritten,
						// because both descriptions are built from it.
						string? detailsDescription = activity.TooltipDescription;
						activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(detailsDescription);
						activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(detailsDescription);

						if (allDayEvent)
						{
							activity.StartTime = from;
							activity.EndTime = to;
							activity.IsActive = false;
						}
						else
						{
							// Clips to the range: for 9:00–12:00, an appointment from 8:30 to 9:45
							// becomes 9:00–9:45.
							activity.StartTime = from > start ? from : start;
							activity.EndTime = to < end ? to : end;
						}

						activities.Add(activity);
					}

					// Each appointment is released before the next one is fetched.
					Marshal.ReleaseComObject(appointment);
					appointment = InvokeMember(restrictedItems, "GetNext", BindingFlags.InvokeMethod, null);
				}

				Marshal.ReleaseComObject(restrictedItems);
				Marshal.ReleaseComObject(items);
				Marshal.ReleaseComObject(calendar);
			}

			Marshal.ReleaseComObject(mapiNamespace);
			Marshal.ReleaseComObject(session);
			return activities.ToArray();
		}
		finally
		{
			if (app is not null)
				Marshal.ReleaseComObject(app);
		}
	}

	/// <summary>
	/// Returns calendar folders with "Parent/Child" names and their entry ids. Unlike GetEvents, it
	/// always creates an instance through Activator instead of attaching to a running one.
	/// </summary>
	public static List<OutlookCalendarFolder> GetAllCalendarFolders()
	{
		object? outlook = null;
		try
		{
			outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application")!);
			object session = InvokeMember(outlook!, "Session", BindingFlags.GetProperty, Array.Empty<object>())!;
			object folders = InvokeMember(session, "Folders", BindingFlags.GetProperty, Array.Empty<object>())!;
			var result = new List<OutlookCalendarFolder>();
			TraverseFolders(result, "", folders, 0);
			Marshal.ReleaseComObject(session);
			Marshal.ReleaseComObject(folders);
			return result;
		}
		finally
		{
			if (outlook is not null)
				Marshal.ReleaseComObject(outlook);
		}
	}

	/// <summary>
	/// depth is 0 for the top-level folders. Every folder at depth 0 or 1 is searched for
	/// subfolders, but deeper folders are entered only when their DefaultItemType is 1, the same
	/// type that is added to the list.
	/// </summary>
	static void TraverseFolders(List<OutlookCalendarFolder> outlookFolders, string parentFolder, object folders, int depth)
	{
		object? folder = InvokeMember(folders, "GetFirst", BindingFlags.InvokeMethod, null);
		while (folder is not null)
		{
			// Errors are logged per folder and that folder is skipped; the finally block still
			// releases it and moves to the next sibling.
			try
			{
				int folderType = (int)InvokeMember(folder, "DefaultItemType", BindingFlags.GetProperty, Array.Empty<object>())!;
				object? folderName = InvokeMember(folder, "Name", BindingFlags.GetProperty, Array.Empty<object>());
				if (folderType == 1)
				{
					object folderId = InvokeMember(folder, "EntryId", BindingFlags.GetProperty, Array.Empty<object>())!;
					outlookFolders.Add(new OutlookCalendarFolder
					{
						Name = string.IsNullOrEmpty(parentFolder) ? folderName!.ToString() : parentFolder + "/" + (folderName == null ? null : folderName.ToString()),
						Id = folderId.ToString()
					});
				}

				object subfolders = InvokeMember(folder, "Folders", BindingFlags.GetProperty, Array.Empty<object>())!;
				if (folderType == 1 || depth <= 1)
				{
					// The path is built the same way as Name, so a calendar "Team" under "Mailbox"
					// is listed as "Mailbox/Team".
					TraverseFolders(outlookFolders, string.IsNullOrEmpty(parentFolder) ? folderName!.ToString()! : parentFolder + "/" + (folderName == null ? null : folderName.ToString()), subfolders, depth + 1);
				}

				Marshal.ReleaseComObject(subfolders);
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
			}
			finally
			{
				Marshal.ReleaseComObject(folder);
				folder = InvokeMember(folders, "GetNext", BindingFlags.InvokeMethod, null);
			}
		}
	}

	/// <summary>
	/// Late-bound access through Type.InvokeMember on the target's runtime type; a null args array
	/// is passed through as-is.
	/// </summary>
	private static object? InvokeMember(object target, string memberName, BindingFlags bindingFlags, params object?[]? args)
	{
		return target.GetType().InvokeMember(memberName, bindingFlags, null, target, args);
	}
}
