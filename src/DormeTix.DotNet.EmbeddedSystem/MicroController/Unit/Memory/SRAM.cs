/*
 * Internal Memory subclass whose Type property reports MemoryType.SRAM, its only member.
 */
namespace DormeTix.DotNet.EmbeddedSystem.MicroController.Unit.Memory {
    internal class SRAM : Memory {
        public override MemoryType Type => MemoryType.SRAM;
    }
}
