/*
 * Tags which stage a tool run belongs to in StepInfo.
 */
namespace DormeTix.CSharp.EmbeddedSystem.Microcontroller.Compile {

    public enum CompileStep {
        Compiling,
        Linking,
        Generating,
        CalcSize,
        JustCalcSize,
        PrintProcInfo,
        Completed,
    } // enum
    
} // namespace
