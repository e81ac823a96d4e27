/*
 * An immutable entry from the Revu recent-documents cache file, with every value set once in the
 * constructor and exposed through read-only properties.
 */
namespace Plugins.BluebeamRevu;

/// <summary>
/// In the shown code only Directory, FileName and LastWriteTimeUtc are read.
/// </summary>
internal class DocumentRecord
{
    private readonly string directory;

    private readonly string fileName;
    private readonly DateTime lastWriteTimeUtc;
    private readonly int number;
    private readonly string category;
    private readonly string description;
    
    public string Directory => directory;
    public string FileName => fileName;
    public DateTime LastWriteTimeUtc => lastWriteTimeUtc;
    public int Number => number;
    public string Category => category;
    public string Description => description;

    public DocumentRecord(string directory, string fileName, DateTime lastWriteTimeUtc, int number, string category, string description)
    {
        this.directory = directory;
        this.fileName = fileName;
        this.lastWriteTimeUtc = lastWriteTimeUtc;
        this.number = number;
        this.category = category;
        this.description = description;
    }
}
