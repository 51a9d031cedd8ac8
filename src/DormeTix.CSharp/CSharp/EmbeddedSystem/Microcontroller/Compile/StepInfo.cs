/*
 * Stage and command line given to AVRCompiler callbacks; Command is null on completion.
 */
namespace DormeTix.CSharp.EmbeddedSystem.Microcontroller.Compile {

    public class StepInfo {
        public CompileStep Step { get; set; }
        public string Command { get; set; }
    } // class
    
} // namespace
