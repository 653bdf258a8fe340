/*
 * Parses Revu's binary session metadata file into records. The file starts with a header whose
 * first two values are skipped, then an entry count. Each entry has two skipped values followed by
 * six fields read in a fixed order. The sequence of Read calls is the file layout, so changing one
 * call shifts every later field.
 */
using System;
using System.IO;
using System.Linq;

internal class DocumentRecord(
    string directory,
    string fileName,
    DateTime lastWriteUtc,
    int version,
    string description,
    string comment)
{
    public string Directory { get; } = directory;
    public string FileName { get; } = fileName;
    public DateTime LastWriteUtc { get; } = lastWriteUtc;
    public int Version { get; } = version;
    public string Description { get; } = description;
    public string Comment { get; } = comment;
}

internal static class DocumentReader
{
    public static DocumentRecord[] ReadDocuments(BinaryReader reader)
    {
        reader.ReadUInt32();
        reader.ReadInt64();
        // Cast to int: a count above int.MaxValue turns negative and Enumerable.Range throws.
        var entryCount = reader.ReadUInt32();

        return Enumerable.Range(1, (int)entryCount)
            .Select(_ =>
            {
                reader.ReadInt64();
                reader.ReadBoolean();
                return ReadFileInfoDetail(reader);
            })
            .ToArray();
    }

    private static DocumentRecord ReadFileInfoDetail(BinaryReader reader)
    {
        // BinaryReader.ReadString reads a length-prefixed string, decoded as UTF-8 by the reader
        // built in the retriever.
        var directory = reader.ReadString();
        var fileName = reader.ReadString();
        // The value is taken as ticks, and the resulting DateTime has an unspecified Kind.
        var lastWriteUtc = new DateTime(reader.ReadInt64());
        var version = reader.ReadInt32();
        var description = reader.ReadString();
        var comment = reader.ReadString().Trim();

        return new DocumentRecord(
            directory: directory,
            fileName: fileName,
            lastWriteUtc: lastWriteUtc,
            description: description,
            version: version,
            comment: comment);
    }
}
