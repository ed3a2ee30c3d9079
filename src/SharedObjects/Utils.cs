using NationalInstruments.TDM.Processing.MessageLibrary.MessageObjects;

namespace NationalInstruments.TDM.AnalysisServer.SharedObjects.Utils
{
    public static class Utils
    {
        /// <summary>
        /// What the Finalize handler gets as the batch's arguments: the batch's own, the stored Init
        /// dynamic arguments and both flags; a later item replaces an earlier one of the same name.
        /// </summary>
        public static ArgumentCollection CreateOnFinalizeDynamicArgumentCollection(BatchRef batch,
            ArgumentCollection initDynamicArguments, bool initSuccessful, bool runSuccessful)
        {
            ArgumentCollection arguments = new ArgumentCollection();
            foreach (var item in batch.Arguments.DataItems)
            {
                arguments.Add(item.Key, item.Value);
            }
            foreach (var item in initDynamicArguments.DataItems)
            {
                arguments.Add(item.Key, item.Value);
            }
            arguments.Add("InitSuccessful", initSuccessful);
            arguments.Add("RunSuccessful", runSuccessful);
            return arguments;
        }
    }
}
