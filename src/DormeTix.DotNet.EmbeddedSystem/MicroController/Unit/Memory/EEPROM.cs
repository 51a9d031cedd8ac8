/*
 * Internal Memory subclass whose Type property reports MemoryType.EEPROM, its only member.
 */
namespace DormeTix.DotNet.EmbeddedSystem.MicroController.Unit.Memory {
    internal class EEPROM : Memory {
        public override MemoryType Type => MemoryType.EEPROM;
    }
}
