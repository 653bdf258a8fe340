/*
 * Finds which document Bluebeam Revu shows by taking a name from its window title. It looks that
 * name up in Revu's session metadata file for the running major version, stored under local
 * application data. GetDocumentInfo extracts the name, refreshes the cache for that version, then
 * maps the matching record to a DocumentInfo. Any failure or miss gives null. The cache holds one
 * dictionary per major version, keyed by file name without extension, and is rebuilt only when the
 * file's last write time changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ManicTime.Api;
using ManicTime.Client.Tracker;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.BluebeamRevu;

/// <summary>
/// The Revu changed the way they log recently files and now file location has changed. This plugin is used to extract recent opened files
/// from current instance of Revu as weel as previous instances where the path to the file can be found in title.
/// </summary>
[DocumentRetreiverAttribute(DocumentCacheOption = DocumentCacheOption.GlobalStatic)]
public class BluebeamRevuRetriever : DocumentRetreiverBase
{
    private readonly Dictionary<int, DateTime> lastAccessTimes = new(); // stored last read times per Revu major version
    private readonly Dictionary<int, IReadOnlyDictionary<string, DocumentRecord>> readHistoryCache = new(); // Key is matched from open Revu document tab

    protected override bool CheckForProcess(ApplicationInfo application)
    {
        var processName = application.ProcessName;

        return !string.IsNullOrEmpty(processName) && processName.IsAnyOfIgnoringCase("Revu", "bluebeam");
    }

    protected override DocumentInfo? GetDocumentInfo(ApplicationInfo application)
    {
        // Without the major version there is no folder to read the history from.
        if (!application.ProductMajorPart.HasValue)
        {
            return null;
        }

        try
        {
            var extractedFilePath = ExtractRevuDocumentFilePathFromTitle(application.WindowTitle);

            if (extractedFilePath is null)
            {
                return null;
            }

            CacheHistoryForVersion(application.ProductMajorPart.Value); // ensure data is cached and up to date

            // The extracted name, with trailing dots trimmed, must equal a key built from a file
            // name without its extension. For example, "Plan A.pdf" in the history is found under
            // "Plan A".
            if (this.readHistoryCache.GetValueOrDefault(application.ProductMajorPart.Value) is
                { } dataForVersionCache &&
                dataForVersionCache.GetValueOrDefault(extractedFilePath.TrimEnd('.')) is { } documentRecord)
            {
                return CreateDocumentInfo(documentRecord);
            }
            else
            {
                ApplicationLog.WriteInfo($"No file found for {extractedFilePath} in cache");
            }
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }

        return null;
    }

    private string? ExtractRevuDocumentFilePathFromTitle(string? windowTitle)
    {
        if (string.IsNullOrEmpty(windowTitle))
        {
            return null;
        }

        const string matchTitleWithPage = @"(^.*)(?=(\s\[.*?\.[A-z]{3,4})(:\s[A-z]*\s\d+)\](\s-\s)(.*(?=-)))";
        const string matchTitleWithOutPage = @"(^.*)(?=(\s-\s\[)([^\.\:]*\.[A-z0-9]{3,4})(\])(\s-\s)(Bluebeam|Revu))";

        // The title form with a page reference is tried first, and the form without one is the
        // fallback.
        return MatchRegexForTitle(matchTitleWithPage) ?? MatchRegexForTitle(matchTitleWithOutPage);

        string? MatchRegexForTitle(string regex)
        {
            Match match;

            try
            {
                match = Regex.Match(windowTitle, regex);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);

                return null;
            }

            if (!match.Success && match.Groups.Count < 2)
            {
                return null;
            }

            // Returns the first capture group, trimmed: the text before the bracketed file part.
            // For example, "Plan A - [Plan A.pdf] - Revu" matches the pattern without a page and
            // gives "Plan A".
            return match
                .Groups
                .Cast<Group>()
                .Skip(1) // first it the full match
                .Select(s => s.ToString().Trim())
                .FirstOrDefault();
        }
    }

    private void CacheHistoryForVersion(int productMajorVersion)
    {
        FileInfo fileInfo = new FileInfo(BuildPathForVersion(productMajorVersion));

        if (!fileInfo.Exists)
        {
            if (!this.readHistoryCache.ContainsKey(productMajorVersion))
            {
                ApplicationLog.WriteError("File not found: " + fileInfo.FullName + ". PID not existing.");

                // Storing an empty dictionary means the missing-file error is logged once per
                // version, not on every call.
                this.readHistoryCache.Add(productMajorVersion, ReadOnlyDictionary<string, DocumentRecord>.Empty);
            }

            return;
        }

        // Reload and overwrite existing cache due to updated cache file

        if (this.readHistoryCache.GetValueOrDefault(productMajorVersion) is not null &&
            fileInfo.LastWriteTimeUtc == this.lastAccessTimes.GetValueOrDefault(productMajorVersion))
        {
            return;
        }

        // Several records can share a name without extension, for example "Plan.pdf" and
        // "Plan.dwg", or one file in two folders. The record with the latest LastWriteUtc wins, so
        // ToDictionary never meets a duplicate key.
        this.readHistoryCache[productMajorVersion] = ReadHistoryFile(fileInfo)
            .Select(details => new KeyValuePair<string, DocumentRecord>(Path.GetFileNameWithoutExtension(details.FileName), details))
            .GroupBy(pair => pair.Key)
            .Select(s => s.OrderByDescending(o => o.Value.LastWriteUtc).First())
            .ToDictionary(key => key.Key, value => value.Value);

        // Recorded even when reading failed and the dictionary is empty, so an unchanged file is
        // not re-read on every call.
        this.lastAccessTimes[productMajorVersion] = fileInfo.LastWriteTimeUtc;
    }

    private DocumentRecord[] ReadHistoryFile(FileInfo fileInfo)
    {
        try
        {
            using var stream = fileInfo.OpenRead();
            using var reader = new BinaryReader(stream, Encoding.UTF8);

            return DocumentReader.ReadDocuments(reader);
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError("Could not read file " + fileInfo.FullName + ".", e);

            // An unreadable file, such as a locked or truncated one, yields no records rather than
            // an exception.
            return Array.Empty<DocumentRecord>();
        }
    }

    private DocumentInfo CreateDocumentInfo(DocumentRecord documentRecord)
    {
        // The group name is the bare file name; the document name is the full path, made from the
        // directory and the file name.
        return new DocumentInfo
        {
            DocumentGroupName = documentRecord.FileName,
            DocumentName = Path.Combine(documentRecord.Directory, documentRecord.FileName),
            DocumentType = "Bluebeam Revu MSD (Permitting)",
        };
    }

    private string BuildPathForVersion(int productMajorVersion)
    {
        var appFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var revuFolder = $@"Bluebeam Software\Revu\{productMajorVersion}";
        var revuFolderPath = Path.Combine(appFolder, revuFolder);
        return Path.Combine(revuFolderPath, "MetadataCache_Session.rls");
    }
}
