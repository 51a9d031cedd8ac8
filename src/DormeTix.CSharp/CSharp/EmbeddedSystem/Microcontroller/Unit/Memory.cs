/*
 * Flash geometry in bytes; STK501 steps by PageSize and sends both sizes at device setup.
 */
namespace DormeTix.CSharp.EmbeddedSystem.Microcontroller.Unit {

    public class Memory {
        public int Size { get; }
        public int PageSize { get; }

        public Memory (int size, int pageSize) {
            Size = size;
            PageSize = pageSize;
        } // func
    } // class
    
} // namespace
