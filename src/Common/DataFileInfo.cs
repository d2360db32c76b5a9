namespace Briraria.Platform.Search.Indexer.Services.Common;

/// <summary>
/// A stored file as it goes to the index: its extracted text is in ContentBase64 (base64 of UTF-8).
/// </summary>
public class DataFileInfo
{
    public string Name { get; set; }
    public string ContentType { get; set; }
    public long? SizeInBytes { get; set; }
    public string ContentBase64 { get; set; }
}
