// Stands in for the jump-list reader library (JumpList.Automatic), which no package registry serves.
// Windows keeps a jump list of recent files for each program under the user's
// Microsoft\Windows\Recent\AutomaticDestinations folder, as a compound file. This stand-in reads a
// plain text form of one such file instead: one recent-file entry a line,
//     <last use, ISO 8601><TAB><full path of the file>
// and empty lines are skipped.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace JumpList.Automatic
{
    /// <summary>A recent-file entry of a jump list.</summary>
    public class DestListEntry
    {
        public string Path { get; set; }
        public DateTimeOffset LastModified { get; set; }
    }

    /// <summary>One program's jump list.</summary>
    public class AutomaticDestination
    {
        public IReadOnlyList<DestListEntry> Entries { get; private set; }

        public static AutomaticDestination Load(string file)
        {
            return new AutomaticDestination
            {
                Entries = File.ReadAllLines(file)
                    .Where(line => line.Length > 0)
                    .Select(line => line.Split('\t', 2))
                    .Select(fields => new DestListEntry
                    {
                        LastModified = DateTimeOffset.Parse(fields[0], CultureInfo.InvariantCulture),
                        Path = fields[1],
                    })
                    .ToList(),
            };
        }
    }
}
