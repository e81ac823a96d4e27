// Stands in for JumpList.Automatic.AutomaticDestination of the JumpList NuGet package (not served here):
// reads the "DestList" stream of an *.automaticDestinations-ms compound file through OpenMcdf.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using OpenMcdf;

namespace JumpList.Automatic;

public class DestListEntry
{
    public string Path { get; init; }
    public DateTime LastModified { get; init; }
}

public class AutomaticDestination
{
    const int HeaderSize = 32;

    public IReadOnlyList<DestListEntry> DestListEntries { get; }

    public AutomaticDestination(string fileName)
    {
        byte[] data;
        using (var root = RootStorage.OpenRead(fileName))
        using (var stream = root.OpenStream("DestList"))
        using (var memory = new MemoryStream())
        {
            stream.CopyTo(memory);
            data = memory.ToArray();
        }

        var version = BitConverter.ToInt32(data, 0);
        var count = BitConverter.ToInt32(data, 4);
        var fixedSize = version >= 2 ? 130 : 114;
        var trailerSize = version >= 2 ? 4 : 0;

        var entries = new List<DestListEntry>();
        var offset = HeaderSize;
        for (var i = 0; i < count && offset + fixedSize <= data.Length; i++)
        {
            var lastModified = DateTime.FromFileTimeUtc(BitConverter.ToInt64(data, offset + 0x64));
            var pathLength = BitConverter.ToUInt16(data, offset + fixedSize - 2);
            var path = Encoding.Unicode.GetString(data, offset + fixedSize, pathLength * 2);
            entries.Add(new DestListEntry { Path = path, LastModified = lastModified });
            offset += fixedSize + pathLength * 2 + trailerSize;
        }

        DestListEntries = entries;
    }
}
