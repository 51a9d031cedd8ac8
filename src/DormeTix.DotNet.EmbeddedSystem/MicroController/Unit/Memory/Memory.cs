/*
 * Abstract memory region; subclasses report its kind through Type.
 */
namespace DormeTix.DotNet.EmbeddedSystem.MicroController.Unit.Memory {
    internal enum MemoryType {
        EEPROM,
        SRAM
    }

    internal abstract class Memory {
        public abstract MemoryType Type { get; }
    }
}
