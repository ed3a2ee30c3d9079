/*
 * Message data that runs from a saved procedure to a job: named argument collections, batch and
 * job references, the job and execution-mode enums, and the procedure configuration that is read
 * back from JSON and turned into a job. A JobRef made by CreateJobRef starts as a Call job whose
 * Arguments is the configuration's Parameters object itself, so later additions to either show in
 * both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using NationalInstruments.TDM.Processing.NodeWorkerAdaptorInterface;
using NationalInstruments.TDM.Processing.Utils;

namespace NationalInstruments.TDM.Processing.MessageLibrary.MessageObjects
{
    /// <summary>
    /// Named values; adding a name that is already there replaces its value.
    /// </summary>
    public class ArgumentCollection
    {
        public Dictionary<string, object> DataItems { get; } = new Dictionary<string, object>();

        public void Add(string name, object value)
        {
            // Uses the indexer rather than Dictionary.Add, so a duplicate never throws: Add("p",
            // 1) followed by Add("p", 2) leaves a single item p = 2. A null name throws
            // ArgumentNullException.
            DataItems[name] = value;
        }
    }

    public class BatchRef
    {
        public BatchRef(Guid id)
        {
        }

        public ArgumentCollection Arguments { get; set; }
    }

    public enum JobType
    {
        Verify,
        Call,
        Finalize,
        /// <summary>
        /// The Vbsa names are aliases with the same numeric values, so a switch over JobType can
        /// list only Verify, Call and Finalize; a case for an alias would be a duplicate label.
        /// </summary>
        VbsaPreprocessingStep = Verify,
        VbsaProcedureExecution = Call,
        VbsaPostprocessingStep = Finalize
    }

    public class JobRef
    {
        public JobType Type { get; set; }

        public List<string> DataLinks { get; set; } = new List<string>();

        public ArgumentCollection Arguments { get; set; } = new ArgumentCollection();

        public string CurrDataProviderPluginName { get; set; }

        public string CurrDataProviderParameters { get; set; }
    }

    public enum ExecutionMode
    {
        /// <summary>one Call per data link</summary>
        Single,
        /// <summary>one Call gets all data links</summary>
        All
    }

    public class AnalysisProcedureConfig : ConfigBase
    {
        /// <summary>
        /// Id and Name have private setters, so JsonProperty is what lets Newtonsoft.Json set them
        /// on load; the random Id a new instance starts with is replaced by the saved one.
        /// </summary>
        [JsonProperty]
        public Guid Id { get; private set; } = Guid.NewGuid();

        [JsonProperty]
        public string Name { get; private set; }

        public string Author { get; set; }

        public string Description { get; set; }

        public ExecutionMode ExecutionMode { get; set; }

        public int TimeOut { get; set; }

        public bool QueryEnable { get; set; }

        public RuntimeEnvironment RuntimeEnvironment { get; set; }

        public ArgumentCollection Parameters { get; set; } = new ArgumentCollection();

        public ArgumentCollection Tags { get; set; } = new ArgumentCollection();

        public void SetName(string name)
        {
            Name = name;
        }

        public static AnalysisProcedureConfig NewFromJson(string folder)
        {
            // Reads Config.json from the given folder; if the file does not exist,
            // File.ReadAllText throws.
            return JsonConvert.DeserializeObject<AnalysisProcedureConfig>(File.ReadAllText(Path.Combine(folder, FileName)));
        }

        public JobRef CreateJobRef()
        {
            return new JobRef { Type = JobType.Call, Arguments = Parameters };
        }
    }
}
