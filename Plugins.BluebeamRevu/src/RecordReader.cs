/*
 * Parses the binary recent-documents cache into DocumentRecord objects: a header, a record count,
 * then that many fixed-order records.
 */
using System.IO;
using System.Linq;

namespace Plugins.BluebeamRevu;

internal static class RecordReader
{
    public static DocumentRecord[] ReadRecords(BinaryReader reader)
    {
        // The header's leading UInt32 and Int64 are read only to advance past them.
        reader.ReadUInt32();
        reader.ReadInt64();
        uint recordsCount = reader.ReadUInt32();

        // A count of zero gives an empty array, and a count above int.MaxValue turns negative when
        // cast, so Range throws.
        return Enumerable.Range(1, (int)recordsCount)
            .Select(_ =>
            {
                // Each record is preceded by an Int64 and a Boolean that are skipped.
                reader.ReadInt64();
                reader.ReadBoolean();
                return ReadBluebeamRecord(reader);
            })
            .ToArray();
    }

    private static DocumentRecord ReadBluebeamRecord(BinaryReader reader)
    {
        string directory = reader.ReadString();
        string fileName = reader.ReadString();
        // The Int64 is taken as DateTime ticks, with an unspecified Kind.
        DateTime lastWriteTimeUtc = new(reader.ReadInt64());
        int number = reader.ReadInt32();
        string category = reader.ReadString();
        string description = reader.ReadString().Trim();

        return new DocumentRecord(directory, fileName, lastWriteTimeUtc, number, category, description);
    }
}
