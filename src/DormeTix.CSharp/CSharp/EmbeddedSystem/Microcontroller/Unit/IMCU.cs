/*
 * Per-chip data: AVRCompiler reads Name, STK501 reads Signature and Flash.
 */
namespace DormeTix.CSharp.EmbeddedSystem.Microcontroller.Unit {

    public interface IMCU {
        string Name { get; } // avr-gcc -mmcu
        byte[] Signature { get; }
        Memory Flash { get; }
    } // interface
    
} // namespace
