/*
 * Walks a procedure through the scripting host's part from start to finish. It creates a Demo
 * procedure under the work folder with two arguments, a tag and Single mode, then saves it, packs
 * it into Demo.zip and expands that into Expanded, printing each step's return code. It then
 * simulates a run over two data links, feeding Init, Call and Deinit in that order to the
 * recording command object and printing which handler and script each step reached. Init's dynamic
 * arguments are stored before Deinit, so the last loop prints what the Finalize handler would be
 * given.
 */
using System;
using System.IO;
using System.Linq;
using NationalInstruments.TDM.AnalysisServer.DevelopmentSDK;
using NationalInstruments.TDM.Processing.MessageLibrary.MessageObjects;
using NationalInstruments.TDM.Processing.NodeWorkerAdaptorDIAdem;
using NationalInstruments.TDM.Processing.NodeWorkerAdaptorDIAdem.EventObjects;

// Does the scripting host's part: creates a procedure, packs and expands it, and simulates its run
// through the stand-in command object from stubs/.
static class Program
{
    static int Main(string[] args)
    {
        // Exactly one argument is accepted; anything else prints usage and exits with 2, which
        // keeps it apart from the 0 of a finished run.
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: Example.exe <work folder>");
            return 2;
        }
        string work = Path.GetFullPath(args[0]);
        Directory.CreateDirectory(work);

        var config = new AnalysisPackageConfig();
        // The trailing separator marks the base folder; the procedure is created in a subfolder
        // named after it, here work/Demo, and config.Path points there afterwards.
        config.CreateAnalysisProcedure(work + Path.DirectorySeparatorChar, "Demo", "Example procedure", "Example");
        config.Arguments._arguments.Add("Threshold", 5);
        config.Arguments._arguments.Add("Channel", "Speed");
        config.Tags._arguments.Add("Project", "Demo");
        config.AnalysisMode = ExecutionMode.Single;
        config.SaveAnalysisProcedure(config.Path);
        Console.WriteLine("created " + config.Path);

        string zip = Path.Combine(work, "Demo.zip");
        Console.WriteLine("CreatePackage: " + config.CreatePackage(config.Path, zip, true));
        Console.WriteLine("ExpandPackage: " + config.ExpandPackage(zip, Path.Combine(work, "Expanded")));

        var links = new ArgumentCollection();
        links.Add("first.tdm", "");
        links.Add("second.tdm", "");
        var command = new Stubs.CommandObject();
        var simulation = new AnalysisProcedureforSimulation(command, config.Path)
        {
            InternalDataLinks = new VbsArgumentCollection(links), DataPluginName = "TDM"
        };
        foreach (ProcessingStepType step in new[] { ProcessingStepType.Init, ProcessingStepType.Call, ProcessingStepType.Deinit })
        {
            Console.WriteLine(step + ": handler " + simulation.GetEventName(step));
            // RunSuccessful is set just before Deinit so the Finalize batch arguments report the
            // run as successful; InitSuccessful is set only after Init's handler has been called.
            if (step == ProcessingStepType.Deinit) simulation.RunSuccessful = true;
            simulation.CallProcessingEvent(step);
            var call = command.Calls.Last();
            Console.WriteLine("  host ran " + call.EventName + " of " + call.ScriptFile + " with data links "
                + string.Join(", ", ((VbsContextInternal)call.Context).DataLinks));
            if (step == ProcessingStepType.Init)
            {
                // Storing has to follow Init's call, so that whatever the Init handler added to
                // its DynamicArguments is carried into the Deinit context built at the end.
                simulation.StoreInitDynamicArguments();
                simulation.InitSuccessful = true;
            }
        }
        foreach (VbsArgument argument in simulation.GetEventContextASDeinit(work).DynamicArguments)
        {
            Console.WriteLine("Deinit batch argument " + argument.Name + " = " + argument.Value);
        }
        return 0;
    }
}
