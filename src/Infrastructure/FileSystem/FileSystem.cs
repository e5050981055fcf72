/*
 * The file calls that the services make; writing a file creates its folder first.
 */
using System.Xml;

namespace Unity.Licensing.Infrastructure.FileSystem;

public class FileSystem
{
    public bool Exists(string path) => File.Exists(path);

    public void WriteAllText(string path, string content)
    {
        // Resolving the full path first means a bare file name still yields its folder (the
        // current directory); CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        File.WriteAllText(path, content);
    }

    public void Delete(string path) => File.Delete(path);
}

public class XmlWriter
{
    public void Write(XmlDocument document, string path)
    {
        var settings = new XmlWriterSettings { Indent = true };
        // Fully qualified because this class's own name hides System.Xml.XmlWriter; disposing the
        // writer flushes and closes the file.
        using (var writer = System.Xml.XmlWriter.Create(path, settings))
        {
            document.Save(writer);
        }
    }
}
