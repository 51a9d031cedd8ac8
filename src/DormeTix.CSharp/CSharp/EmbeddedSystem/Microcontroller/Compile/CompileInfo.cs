/*
 * Inputs of CompileAsync: the main source is ProjectDirectoryPath/ProjectName.c, outputs go to
 * OutputDirectoryPath, and TargetMCU.Name becomes -mmcu.
 */
using DormeTix.CSharp.EmbeddedSystem.Microcontroller.Unit;

namespace DormeTix.CSharp.EmbeddedSystem.Microcontroller.Compile {

    public class CompileInfo {
        public string ProjectDirectoryPath { get; set; }
        public string ProjectName { get; set; }
        public string OutputDirectoryPath { get; set; }
        public string LibraryPath { get; set; }
        public string LibraryName { get; set; }
        public IMCU TargetMCU { get; set; }
    } // class
    
} // namespace
