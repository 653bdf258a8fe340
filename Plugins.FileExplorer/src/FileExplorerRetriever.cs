namespace Plugins.FileExplorer;

/// <summary>
/// The folder open in File Explorer is the document: its title is the folder's full path when the
/// window shows one, else the folder's name.
/// </summary>
public class FileExplorerRetriever : IDocumentRetreiver
{
    public DocumentInfo GetDocument(ApplicationInfo application)
    {
        var title = application.WindowTitle;

        if (!string.Equals(application.ProcessName, "explorer", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(title))
        {
            return null;
        }

        var isPath = Path.IsPathRooted(title);

        return new DocumentInfo
        {
            DocumentGroupName = isPath ? Path.GetFileName(Path.TrimEndingDirectorySeparator(title)) : title,
            DocumentName = isPath ? Path.GetFullPath(title) : title,
            DocumentType = DocumentInfo.TypeFile,
        };
    }
}
