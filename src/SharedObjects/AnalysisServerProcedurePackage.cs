/*
 * Creates or opens an analysis procedure package, which is a folder holding a saved procedure
 * config and a Main.vbsa script, and exposes it to COM. The constructor with a name builds a new
 * config and a folder named path plus name. It writes the config there, then writes a script
 * skeleton unless one already exists. The constructor with a path only loads the config from that
 * folder with AnalysisProcedureConfig.NewFromJson. Every property reads or writes the single held
 * config object, and Save writes that object back to the stored package path.
 */
using System;
using System.IO;
using System.Text;
using NationalInstruments.TDM.Processing.NodeWorkerAdaptorDIAdem;
using NationalInstruments.TDM.Processing.NodeWorkerAdaptorDIAdem.EventObjects;
using NationalInstruments.TDM.Processing.MessageLibrary.MessageObjects;
using NationalInstruments.TDM.Processing.NodeWorkerAdaptorInterface;
using NationalInstruments.TDM.Processing.Utils;

namespace NationalInstruments.TDM.AnalysisServer.SharedObjects
{
    /// <summary>
    /// A dispatch-only interface with a fixed GUID, so COM clients bind to its members by name at
    /// run time.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    [System.Runtime.InteropServices.GuidAttribute("0C768605-AD4C-4834-B61E-1E55E6ACBCEF")]
    public interface IAnalysisServerProcedurePackage
    {
        string ID { get; }
        string Name { get; set; }
        string Author { get; set; }
        string Description { get; set; }
        IVbsArgumentCollectionFullFeatured Tags { get; }
        void Save();
        string PackagePath { get; }
        ExecutionMode ExecutionMode { get; set; }
        RuntimeEnvironment RuntimeEnvironment { get; }
        int TimeOut { get; set; }
        bool QueryEnable { get; set; }
        IVbsArgumentCollectionFullFeatured Arguments { get; set; }
    }
[System.Runtime.InteropServices.ComVisible(true)]
[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDispatch)]
    class AnalysisServerProcedurePackage : IAnalysisServerProcedurePackage
    {
        /// <summary>
        /// The one config instance behind all properties, created or loaded in a constructor and
        /// never replaced.
        /// </summary>
        readonly AnalysisProcedureConfig AnalysisProcedure;
        /// <summary>
        /// Both constructors leave this ending in a backslash.
        /// </summary>
        readonly string _packagePath = string.Empty;
        private const string MainVBSAFileName = "Main.vbsa";

        public AnalysisServerProcedurePackage(string path, string name)
        {
            // The trailing separator lets plain concatenation form the child folder, so "Pkgs" and
            // "Calc" give "Pkgs\Calc".
            if (!path.EndsWith("\\")) path += "\\";
            AnalysisProcedure = new AnalysisProcedureConfig();
            // Runs the Arguments setter with a wrapper built over the config's own Parameters
            // list.
            Arguments = new VbsArgumentCollectionFullFeatured(AnalysisProcedure.Parameters);

            // The folder below uses the raw name argument, not the value read back from Name.
            AnalysisProcedure.SetName(name);

            string folder = path + name;

            // An existing folder is reused rather than treated as an error.
            CreateFolderObject(folder);

            ConfigBase.SaveToFile(AnalysisProcedure, folder);

            string sMainFilename = folder + "\\" + MainVBSAFileName;
            // The script header reads Name, Author and Description at this point. Author and
            // Description still hold whatever a fresh config starts with.
            CreateMainVBSAFile(sMainFilename, JobType.VbsaProcedureExecution);
            // This is the same folder as above, rebuilt with Path.Combine and then given its
            // trailing separator.
            _packagePath = System.IO.Path.Combine(path, name);
            if (!_packagePath.EndsWith("\\")) _packagePath += "\\";
        }
            
        public AnalysisServerProcedurePackage(string path)
        {
            if (!path.EndsWith("\\")) path += "\\";

            // The path is normalized first so the stored package path matches the form the
            // creating constructor produces.
            AnalysisProcedure = AnalysisProcedureConfig.NewFromJson(path);
            Arguments = new VbsArgumentCollectionFullFeatured(AnalysisProcedure.Parameters);
            _packagePath = path;
        }

        public void Save()
        {
            // Writes the current in-memory config to the package folder.
            ConfigBase.SaveToFile(AnalysisProcedure, _packagePath);
        }

        #region ComVisible Properties
        public IVbsArgumentCollectionFullFeatured Arguments
        {
            get
            {
                // Each read returns a new wrapper over the config's Parameters.
                return new VbsArgumentCollectionFullFeatured(AnalysisProcedure.Parameters);
            }
            set
            {
                // The cast throws InvalidCastException when the assigned collection is not a
                // VbsArgumentCollection.
                AnalysisProcedure.Parameters = ((VbsArgumentCollection)value)._arguments;
            }
        }
        public string PackagePath => _packagePath;

        public string ID
        {
            get
            {
                return AnalysisProcedure.Id.ToString();
            }
        }

        public string Name
        {
            get
            {
                return AnalysisProcedure.Name;
            }
            set
            {
                // Renaming does not move or rename the package folder, and PackagePath keeps its
                // old value.
                AnalysisProcedure.SetName(value);
            }
        }

        public string Author
        {
            get
            {
                return AnalysisProcedure.Author;
            }
            set
            {
                AnalysisProcedure.Author = value;
            }
        }

        public string Description
        {
            get
            {
                return AnalysisProcedure.Description;
            }
            set
            {
                AnalysisProcedure.Description = value;
            }
        }

        /// <summary>
        /// Get or Set all tags, which serve as key-value-pairs to compare an analysis job with its requirements, usually used in automatic analysis
        /// </summary>
        public IVbsArgumentCollectionFullFeatured Tags
        {
            get
            {
                // Has a getter only, and each read wraps the config's Tags in a new collection
                // object.
                return new VbsArgumentCollectionFullFeatured(AnalysisProcedure.Tags);
            }
        }

        public ExecutionMode ExecutionMode
        {
            get
            {
                return AnalysisProcedure.ExecutionMode;
            }
            set
            {
                AnalysisProcedure.ExecutionMode = value;
            }
        }

        public int TimeOut
        {
            get
            {
                return AnalysisProcedure.TimeOut;
            }
            set
            {
                AnalysisProcedure.TimeOut = value;
            }
        }

        public bool QueryEnable
        {
            get
            {
                return AnalysisProcedure.QueryEnable;
            }
            set
            {
                AnalysisProcedure.QueryEnable = value;
            }
        }

        public RuntimeEnvironment RuntimeEnvironment
        {
            get
            {
                return AnalysisProcedure.RuntimeEnvironment;
            }
            // The interface declares this property as get-only, so the setter is reachable only
            // through the class type.
            set
            {
                AnalysisProcedure.RuntimeEnvironment = value;
            }
        }
        #endregion

        #region private methods

        private void CreateFolderObject(string sFolder)
        {
            // Directory.CreateDirectory would also succeed on an existing folder, and it creates
            // any missing parent folders too.
            if (Directory.Exists(sFolder)) return;

            //Create New folder
            Directory.CreateDirectory(sFolder);
        }

        private string GetDefaultText()
        {
            // The header embeds the local creation time from DateTime.Now, plus the package
            // metadata. Each line ends in CRLF.
            string sHeadComment = "'-------------------------------------------------------------------------------\r\n" +
                                  "'-- VBSA-AnalysisServer Auswerteprozedur                                        \r\n" +
                                  "'-- Neu erstellt am " + DateTime.Now + "\r\n" +
                                  "'-- Name      : " + Name + "\r\n" +
                                  "'-- Ersteller : " + Author + "\r\n" +
                                  "'-- Kommentar : " + Description + "\r\n" +
                                  "'-------------------------------------------------------------------------------\r\n" +
                                  "Option Explicit 'Erzwingt die explizite Deklaration aller Variablen in einem Script.\r\n\r\n";

            string sText = sHeadComment;

            string eventName;

            // Event names come from NodeWorkerAdaptor.GetEventName, called with a null first
            // argument and a JobRef whose only set field is the job type.
            eventName =
                NodeWorkerAdaptor.GetEventName(null, new JobRef() { Type = JobType.VbsaPreprocessingStep});

            // The preprocessing handler is an empty Sub taking a context parameter.
            sText += "Sub " + eventName + "( context ) \r\n\r\n\r\nend Sub \r\n\r\n";

            eventName =
                NodeWorkerAdaptor.GetEventName(null, new JobRef() { Type = JobType.VbsaProcedureExecution });

            // The execution handler loads every DataLink in the context through Navigator. It
            // loops over the procedure arguments with an empty body and leaves a placeholder
            // LogResult call.
            sText += "Sub " + eventName + "( context ) \r\n\r\n" +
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
                     "  '-- Analysis                                                                           \r\n\r\n\r\n" +
                     "  '-- Results                                                                            \r\n" +
                     "  context.LogResult (\" ... \")                                                          \r\n" +
                     "\r\nend Sub \r\n\r\n";

            eventName =
                NodeWorkerAdaptor.GetEventName(null, new JobRef() { Type = JobType.VbsaPostprocessingStep });

            // The postprocessing handler is an empty Sub, like the preprocessing one, so the file
            // ends with three Subs in preprocessing, execution, postprocessing order.
            sText += "Sub " + eventName + "( context ) \r\n\r\n\r\nend Sub \r\n\r\n";

            return sText;
        }

        private void CreateMainVBSAFile(string sFileName, JobType jobtype)
        {
            // The text is built before the existence check, so it is generated even when the file
            // is kept.
            string sText = GetDefaultText();

            try
            {
                // An existing Main.vbsa is never overwritten, so edits made to a reused folder
                // survive package creation.
                if (!File.Exists(sFileName))
                {
                    // Encoding.Unicode writes UTF-16 little-endian with a byte-order mark.
                    File.WriteAllText(sFileName, sText, Encoding.Unicode);
                }
            }

            catch (Exception)
            {
                // Bare throw keeps the original stack trace, so IO failures reach the
                // constructor's caller unchanged.
                throw;
            }
        }
        #endregion
    }
}
