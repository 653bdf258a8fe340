/*
 * Holds the groups for one Outlook import: a group for each category plus one default group for
 * the calendar currently being read. GetEvents adds the category groups once and then calls
 * SetDefaultGroup before each calendar. GetGroup maps an appointment's category string to one of
 * these groups, falling back to the default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookGroups : List<Group>
{
	private Group? defaultGroup;

	public Group? DefaultGroup => defaultGroup;

	public void SetDefaultGroup(Group defaultGroup)
	{
		// Removes the previous default before adding the new one, so calendar groups do not pile
		// up across calendars. On the first call the field is null, and nothing is removed unless
		// the list holds a null.
		if (this.Contains(this.defaultGroup)) Remove(this.defaultGroup);
		this.defaultGroup = defaultGroup;
		this.Add(this.defaultGroup);
	}

	/// <summary>
	/// Maps Outlook's category colour index 0..25 to an RGB colour; any other value throws.
	/// </summary>
	public static int MapOutlookColorToColor(int outlookColor)
	{
		return outlookColor switch
		{
			0  => ColorHelper.RgbValuesToColor(229, 20, 0),     //red
			1  => ColorHelper.RgbValuesToColor(216, 4, 160),    //pink
			2  => ColorHelper.RgbValuesToColor(170, 0, 180),    //purple
			3  => ColorHelper.RgbValuesToColor(118, 8, 165),    //violet
			4  => ColorHelper.RgbValuesToColor(108, 3, 238),    //blue
			5  => ColorHelper.RgbValuesToColor(29, 105, 248),   //azure
			6  => ColorHelper.RgbValuesToColor(1, 152, 183),    //teal
			7  => ColorHelper.RgbValuesToColor(1, 178, 118),    //turquoise
			8  => ColorHelper.RgbValuesToColor(1, 140, 2),      //green
			9  => ColorHelper.RgbValuesToColor(135, 216, 0),    //chartreuse
			10 => ColorHelper.RgbValuesToColor(196, 192, 0),    //yellow
			11 => ColorHelper.RgbValuesToColor(193, 186, 1),    //mustand
			12 => ColorHelper.RgbValuesToColor(209, 127, 1),    //orange
			13 => ColorHelper.RgbValuesToColor(40, 40, 40),     //black
			14 => ColorHelper.RgbValuesToColor(41, 41, 41),     //barkGray
			15 => ColorHelper.RgbValuesToColor(42, 42, 42),     //charcoal
			16 => ColorHelper.RgbValuesToColor(43, 45, 48),     //navyBlue
			17 => ColorHelper.RgbValuesToColor(3, 149, 13),     //venomGreen
			18 => ColorHelper.RgbValuesToColor(47, 107, 91),    //deepMint
			19 => ColorHelper.RgbValuesToColor(51, 20, 0),      //deepGrape
			20 => ColorHelper.RgbValuesToColor(53, 42, 48),     //anthracite
			21 => ColorHelper.RgbValuesToColor(55, 53, 53),     //stone
			22 => ColorHelper.RgbValuesToColor(59, 61, 53),     //asphalt
			23 => ColorHelper.RgbValuesToColor(40, 7, 20),      //darkBlood
			24 => ColorHelper.RgbValuesToColor(50, 27, 10),     //dirt
			25 => ColorHelper.RgbValuesToColor(197, 140, 133),  //lightCoral
			_  => throw new ArgumentOutOfRangeException(nameof(outlookColor))
		};
	}

	/// <summary>
	/// Only the first comma-separated category counts, so "Project A, Urgent" matches "Project A".
	/// Matching is by exact DisplayName; an empty or unknown category gives the default group, and
	/// calling this before SetDefaultGroup throws.
	/// </summary>
	public Group GetGroup(string? categories)
	{
		if (DefaultGroup == null) throw new Exception("Default group must be defined");
		if (string.IsNullOrEmpty(categories)) return DefaultGroup;
		var categoryName = categories.Split(',').First().Trim();
		return this.FirstOrDefault(x => x.DisplayName == categoryName) ?? DefaultGroup;
	}
}
