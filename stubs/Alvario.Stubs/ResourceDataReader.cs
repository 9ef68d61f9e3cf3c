// Stand-in for the maker's hidden resource reader: it returns the stream's bytes as they are and
// decodes nothing.
namespace Alvario.Modules.Uninstall.Utilities;

using System.IO;

public static class ResourceDataReader
{
    public static byte[] ReadBytes(long key, Stream stream)
    {
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}
