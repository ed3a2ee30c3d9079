/*
 * Checks the simulated run. Each processing step must map to a handler present in the generated
 * Main.vbsa, and a Call context must get one data link in Single mode and all of them in All mode.
 * Items added in Init must reach Deinit with both success flags on top, and each step must go to
 * the recording command object with the procedure's script and data links. A handler absent from
 * the script must end up on standard error instead of as an exception. Each test gets its own temp
 * folder and command object, and Dispose removes the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using NationalInstruments.TDM.AnalysisServer.DevelopmentSDK;
using NationalInstruments.TDM.Processing.MessageLibrary.MessageObjects;
using NationalInstruments.TDM.Processing.NodeWorkerAdaptorDIAdem;
using NationalInstruments.TDM.Processing.NodeWorkerAdaptorDIAdem.EventObjects;
using NationalInstruments.TDM.Processing.Utils;
using Xunit;

public class SimulationTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for every test, so each test starts with an empty
    /// folder and an empty call list.
    /// </summary>
    readonly AutoTempFolder temp = new AutoTempFolder();
    readonly Stubs.CommandObject command = new Stubs.CommandObject();
    readonly string folder;

    public SimulationTests()
    {
        folder = Path.Combine(temp.Path, "Demo");
    }

    public void Dispose() => temp.Dispose();

    AnalysisProcedureforSimulation Simulate(ExecutionMode mode)
    {
        var config = new AnalysisPackageConfig();
        config.CreateAnalysisProcedure(temp.Path + Path.DirectorySeparatorChar, "Demo", "", "");
        config.AnalysisMode = mode;
        // Added through AnalysisProcedure after creation, so the saved config carries a parameter
        // that contexts expose as Procedure.Arguments.
        config.AnalysisProcedure.Parameters.Add("p", "1");
        config.SaveAnalysisProcedure(folder);

        var links = new ArgumentCollection();
        links.Add("a.tdm", "");
        links.Add("b.tdm", "");
        // Two links make the modes distinguishable: in Single mode index 1 selects b.tdm alone.
        return new AnalysisProcedureforSimulation(command, folder)
        {
            InternalDataLinks = new VbsArgumentCollection(links), DataPluginName = "TDM", DataParameters = ""
        };
    }

    [Fact]
    public void EventNamesAndCallContexts()
    {
        var simulation = Simulate(ExecutionMode.Single);
        string script = File.ReadAllText(Path.Combine(folder, "Main.vbsa"));
        foreach (ProcessingStepType step in Enum.GetValues(typeof(ProcessingStepType)))
            Assert.Contains("Sub " + simulation.GetEventName(step) + "(", script);
        Assert.Equal(new[] { "OnVerify", "OnCall", "OnFinalize" },
            new[] { ProcessingStepType.Init, ProcessingStepType.Call, ProcessingStepType.Deinit }.Select(simulation.GetEventName));

        // The second argument is the link index; with links a.tdm and b.tdm, index 1 in Single
        // mode yields just b.tdm.
        var context = simulation.GetEventContextAS(temp.Path, 1);
        Assert.Equal(new[] { "b.tdm" }, context.DataLinks);
        Assert.Equal("p", context.Procedure.Arguments[0].Name);
        Assert.Equal("TDM", context.DataPluginName);

        Assert.Equal(new[] { "a.tdm", "b.tdm" }, Simulate(ExecutionMode.All).GetEventContextAS(temp.Path, 1).DataLinks);
    }

    [Fact]
    public void InitDynamicArgumentsReachDeinit()
    {
        var simulation = Simulate(ExecutionMode.Single);
        var init = simulation.GetEventContextASInit(temp.Path);
        init.DynamicArguments._arguments.Add("found", 3);
        // A RunSuccessful added by the Init handler must give way to the flag passed for Deinit,
        // because the flags are added last.
        init.DynamicArguments._arguments.Add("RunSuccessful", "stale");
        simulation.StoreInitDynamicArguments();
        simulation.InitSuccessful = true;
        simulation.RunSuccessful = true;

        var items = simulation.GetEventContextASDeinit(temp.Path).DynamicArguments.Cast<VbsArgument>().ToDictionary(a => a.Name, a => a.Value);
        Assert.Equal(3, items["found"]);
        Assert.Equal(true, items["InitSuccessful"]);
        Assert.Equal(true, items["RunSuccessful"]);
    }

    [Fact]
    public void CallProcessingEventRunsEachStepThroughTheHost()
    {
        var simulation = Simulate(ExecutionMode.Single);
        simulation.CallProcessingEvent(ProcessingStepType.Init);
        simulation.CallProcessingEvent(ProcessingStepType.Call);
        simulation.CallProcessingEvent(ProcessingStepType.Deinit);

        Assert.Equal(new[] { "OnVerify", "OnCall", "OnFinalize" }, command.Calls.Select(c => c.EventName));
        foreach (var call in command.Calls)
        {
            Assert.Equal(Path.Combine(folder, "Main.vbsa"), call.ScriptFile);
            // The test expects every step to receive both links, even in Single mode.
            Assert.Equal(new[] { "a.tdm", "b.tdm" }, ((VbsContextInternal)call.Context).DataLinks);
        }
    }

    [Fact]
    public void MissingHandlerIsLoggedNotThrown()
    {
        var simulation = Simulate(ExecutionMode.Single);
        // The rewritten script keeps only OnVerify, so the command object rejects the Call step's
        // OnCall.
        File.WriteAllText(Path.Combine(folder, "Main.vbsa"), "Sub OnVerify( context )\r\nend Sub\r\n", Encoding.Unicode);
        var error = new StringWriter();
        TextWriter original = Console.Error;
        // Standard error is redirected to capture the logged failure, and it is restored in
        // finally so that a failing call does not leave later output going into this writer.
        Console.SetError(error);
        try
        {
            simulation.CallProcessingEvent(ProcessingStepType.Call);
        }
        finally
        {
            Console.SetError(original);
        }
        // Single() requires exactly one logged line, so the failure must be logged once and
        // CallProcessingEvent must return normally.
        string line = error.ToString().TrimEnd().Split('\n').Single();
        Assert.Contains("holds no Sub OnCall", line);
    }
}
