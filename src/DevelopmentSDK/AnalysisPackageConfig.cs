/*
 * Configures and packages analysis procedures for the analysis server, and simulates running them.
 * AnalysisPackageConfig wraps one AnalysisProcedureConfig and forwards its properties to it. It
 * creates a procedure folder holding the saved configuration and a starter Main.vbsa script, and
 * it zips or unzips a folder with an MD5 checksum file that is checked on expansion.
 * AnalysisProcedureforSimulation loads a procedure configuration from a job path and drives one
 * SimulationJob through its Init, Call and Deinit steps, mapping each step to a job type and
 * building the script context for it. Finalize contexts need the arguments saved after Init
 * through StoreInitDynamicArguments and the InitSuccessful and RunSuccessful flags.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NationalInstruments.TDM.AnalysisServer.SharedObjects;
using NationalInstruments.TDM.AnalysisServer.SharedObjects.Utils;
using NationalInstruments.TDM.Processing.MessageLibrary.MessageObjects;
using NationalInstruments.TDM.Processing.NodeWorkerAdaptorDIAdem;
using NationalInstruments.TDM.Processing.NodeWorkerAdaptorDIAdem.EventObjects;
using NationalInstruments.TDM.Processing.Utils;
using NationalInstruments.TDM.Processing.Utils.Exceptions;
using NationalInstruments.TDM.Processing.Utils.Utils;

namespace NationalInstruments.TDM.AnalysisServer.DevelopmentSDK
{
    /// <summary>
    /// COM dispatch interface that exposes the package configuration to scripting clients; each
    /// member maps directly onto AnalysisPackageConfig.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("6DB862F9-5865-4B8A-A072-9080F8BED60F")]
    public interface IAnalysisPackageConfig
    {
        int CreateAnalysisProcedure(string sPath, string sName, string sComment, string sAuthor);

        int CreatePackage(string sourcePath, string destFile, bool overwriteIfExists);

        int ExpandPackage(string sourceFile, string destPath);
        
        string Path { get; set; }

        string Name { get; set; }

        string Description { get; set; }

        string Author { get; set; }

        ExecutionMode AnalysisMode { get; set; }

        int TimeOut { get; set; }

        bool QueryEnable { get; set; }

        VbsArgumentCollection Arguments { get; set; }

        VbsArgumentCollection Tags { get; set; }

        void LoadAnalysisProcedure(string JsonPath);

        void SaveAnalysisProcedure(string JsonPath);
    }

    /// <summary>
    /// Holds the procedure being edited in AnalysisProcedure; the metadata properties read and
    /// write straight through to it, so replacing AnalysisProcedure changes what all of them
    /// return.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("58E40EA4-2127-4FAF-8ECE-ADBF5B0FFAFE")]
    [ProgId("NationalInstruments.TDM.AnalysisServer.DevelopmentSDK_2017")]
    public class AnalysisPackageConfig : IAnalysisPackageConfig
    {
        private const string MainVBSAFileName = "Main.vbsa";

        /// <summary>
        /// The Arguments and Tags assignments go through their setters, which store the wrapped
        /// collections back into the new config.
        /// </summary>
        public AnalysisPackageConfig()
        {
            AnalysisProcedure = new AnalysisProcedureConfig();

            Arguments = new VbsArgumentCollection(AnalysisProcedure.Parameters);
            Tags = new VbsArgumentCollection(AnalysisProcedure.Tags);
        }

        /// <summary>
        /// The metadata is set first because the folder name is read back from Name after SetName.
        /// sPath is concatenated without a separator, so it must end with one: "C:\Procs\" plus the
        /// name "Peak" gives "C:\Procs\Peak". Returns 0 on completion; failures surface as
        /// exceptions.
        /// </summary>
        public int CreateAnalysisProcedure(string sPath, string sName, string sComment, string sAuthor)
        {
            AnalysisProcedure.SetName(sName);
            AnalysisProcedure.Author = sAuthor;
            AnalysisProcedure.Description = sComment;

            string rootPath = sPath + Name;

            Path = rootPath;

            // The folder must exist before the configuration and the script are written into it.
            CreateFolderObject(rootPath);
            SaveAnalysisProcedure(rootPath);

            // The script header reads Name, Author and Description, so this runs after they are
            // set; an existing Main.vbsa is left untouched.
            CreateMainVBSAFile(rootPath + "\\" + MainVBSAFileName, JobType.Call);

            return 0;
        }

        /// <summary>
        /// Replaces the whole config object, so the Arguments and Tags wrappers are rebuilt over
        /// the new collections; Path then points at the JSON file itself, whereas
        /// CreateAnalysisProcedure sets it to the folder.
        /// </summary>
        public void LoadAnalysisProcedure(string JsonPath)
        {
            AnalysisProcedure = AnalysisProcedureConfig.NewFromJson(JsonPath);

            Arguments = new VbsArgumentCollection(AnalysisProcedure.Parameters);
            Tags = new VbsArgumentCollection(AnalysisProcedure.Tags);

            Path = JsonPath;
        }

        public void SaveAnalysisProcedure(string JsonPath)
        {
            ConfigBase.SaveToFile(AnalysisProcedure, JsonPath);
        }

        /// <summary>
        /// Writes package.md5, a salted hash of the folder contents, into sourcePath and then zips
        /// the folder, so the checksum travels inside the package.
        /// </summary>
        public int CreatePackage(string sourcePath, string destFile, bool overwriteIfExists)
        {
            // Any old checksum file is removed before hashing so that the new hash does not cover
            // a stale package.md5.
            string md5File = System.IO.Path.Combine(sourcePath
                , "package.md5");

            // remove existing package.md5 files in sourcePath if exists
            if (File.Exists(md5File))
            {
                File.Delete(md5File);
            }

            // Calculate md5 checksum for every entry in folder
            string md5Hash = Md5Util.GetMd5HashOfFolder(sourcePath, "<package-checksum-salt>");

            // save to file
            File.WriteAllText(md5File, md5Hash);

            // package.md5 now sits in sourcePath, so it is included in the archive; the return
            // code is ZipContainer's.
            return ZipContainer.CreatePackage(sourcePath, destFile, overwriteIfExists);
        }

        /// <summary>
        /// Returns 0 when the unpacked folder matches its stored checksum, -1 when unzipping fails,
        /// -2 when package.md5 is missing and -3 when the hashes differ; once unzipping succeeds,
        /// the expanded files stay in destPath whatever the result.
        /// </summary>
        public int ExpandPackage(string sourceFile, string destPath)
        {
            if (ZipContainer.ExpandPackage(sourceFile, destPath) != 0)
            {
                return -1;
            }

            // package.md5 is deleted before rehashing so the folder is in the same state
            // CreatePackage hashed; the salt string must be identical to the one used there or
            // every check fails.
            string md5File = System.IO.Path.Combine(destPath, "package.md5");

            // package.md5 exists?
            if (! File.Exists(md5File))
            {
                return -2;
            }

            // read the package.md5 file
            string md5Hash = File.ReadAllText(md5File);

            // and delete it afterwards
            File.Delete(md5File);

            // Calculate md5 checksum for every entry in folder
            string currentMd5Hash = Md5Util.GetMd5HashOfFolder(destPath
                , "<package-checksum-salt>");

            if (!Md5Util.CompareMd5Hashes(md5Hash, currentMd5Hash))
            {
                return -3;
            }

            return 0;
        }

        /// <summary>
        /// Set to the procedure folder by CreateAnalysisProcedure and to the JSON file by
        /// LoadAnalysisProcedure; it is not stored in the config.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Writes go through SetName rather than direct assignment, so Name returns whatever
        /// SetName stores.
        /// </summary>
        public string Name
        {
            get { return AnalysisProcedure.Name; }
            set { AnalysisProcedure.SetName(value); }
        }

        public string Description
        {
            get { return AnalysisProcedure.Description; }
            set { AnalysisProcedure.Description = value; }
        }

        public string Author
        {
            get { return AnalysisProcedure.Author;  }
            set { AnalysisProcedure.Author = value; }
        }

        public ExecutionMode AnalysisMode
        {
            get { return AnalysisProcedure.ExecutionMode; }
            set { AnalysisProcedure.ExecutionMode = value; }
        }

        public int TimeOut
        {
            get { return AnalysisProcedure.TimeOut; }
            set { AnalysisProcedure.TimeOut = value; }            
        }

        public bool QueryEnable
        {
            get { return AnalysisProcedure.QueryEnable; }
            set { AnalysisProcedure.QueryEnable = value; }
        }

        /// <summary>
        /// Each read builds a fresh wrapper around the config's Parameters; a write stores the
        /// wrapper's underlying _arguments as the config's Parameters, replacing the previous
        /// collection.
        /// </summary>
        public VbsArgumentCollection Arguments
        {
            get { return new VbsArgumentCollection(AnalysisProcedure.Parameters); }
            set { AnalysisProcedure.Parameters = value._arguments; }
        }
        /// <summary>
        /// Same pattern as Arguments, over the config's Tags.
        /// </summary>
        public VbsArgumentCollection Tags
        {
            get { return new VbsArgumentCollection(AnalysisProcedure.Tags); }
            set { AnalysisProcedure.Tags = value._arguments; }
        }

        public AnalysisProcedureConfig AnalysisProcedure { get; set; }

        #region Helpers
        
        /// <summary>
        /// Directory.CreateDirectory also creates any missing parent folders.
        /// </summary>
        private void CreateFolderObject(string sFolder)
        {
            if (Directory.Exists(sFolder)) return;
            Directory.CreateDirectory(sFolder);
        }

        /// <summary>
        /// Builds the starter VBScript with CRLF line endings: a header comment block with the
        /// current time, Name, Author and Description, then Option Explicit, then one Sub per
        /// processing event.
        /// </summary>
        private string GetDefaultText() 
        {             
            string sText = "'-------------------------------------------------------------------------------\r\n" +
            "'-- VBSA-AnalysisServer Auswerteprozedur                                        \r\n" +
            "'-- Neu erstellt am " + DateTime.Now + "\r\n" +
            "'-- Name      : " + Name + "\r\n" +
            "'-- Ersteller : " + Author + "\r\n" +
            "'-- Kommentar : " + Description + "\r\n" +
            "'-------------------------------------------------------------------------------\r\n" +
            "Option Explicit 'Erzwingt die explizite Deklaration aller Variablen in einem Script.\r\n\r\n";

            // Sub names come from NodeWorkerAdaptor.GetEventName for each job type so they match
            // what the adaptor resolves; the same JobRef is reused with only its Type changed.
            JobRef jobRef = new JobRef();
            jobRef.Type = JobType.Verify;
            string eventName = NodeWorkerAdaptor.GetEventName(null, jobRef);
            sText = sText + "Sub " + eventName + "( context ) \r\n\r\n\r\nend Sub \r\n\r\n";

            jobRef.Type = JobType.Call;
            eventName = NodeWorkerAdaptor.GetEventName(null, jobRef);
            // The Call handler template loads each data link into Navigator and loops over the
            // procedure arguments, leaving the analysis section empty.
            sText = sText + "Sub " + eventName + "( context ) \r\n\r\n" +
                    "                                                                                         \r\n" +
                    "  '-- DataLinks                                                                          \r\n" +
                    "  Dim DataLink                                                                           \r\n" +
                    "  for each DataLink in context.DataLinks                                                 \r\n" +
                    "     Navigator.LoadData(DataLink)                                                        \r\n" +
                    "  next                                                                                   \r\n" +
                    "                                                                                         \r\n" +
                    "  '-- Parameters                                                                         \r\n" +
                    "  Dim Parameter                                                                          \r\n" +
                    "  for each Parameter in context.Procedure.Arguments                                      \r\n" +
                    "  next                                                                                   \r\n" +
                    "                                                                                         \r\n" +
                    "  '-- Analysis                                                                           \r\n" +
                    "\r\n" +
                    "\r\n" +
                    "  '-- Results                                                                            \r\n" +
                    "  context.LogResult (\" ... \")                                                          \r\n" +
                    "\r\n" +
                    "end Sub \r\n\r\n";

            // The Finalize handler is emitted last, after Verify and Call.
            jobRef.Type = JobType.Finalize;
            eventName = NodeWorkerAdaptor.GetEventName(null, jobRef);
            sText = sText + "Sub " + eventName + "( context ) \r\n\r\n\r\nend Sub \r\n\r\n";

            return sText;
        }

        /// <summary>
        /// Writes the template as UTF-16 only when the file is absent, so running
        /// CreateAnalysisProcedure again keeps user edits; exceptions propagate to the caller.
        /// </summary>
        private void CreateMainVBSAFile(string sFileName, JobType jobtype)
        {
            string sText = GetDefaultText();  
    
            try 
		    {	        
			    if (!File.Exists(sFileName))
			    {
                    File.WriteAllText(sFileName, sText, Encoding.Unicode); 
			    }
		    }
		    catch (Exception )
		    {
			    throw;
		    }
        }
        #endregion
    }

    /// <summary>
    /// Runs one analysis procedure outside the server as a SimulationHost. It loads the
    /// configuration from the job path and holds the argument, tag and internal data-link
    /// collections that feed each simulated step.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("B1F8D038-937C-4F0A-8E64-58D9356E3622")]
    [ProgId("NationalInstruments.TDM.AnalysisServer.DevelopmentSDK.Simulation.Config")]
    public class AnalysisProcedureforSimulation : SimulationHost, IAnalysisProcedureSim
    {
        /// <summary>
        /// Job path given to the constructor, read through Path to load the configuration.
        /// </summary>
        private string _path;
        private VbsArgumentCollection _arguments;
        private VbsArgumentCollection _tags;
        /// <summary>
        /// Object passed in by the creator and returned unchanged from GetDIAdemToCMD.
        /// </summary>
        private object _DIAdemToCMD;
        /// <summary>
        /// The single simulated job; every step reuses it and only switches its Job.Type.
        /// </summary>
        private SimulationJob jobSimulator;
        /// <summary>
        /// Batch created with a new Guid and empty arguments; the Finalize context replaces its
        /// Arguments.
        /// </summary>
        private BatchRef batch;
        private AnalysisProcedureConfig Config { get; set; }
        readonly AutoTempFolder TempPath = new AutoTempFolder();

        // ------INTERNAL USAGE-------
        ArgumentCollection _InternalDataLinks = new ArgumentCollection();
        /// <summary>
        /// internal data links: should not be changed from USER
        /// </summary>
        public VbsArgumentCollection InternalDataLinks { get; set; }
        /// <summary>
        /// Snapshot of batch arguments taken by StoreInitDynamicArguments after Init, used to build
        /// the Finalize arguments.
        /// </summary>
        private ArgumentCollection _InitDynamicArguments = new ArgumentCollection();
        //----------------------------

        private List<string> GetDataLinks()
        {
            // Collects only the Name of each internal data link, in collection order.
            List<string> datalinks = new List<string>();
            foreach (VbsArgument argument in InternalDataLinks)
            {
                datalinks.Add(argument.Name);
            }
            return datalinks;
        }

        /// <summary>
        /// _path must be assigned before Config is loaded because Path reads _path, and Config must
        /// exist before the SimulationJob, which takes Config.CreateJobRef().
        /// </summary>
        public AnalysisProcedureforSimulation(object DIAdemToCMD, string jobpath)
        {
            _DIAdemToCMD = DIAdemToCMD;

            _path = jobpath;
            Config = AnalysisProcedureConfig.NewFromJson(Path);

            // initialize batch
            batch = new BatchRef(Guid.NewGuid());
            batch.Arguments = new ArgumentCollection();

            jobSimulator = new SimulationJob(this, "Simulation", jobpath, batch, Config.CreateJobRef());

            // prepare arguments
            _arguments = new VbsArgumentCollection(Config.Parameters);

            _tags = new VbsArgumentCollection(Config.Tags);

            //Internal Data Links
            InternalDataLinks = new VbsArgumentCollection(_InternalDataLinks);
        }

        #region workflow
        /// <summary>
        /// Runs one processing step in a fresh temporary folder that is disposed when the step
        /// ends; the local TempPath hides the field of the same name. Exceptions are logged through
        /// LogAdaptorError with the job's correlation ids and are not rethrown, so callers see no
        /// failure. A ProcessingException contributes its customer-friendly message instead of the
        /// raw one.
        /// </summary>
        public void CallProcessingEvent(ProcessingStepType processingStep)
        {
            using (AutoTempFolder TempPath = new AutoTempFolder())
            {
                try
                {
                    jobSimulator.Job.Type = ProcessingStepType2JobType(processingStep);

                    jobSimulator.RunASProcessingEvent(TempPath.Path, null, _arguments, DataPluginName, DataParameters, GetDataLinks());

                }
                catch (ProcessingException processingEx)
                {
                    base.LogAdaptorError(jobSimulator.CorrGuid, jobSimulator.EnvGuid, jobSimulator.SubCorrGuid,
                                         processingEx.GetCustomerFriendlyDisplayMessage());
                }
                catch (Exception ex)
                {
                    base.LogAdaptorError(jobSimulator.CorrGuid, jobSimulator.EnvGuid, jobSimulator.SubCorrGuid,
                                         ex.Message);
                }
            }
        }

        /// <summary>
        /// Changing Job.Type is a side effect that stays on the shared job for later calls.
        /// </summary>
        public string GetEventName(ProcessingStepType processingStep)
        {
            jobSimulator.Job.Type = ProcessingStepType2JobType(processingStep);
            return jobSimulator.GetEventName();
        }

        /// <summary>
        /// Prepares the shared job for a step and returns its script context. In Single mode a Call
        /// step gets only the data link at DataIndex: with links A, B, C and DataIndex 1,
        /// Job.DataLinks is just B. Every other case gets all link names.
        /// </summary>
        public VbsContextInternal GetEventContextObj(ProcessingStepType processingStep, string tempPath, int DataIndex)
        {
            // set parameter according to processing step
            jobSimulator.Job.Type = ProcessingStepType2JobType(processingStep);

            // A new adaptor is created for each call and registered with the job's host.
            NodeWorkerAdaptor NWA = new NodeWorkerAdaptor();
            NWA.RegisterHost(jobSimulator.Host);

            if (jobSimulator.Job.Type == JobType.Call && AnalysisMode == ExecutionMode.Single)
            {
                jobSimulator.Job.DataLinks = new List<string>();
                jobSimulator.Job.DataLinks.Add(InternalDataLinks[DataIndex].Name);
            }
            else
            {
                jobSimulator.Job.DataLinks = GetDataLinks();
            }
            jobSimulator.Job.Arguments = _arguments._arguments;
            jobSimulator.Job.CurrDataProviderPluginName = DataPluginName;
            jobSimulator.Job.CurrDataProviderParameters = DataParameters;

            jobSimulator._tempPath = tempPath;

            NWA.InitBatch(jobSimulator.CorrGuid, jobSimulator.EnvGuid, jobSimulator.SubCorrGuid,
                      jobSimulator.Batch, 100000, false);  // dummy is not used by some Event Handlers

            // For Finalize the batch arguments are rebuilt from the Init snapshot and both success
            // flags, so StoreInitDynamicArguments, InitSuccessful and RunSuccessful must be set
            // before the Deinit context is requested.
            if (jobSimulator.Job.Type == JobType.Finalize)
                jobSimulator.Batch.Arguments = SharedObjects.Utils.Utils.CreateOnFinalizeDynamicArgumentCollection(jobSimulator.Batch, _InitDynamicArguments, InitSuccessful, RunSuccessful);

            VbsContextInternal context = NWA.CreateVbsContextObject(jobSimulator.Batch, jobSimulator.Job, jobSimulator);
            return context;
        }

        /// <summary>
        /// Init and Deinit ignore the data index, so the wrappers pass 0.
        /// </summary>
        public VbsContextInternal GetEventContextASInit(string tempPath)
        {
            return GetEventContextObj(ProcessingStepType.Init, tempPath, 0);
        }

        public VbsContextInternal GetEventContextAS(string tempPath, int DataIndex)
        {
            return GetEventContextObj(ProcessingStepType.Call, tempPath, DataIndex);
        }

        public VbsContextInternal GetEventContextASDeinit(string tempPath)
        {
            return GetEventContextObj(ProcessingStepType.Deinit, tempPath, 0);
        }

        /// <summary>
        /// Init maps to Verify, Call to Call and Deinit to Finalize; any other value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static JobType ProcessingStepType2JobType(ProcessingStepType stage)
        {
          switch (stage)
          {
            case ProcessingStepType.Init: 
              return JobType.Verify;
            case ProcessingStepType.Call:
              return JobType.Call;
            case ProcessingStepType.Deinit:
              return JobType.Finalize;
            default:
              throw new ArgumentOutOfRangeException();
          }
        }
        #endregion

        #region IAnalysisProcedureSim
        public string Name
        {
            get { return Config.Name; }
        }
        public string Description
        {
            get { return Config.Description; }
        }

        public string Path
        {
            get { return _path; }
        }

        public int TimeOut
        {
            get { return Config.TimeOut; }
        }

        public ExecutionMode AnalysisMode
        {
            get { return Config.ExecutionMode; }
        }        

        public String DataPluginName
        {
            get; set;
        }

        public String DataParameters
        {
            get; set;
        }

        /// <summary>
        /// Always null; the steps take their data links from InternalDataLinks.
        /// </summary>
        public IVbsDataLinksCollection DataLinks
        {
            get { return null; }
        }
        public IVbsArgumentCollection Arguments
        {
            get { return _arguments;}
        }
        public IVbsArgumentCollection Tags
        {
            get { return _tags; }
        }

        /// <summary>
        /// Defaults to false; both flags are read only when building the Finalize arguments.
        /// </summary>
        public bool InitSuccessful { get; set; } = false;
        public bool RunSuccessful { get; set; } = false;

        /// <summary>
        /// Clears the previous snapshot and copies every key and value from the current batch
        /// arguments; when either DataItems is null, that clear or copy is skipped.
        /// </summary>
        public void StoreInitDynamicArguments()
        {
            if (_InitDynamicArguments.DataItems != null)
                _InitDynamicArguments.DataItems.Clear();

            if (jobSimulator.Batch.Arguments.DataItems != null)
            {
                foreach (var item in jobSimulator.Batch.Arguments.DataItems)
                {
                    _InitDynamicArguments.Add(item.Key, item.Value);
                }
            }
        }

        /// <summary>
        /// Returns the object given to the constructor.
        /// </summary>
        protected override object GetDIAdemToCMD()
        {
            return _DIAdemToCMD;
        }
        #endregion
    }

    /// <summary>
    /// Simulation surface for one procedure: its metadata, its collections and methods that run or
    /// prepare the Init, Call and Deinit steps.
    /// </summary>
    public interface IAnalysisProcedureSim
    {
        string Name { get; }

        string Description { get; }

        string Path { get; }

        int TimeOut { get; }

        ExecutionMode AnalysisMode { get; }

        string DataPluginName { get; set; }

        string DataParameters { get; set; }

        VbsArgumentCollection InternalDataLinks { get; set; }

        IVbsDataLinksCollection DataLinks { get; }

        IVbsArgumentCollection Arguments { get; }

        IVbsArgumentCollection Tags { get; }

        void CallProcessingEvent(ProcessingStepType processingStep);

        string GetEventName(ProcessingStepType processingStep);

        VbsContextInternal GetEventContextASInit(string tempPath);

        VbsContextInternal GetEventContextAS(string tempPath, int DataIndex);

        VbsContextInternal GetEventContextASDeinit(string tempPath);

        bool InitSuccessful { get; set; }

        bool RunSuccessful { get; set; }

        void StoreInitDynamicArguments();
    }
}
