/*
 * ATmega328P data: -mmcu name, signature STK501 checks, and 32 KiB flash in 128-byte pages.
 */
namespace DormeTix.CSharp.EmbeddedSystem.Microcontroller.Unit {

    public class ATmega328P : IMCU {
        public string Name => "atmega328p";
        public byte[] Signature { get; } = { 0x1E, 0x95, 0x0F };
        public Memory Flash { get; } = new Memory(32768, 128);
    } // class
    
} // namespace
