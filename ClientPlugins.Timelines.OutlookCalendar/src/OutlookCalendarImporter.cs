using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.OutlookCalendar;

/// <summary>
/// Talks to Outlook through late-bound reflection calls, so every member name is resolved at
/// runtime and a misspelling only fails when the call runs.
/// </summary>
public static class OutlookCalendarImporter
{
	public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Finkit.ManicTime.Plugins.Groups.Group> getNewGroup, Func<Activity> getNewActivity, DateTime from,
		DateTime to, TimeSpan dayStartShift)
	{
		object? app = null;
		try
		{
			try
			{
				try
				{
					// Attaches to a running Outlook first; if none is running, the COMException
					// handler below starts a new instance.
					app = MarshalEx.GetActiveObject("Outlook.Application");
				}
				catch (FileNotFoundException exception)
				{
					// Only the class-factory FileNotFoundException is retried once; any other
					// FileNotFoundException propagates.
					if (!exception.Message.Contains("Retrieving the COM class factory"))
						throw;
					ApplicationLog.WriteError(exception);
					app = MarshalEx.GetActiveObject("Outlook.Application");
				}
			}
			catch (COMException exception)
			{
				ApplicationLog.WriteError(exception);
				app = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application")!);
			}
			object session = InvokeMember(app!, "Session", System.Reflection.BindingFlags.GetProperty, Array.Empty<object>())!;
			var activities = new List<Activity>();
			var outlookGroups = new OutlookGroups();

			object folders = InvokeMember(app!, "GetNamespace", System.Reflection.BindingFlags.InvokeMethod, "MAPI")!;
			try
			{
				// A COMException while reading categories is swallowed, leaving only default
				// groups, so import still works when categories can't be read.
				var folderEnumerator = (System.Collections.IEnumerable)InvokeMember(folders, "Categories", System.Reflection.BindingFlags.GetProperty, Array.Empty<object>())!;
				foreach (object folder in folderEnumerator)
				{
					var group = getNewGroup();
					group.DisplayName = InvokeMember(folder, "Name", System.Reflection.BindingFlags.GetProperty, Array.Empty<object>())!.ToString()!;
					group.DisplayKey = group.DisplayName;
					// Throws if a category uses a color index outside 0 to 25, which aborts the
					// whole import.
					group.Color = OutlookGroups.MapOutlookColorToColor((int)InvokeMember(folder, "Color", System.Reflection.BindingFlags.GetProperty, Array.Empty<object>())!);
					group.SourceId = group.DisplayName;
					outlookGroups.Add(group);
				}

				System.Runtime.InteropServices.Marshal.ReleaseComObject(folderEnumerator);
			}
			catch (COMException)
			{
			}

			// Outlook-side filter for items overlapping [from, to) that are not marked private; it
			// is a coarse prefilter, and the checks in the loop re-test the range.
			string filter = $"@SQL=(\"urn:schemas:calendar:dtstart\" < '{to}' AND \"urn:schemas:calendar:dtend\" > '{from}' AND \"http://schemas.microsoft.com/mapi/proptag/x8217000B\"=FALSE)";
			foreach (var outlookCalendar in outlookCalendars)
			{
				// A null calendar id means the default calendar folder (folder type 9).
				object calendar = outlookCalendar.OutlookCalendarId == null
					? InvokeMember(folders, "GetDefaultFolder", System.Reflection.BindingFlags.InvokeMethod, 9)!
					: InvokeMember(session, "GetFolderFromID", System.Reflection.BindingFlags.InvokeMethod, outlookCalendar.OutlookCalendarId)!;
				object items = InvokeMember(calendar, "Items", System.Reflection.BindingFlags.InvokeMethod, null)!;

				var calendarGroup = getNewGroup();
				calendarGroup.Color = outlookCalendar.Color;
				calendarGroup.DisplayName = outlookCalendar.Name;
				calendarGroup.DisplayKey = calendarGroup.DisplayName;
				calendarGroup.SourceId = outlookCalendar.OutlookCalendarId;
				// Each calendar becomes the default group for its own appointments, so items
				// without a known category land under the calendar they came from.
				outlookGroups.SetDefaultGroup(calendarGroup);

				// Sort and IncludeRecurrences must be set before Restrict, or recurring
				// occurrences are not expanded into individual items.
				InvokeMember(items, "Sort", System.Reflection.BindingFlags.InvokeMethod, "[Start]", false);
				InvokeMember(items, "IncludeRecurrences", System.Reflection.BindingFlags.SetProperty, true);
				object restrictedItems = InvokeMember(items, "Restrict", System.Reflection.BindingFlags.InvokeMethod, filter)!;
				object? appointment = InvokeMember(restrictedItems, "GetFirst", System.Reflection.BindingFlags.InvokeMethod, null);
				// Subject groups are per calendar and keyed by lowercase subject, so "Standup" and
				// "standup" share the group created by the first one seen.
				var groups = new Dictionary<string, Finkit.ManicTime.Plugins.Groups.Group>();
				while (appointment is not null)
				{
					// The UTC times are turned to local time, as from and to are.
					var start = ((DateTime)InvokeMember(appointment, "StartUTC", System.Reflection.BindingFlags.GetProperty, null)!).ToLocalTime();
					var end = ((DateTime)InvokeMember(appointment, "EndUTC", System.Reflection.BindingFlags.GetProperty, null)!).ToLocalTime();
					var allDayEvent = (bool)InvokeMember(appointment, "AllDayEvent", System.Reflection.BindingFlags.GetProperty, null)!;
					// Timed items must overlap the range and have positive length; all-day items
					// count only if they start on or before the day containing from.
					if (!allDayEvent && start <= to && end >= from && start < end || allDayEvent && DateTimeHelper.FromUnshiftedDateTime(start) <= from.AsStartDate(dayStartShift))
					{
						string subject = InvokeMember(appointment, "Subject", System.Reflection.BindingFlags.GetProperty, null)!.ToString()!;
						string location = InvokeMember(appointment, "Location", System.Reflection.BindingFlags.GetProperty, null)!.ToString()!;
						string entryId = InvokeMember(appointment, "EntryID", System.Reflection.BindingFlags.GetProperty, null)!.ToString()!;
						string body = InvokeMember(appointment, "Body", System.Reflection.BindingFlags.GetProperty, null)!.ToString()!;

						var activity = getNewActivity();
						activity.SourceId = entryId;
						activity.DisplayName = subject + (string.IsNullOrEmpty(location) ? "" : $" at {location}");
						var categories = InvokeMember(appointment, "Categories", System.Reflection.BindingFlags.GetProperty, null)!.ToString()!;
						if (useCategories)
							activity.Group = outlookGroups.GetGroup(categories);
						else
						{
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

						activity.TooltipDescription = (!string.IsNullOrEmpty(location) || !string.IsNullOrEmpty(body))
							? (!string.IsNullOrEmpty(location)
								? !string.IsNullOrEmpty(body)
									? "Location: " + location + Environment.NewLine + body
									: "Location: " + location
								: body)
							: "";
						string? detailsDescription = activity.TooltipDescription;
						activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(detailsDescription);
						activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(detailsDescription);

						// All-day items span the whole requested range and are marked inactive.
						if (allDayEvent)
						{
							activity.StartTime = from;
							activity.EndTime = to;
							activity.IsActive = false;
						}
						else
						{
							// Clips the appointment to the requested range, e.g. 08:00 to 10:00
							// with from 09:00 gives 09:00 to 10:00.
							activity.StartTime = from > start ? from : start;
							activity.EndTime = to < end ? to : end;
						}

						activities.Add(activity);
					}

					// Each appointment is released before moving on so Outlook does not keep one
					// RCW per item alive.
					System.Runtime.InteropServices.Marshal.ReleaseComObject(appointment);
					appointment = InvokeMember(restrictedItems, "GetNext", System.Reflection.BindingFlags.InvokeMethod, null);
				}

				System.Runtime.InteropServices.Marshal.ReleaseComObject(restrictedItems);
				System.Runtime.InteropServices.Marshal.ReleaseComObject(items);
				System.Runtime.InteropServices.Marshal.ReleaseComObject(calendar);
			}

			System.Runtime.InteropServices.Marshal.ReleaseComObject(folders);
			System.Runtime.InteropServices.Marshal.ReleaseComObject(session);
			return activities.ToArray();
		}
		finally
		{
			if (app is not null)
				System.Runtime.InteropServices.Marshal.ReleaseComObject(app);
		}
	}

	/// <summary>
	/// Always creates the Outlook application object rather than attaching, and lists calendar
	/// folders as slash-separated paths.
	/// </summary>
	public static List<OutlookCalendarFolder> GetAllCalendarFolders()
	{
		object? outlook = null;
		try
		{
			outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application")!);
			object session = InvokeMember(outlook!, "Session", System.Reflection.BindingFlags.GetProperty, Array.Empty<object>())!;
			object folders = InvokeMember(session, "Folders", System.Reflection.BindingFlags.GetProperty, Array.Empty<object>())!;
			var result = new List<OutlookCalendarFolder>();
			TraverseFolders(result, "", folders, 0);
			System.Runtime.InteropServices.Marshal.ReleaseComObject(session);
			System.Runtime.InteropServices.Marshal.ReleaseComObject(folders);
			return result;
		}
		finally
		{
			if (outlook is not null)
				System.Runtime.InteropServices.Marshal.ReleaseComObject(outlook);
		}
	}

	/// <summary>
	/// Walks the folder tree depth-first; below depth 1 only calendar folders (type 1) are
	/// descended into, which keeps the walk off large mail folder trees.
	/// </summary>
	static void TraverseFolders(List<OutlookCalendarFolder> outlookFolders, string parentFolder, object folders, int depth)
	{
		object? folder = InvokeMember(folders, "GetFirst", System.Reflection.BindingFlags.InvokeMethod, null);
		while (folder is not null)
		{
			// A failing folder is logged and skipped; the finally block still releases it and
			// advances, so one bad folder does not stop the listing.
			try
			{
				int folderType = (int)InvokeMember(folder, "DefaultItemType", System.Reflection.BindingFlags.GetProperty, Array.Empty<object>())!;
				object? folderName = InvokeMember(folder, "Name", System.Reflection.BindingFlags.GetProperty, Array.Empty<object>());
				if (folderType == 1)
				{
					object folderId = InvokeMember(folder, "EntryId", System.Reflection.BindingFlags.GetProperty, Array.Empty<object>())!;
					outlookFolders.Add(new OutlookCalendarFolder
					{
						Name = string.IsNullOrEmpty(parentFolder) ? folderName!.ToString() : parentFolder + "/" + (folderName == null ? null : folderName.ToString()),
						Id = folderId.ToString()
					});
				}

				object subfolders = InvokeMember(folder, "Folders", System.Reflection.BindingFlags.GetProperty, Array.Empty<object>())!;
				if (folderType == 1 || depth <= 1)
				{
					TraverseFolders(outlookFolders, string.IsNullOrEmpty(parentFolder) ? folderName!.ToString()! : parentFolder + "/" + (folderName == null ? null : folderName.ToString()), subfolders, depth + 1);
				}

				System.Runtime.InteropServices.Marshal.ReleaseComObject(subfolders);
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
			}
			finally
			{
				System.Runtime.InteropServices.Marshal.ReleaseComObject(folder);
				folder = InvokeMember(folders, "GetNext", System.Reflection.BindingFlags.InvokeMethod, null);
			}
		}
	}

	/// <summary>
	/// Late-bound call through IDispatch; args may be null for members that take no arguments.
	/// </summary>
	private static object? InvokeMember(object target, string memberName, System.Reflection.BindingFlags bindingFlags, params object?[]? args)
	{
		return target.GetType().InvokeMember(memberName, bindingFlags, null, target, args);
	}
}
