// Stands in for IntelHexFormatReader.HexFileReader of the IntelHexFormatReader package: parses Intel HEX records.
using IntelHexFormatReader.Model;

namespace IntelHexFormatReader
{
    public class HexFileReader
    {
        private readonly IEnumerable<string> _lines;
        private readonly int _memorySize;

        public HexFileReader(IEnumerable<string> lines, int memorySize)
        {
            _lines = lines;
            _memorySize = memorySize;
        }

        public MemoryBlock Parse()
        {
            var block = new MemoryBlock(_memorySize);
            int baseAddress = 0;
            foreach (var line in _lines.Select(l => l.Trim()))
            {
                if (!line.StartsWith(':'))
                {
                    throw new IOException("Not an Intel HEX record: " + line);
                }
                byte[] record = Convert.FromHexString(line.Substring(1));
                if (record.Length < 5 || record.Length != record[0] + 5)
                {
                    throw new IOException("Wrong record length: " + line);
                }
                if (record.Sum(b => b) % 256 != 0)
                {
                    throw new IOException("Wrong checksum: " + line);
                }

                int address = record[1] << 8 | record[2];
                switch (record[3])
                {
                    case 0x00:
                        for (int i = 0; i < record[0]; i++)
                        {
                            MemoryCell cell = block.Cells[baseAddress + address + i];
                            cell.Value = record[4 + i];
                            cell.Modified = true;
                        }
                        block.HighestModifiedOffset = Math.Max(block.HighestModifiedOffset, baseAddress + address + record[0] - 1);
                        break;
                    case 0x01:
                        return block;
                    case 0x02:
                        baseAddress = (record[4] << 8 | record[5]) << 4;
                        break;
                    case 0x04:
                        baseAddress = (record[4] << 8 | record[5]) << 16;
                        break;
                    case 0x03:
                    case 0x05:
                        break;
                    default:
                        throw new IOException("Unknown record type: " + line);
                }
            }
            throw new IOException("No end of file record");
        }
    }
}
