namespace NationalInstruments.TDM.Processing.NodeWorkerAdaptorInterface
{
    public enum RuntimeEnvironment
    {
        /// <summary>the VBS script environment that Main.vbsa is written for</summary>
        Vbsa
    }
}
