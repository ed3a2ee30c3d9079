/*
 * Runs one Main.vbsa handler for a simulated job. When SimulationJob.RunASProcessingEvent gets no
 * context, it fills the job with data links, arguments and plug-in settings. It then has a new
 * NodeWorkerAdaptor prepare the batch and build the context, and hands the script path, handler
 * name and context to SimulationHost. The host calls RunScriptEvent by reflection on whatever
 * command object its subclass returns, and turns a failure inside that call into a
 * ProcessingException. Handler names come from the job's type, and log lines carry the job's three
 * correlation GUIDs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using NationalInstruments.TDM.Processing.MessageLibrary.MessageObjects;
using NationalInstruments.TDM.Processing.NodeWorkerAdaptorDIAdem.EventObjects;
using NationalInstruments.TDM.Processing.Utils.Exceptions;

namespace NationalInstruments.TDM.Processing.NodeWorkerAdaptorDIAdem
{
    public enum ProcessingStepType
    {
        Init,
        Call,
        Deinit
    }

    /// <summary>
    /// Prepares the batch and the context objects that a Main.vbsa handler is called with.
    /// </summary>
    public class NodeWorkerAdaptor
    {
        /// <summary>
        /// Set by RegisterHost; the logging callback from CreateVbsContextObject reads it when a
        /// handler logs, not when the context is built.
        /// </summary>
        private SimulationHost _host;
        /// <summary>
        /// Recorded by InitBatch and read by the logging callback, so InitBatch has to run before a
        /// handler logs for the lines to carry the job's GUIDs.
        /// </summary>
        private Guid _corrGuid;
        private Guid _envGuid;
        private Guid _subCorrGuid;

        /// <summary>
        /// The name of the Main.vbsa Sub that handles the job's type.
        /// </summary>
        public static string GetEventName(SimulationHost host, JobRef job)
        {
            // The name depends only on job.Type, which is why the tests can pass null as host; a
            // value outside the three, for example a cast integer, throws
            // ArgumentOutOfRangeException.
            switch (job.Type)
            {
                case JobType.Verify:
                    return "OnVerify";
                case JobType.Call:
                    return "OnCall";
                case JobType.Finalize:
                    return "OnFinalize";
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public void RegisterHost(SimulationHost host)
        {
            _host = host;
        }

        public void InitBatch(Guid corrGuid, Guid envGuid, Guid subCorrGuid, BatchRef batch, int timeOut, bool dummy)
        {
            _corrGuid = corrGuid;
            _envGuid = envGuid;
            _subCorrGuid = subCorrGuid;
            // Only a null collection is replaced; an existing one is kept with its items, so
            // whatever was already stored on the batch survives.
            if (batch.Arguments == null) batch.Arguments = new ArgumentCollection();
        }

        public VbsContextInternal CreateVbsContextObject(BatchRef batch, JobRef job, SimulationJob simulationJob)
        {
            // The lambda captures this adaptor, so each log line uses the GUIDs from the latest
            // InitBatch and the host from RegisterHost as they are at the moment LogResult is
            // called.
            return new VbsContextInternal(batch, job, simulationJob._tempPath,
                text => _host.LogResult(_corrGuid, _envGuid, _subCorrGuid, text));
        }
    }

    /// <summary>
    /// Runs Main.vbsa handlers through the scripting host's command object.
    /// </summary>
    public abstract class SimulationHost
    {
        /// <summary>
        /// Subclasses supply the command object; RunScriptEvent asks for it again on every run.
        /// </summary>
        protected abstract object GetDIAdemToCMD();

        protected void LogAdaptorError(Guid corrGuid, Guid envGuid, Guid subCorrGuid, string message)
        {
            Console.Error.WriteLine(Line(corrGuid, envGuid, subCorrGuid, message));
        }

        internal void LogResult(Guid corrGuid, Guid envGuid, Guid subCorrGuid, string text)
        {
            Console.Out.WriteLine(Line(corrGuid, envGuid, subCorrGuid, text));
        }

        internal void RunScriptEvent(string scriptFile, string eventName, VbsContextInternal context)
        {
            object command = GetDIAdemToCMD();
            try
            {
                // Late binding by name lets any object with a public RunScriptEvent accepting a
                // script path, an event name and a context serve as the command object; if no such
                // method exists, InvokeMember throws MissingMethodException, which this catch does
                // not cover.
                command.GetType().InvokeMember("RunScriptEvent", BindingFlags.InvokeMethod, null, command,
                    new object[] { scriptFile, eventName, context });
            }
            catch (TargetInvocationException ex)
            {
                // Only exceptions thrown inside the invoked method arrive wrapped in
                // TargetInvocationException; unwrapping passes the command object's own message
                // on, for example "...Main.vbsa holds no Sub OnCall".
                throw new ProcessingException(ex.InnerException.Message);
            }
        }

        private static string Line(Guid corrGuid, Guid envGuid, Guid subCorrGuid, string message)
        {
            // Produces "corr env subCorr: message", with each GUID in its default hyphenated form.
            return corrGuid + " " + envGuid + " " + subCorrGuid + ": " + message;
        }
    }

    /// <summary>
    /// One procedure's job as the server would run it, for the simulation.
    /// </summary>
    public class SimulationJob
    {
        private const string MainVBSAFileName = "Main.vbsa";
        private readonly string _jobPath;
        /// <summary>
        /// Set only when a run builds its own context; CreateVbsContextObject copies it into the
        /// context as TempPath.
        /// </summary>
        public string _tempPath;

        public SimulationJob(SimulationHost host, string name, string jobPath, BatchRef batch, JobRef job)
        {
            Host = host;
            _jobPath = jobPath;
            Batch = batch;
            Job = job;
        }

        public SimulationHost Host { get; }

        public BatchRef Batch { get; }

        public JobRef Job { get; }

        /// <summary>
        /// Generated once per job, so every log line from this job's contexts carries the same
        /// three GUIDs.
        /// </summary>
        public Guid CorrGuid { get; } = Guid.NewGuid();

        public Guid EnvGuid { get; } = Guid.NewGuid();

        public Guid SubCorrGuid { get; } = Guid.NewGuid();

        public string GetEventName()
        {
            return NodeWorkerAdaptor.GetEventName(Host, Job);
        }

        public void RunASProcessingEvent(string tempPath, VbsContextInternal context, VbsArgumentCollection arguments,
            string pluginName, string pluginParameters, List<string> dataLinks)
        {
            // A context that is passed in is used as is, and the job's fields are left alone; only
            // a null context triggers setup, and that setup overwrites the job's links, arguments
            // and plug-in values each time it runs.
            if (context == null)
            {
                Job.DataLinks = dataLinks;
                // The job takes the wrapped ArgumentCollection itself, so the context's
                // Procedure.Arguments sees the same object the caller passed in.
                Job.Arguments = arguments._arguments;
                Job.CurrDataProviderPluginName = pluginName;
                Job.CurrDataProviderParameters = pluginParameters;
                _tempPath = tempPath;

                NodeWorkerAdaptor adaptor = new NodeWorkerAdaptor();
                adaptor.RegisterHost(Host);
                // InitBatch runs before CreateVbsContextObject so that batch.Arguments is non-null
                // when the context wraps it as DynamicArguments.
                adaptor.InitBatch(CorrGuid, EnvGuid, SubCorrGuid, Batch, 100000, false);
                context = adaptor.CreateVbsContextObject(Batch, Job, this);
            }
            // The script path is the job folder plus Main.vbsa, and the handler name is recomputed
            // from Job.Type on every call.
            Host.RunScriptEvent(Path.Combine(_jobPath, MainVBSAFileName), GetEventName(), context);
        }
    }
}
