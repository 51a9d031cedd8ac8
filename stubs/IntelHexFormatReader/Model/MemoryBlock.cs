// Stands in for IntelHexFormatReader.Model of the IntelHexFormatReader package: a memory image read from Intel HEX.
namespace IntelHexFormatReader.Model
{
    public class MemoryCell
    {
        public byte Value { get; set; } = 0xFF;
        public bool Modified { get; set; }
    }

    public class MemoryBlock
    {
        public MemoryCell[] Cells { get; }
        public int HighestModifiedOffset { get; internal set; } = -1;

        public MemoryBlock(int memorySize)
        {
            Cells = Enumerable.Range(0, memorySize).Select(_ => new MemoryCell()).ToArray();
        }
    }
}
