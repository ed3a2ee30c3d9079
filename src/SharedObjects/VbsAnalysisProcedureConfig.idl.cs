/*
 * Gives scripts an IDispatch view of an analysis procedure configuration.
 * VbsAnalysisProcedureConfig hides the base Name so that writes go through SetName, and it adds
 * saving to a file through ConfigBase.
 */
using System;
using System.Runtime.InteropServices;
using NationalInstruments.TDM.AnalysisServer.SharedObjects.Utils;
using NationalInstruments.TDM.Processing.MessageLibrary.MessageObjects;
using NationalInstruments.TDM.Processing.NodeWorkerAdaptorDIAdem.EventObjects;
using NationalInstruments.TDM.Processing.Utils;

namespace NationalInstruments.TDM.AnalysisServer.SharedObjects
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    internal interface IVbsAnalysisProcedureConfig
    {
        Guid Id { get; } // read only

        string Name { get; set; }

        string Author { get; set; }

        string Description { get; set; }

        ExecutionMode ExecutionMode { get; set; }

        int TimeOut { get; set; }

        VbsArgumentCollection Arguments { get; } // read only

        VbsArgumentCollection Tags { get; } // read only

        void SaveToFile(string exportPath);
    }

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    internal class VbsAnalysisProcedureConfig : AnalysisProcedureConfig, IVbsAnalysisProcedureConfig
    {
        public new string Name
        {
            get {return base.Name;}
            set { base.SetName(value);}
        }

        /// <summary>
        /// Auto-properties with their own storage, separate from the base class's collections;
        /// nothing here assigns them.
        /// </summary>
        public new VbsArgumentCollection Arguments
        {
            get; set;
        }
        public new VbsArgumentCollection Tags
        {
            get; set;
        }

        /// <summary>
        /// Serialises this instance through ConfigBase.SaveToFile to exportPath.
        /// </summary>
        public void SaveToFile(string exportPath)
        {
            ConfigBase.SaveToFile(this, exportPath);
        }
    }
}
