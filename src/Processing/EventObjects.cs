/*
 * Script-facing views of the processing objects. Argument collections expose an
 * ArgumentCollection's name-value pairs as VbsArgument items. The context object bundles a job's
 * data links, plug-in name, procedure arguments, the batch's arguments and a temp path with a
 * logging callback. The wrappers hold the underlying ArgumentCollection rather than a copy, so
 * anything added through _arguments shows up in every later index or enumeration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.TDM.Processing.MessageLibrary.MessageObjects;

namespace NationalInstruments.TDM.Processing.NodeWorkerAdaptorDIAdem.EventObjects
{
    public interface IVbsArgumentCollection : IEnumerable
    {
    }

    public interface IVbsArgumentCollectionFullFeatured : IVbsArgumentCollection
    {
    }

    public interface IVbsDataLinksCollection
    {
    }

    public class VbsArgument
    {
        public VbsArgument(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }

    /// <summary>
    /// What a script sees of an ArgumentCollection; it wraps the collection itself, not a copy.
    /// </summary>
    public class VbsArgumentCollection : IVbsArgumentCollection
    {
        /// <summary>
        /// Public so callers can add items straight into the wrapped collection, as the example and
        /// tests do with _arguments.Add.
        /// </summary>
        public readonly ArgumentCollection _arguments;

        public VbsArgumentCollection(ArgumentCollection arguments)
        {
            _arguments = arguments;
        }

        public VbsArgument this[int index]
        {
            get
            {
                // The index follows the dictionary's enumeration order; ElementAt walks from the
                // start on each access, and an index at or past the count throws
                // ArgumentOutOfRangeException.
                var item = _arguments.DataItems.ElementAt(index);
                // Each access builds a new VbsArgument from the current name and value; nothing
                // written to it goes back into the collection.
                return new VbsArgument(item.Key, item.Value);
            }
        }

        public IEnumerator GetEnumerator()
        {
            // Enumeration runs lazily over DataItems, so adding items while a script is still
            // enumerating makes the dictionary throw InvalidOperationException.
            return _arguments.DataItems.Select(item => new VbsArgument(item.Key, item.Value)).GetEnumerator();
        }
    }

    public class VbsArgumentCollectionFullFeatured : VbsArgumentCollection, IVbsArgumentCollectionFullFeatured
    {
        public VbsArgumentCollectionFullFeatured(ArgumentCollection arguments) : base(arguments)
        {
        }
    }

    /// <summary>
    /// The context that a Main.vbsa handler is called with.
    /// </summary>
    public class VbsContextInternal
    {
        private readonly Action<string> _logResult;

        /// <summary>
        /// Only references are taken: DataLinks is the job's own list, and both collections wrap
        /// the job's and batch's ArgumentCollection objects, so a handler adding to
        /// DynamicArguments changes batch.Arguments. batch.Arguments is expected to be non-null
        /// here, which NodeWorkerAdaptor.InitBatch ensures.
        /// </summary>
        internal VbsContextInternal(BatchRef batch, JobRef job, string tempPath, Action<string> logResult)
        {
            DataLinks = job.DataLinks;
            DataPluginName = job.CurrDataProviderPluginName;
            Procedure = new VbsProcedure(new VbsArgumentCollection(job.Arguments));
            DynamicArguments = new VbsArgumentCollection(batch.Arguments);
            TempPath = tempPath;
            _logResult = logResult;
        }

        public List<string> DataLinks { get; }

        public string DataPluginName { get; }

        public VbsProcedure Procedure { get; }

        /// <summary>
        /// The batch's arguments: what the Init handler adds, the Finalize handler reads.
        /// </summary>
        public VbsArgumentCollection DynamicArguments { get; }

        public string TempPath { get; }

        public void LogResult(string text)
        {
            // Forwards to the callback given at construction; the adaptor supplies one that writes
            // a line tagged with its three correlation GUIDs.
            _logResult(text);
        }
    }

    public class VbsProcedure
    {
        internal VbsProcedure(VbsArgumentCollection arguments)
        {
            Arguments = arguments;
        }

        public VbsArgumentCollection Arguments { get; }
    }
}
