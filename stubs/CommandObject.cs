// Stand-in for the scripting host's command object, which is part of a whole host program that is
// not on these machines. It does not run scripts: it records each call and fails like the host
// does when the script file holds no Sub of the event's name. Compiled into the tests and the
// example only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Stubs
{
    public class CommandObject
    {
        public List<(string ScriptFile, string EventName, object Context)> Calls { get; } =
            new List<(string, string, object)>();

        public void RunScriptEvent(string scriptFile, string eventName, object context)
        {
            Calls.Add((scriptFile, eventName, context));
            if (!Regex.IsMatch(File.ReadAllText(scriptFile), @"^\s*Sub\s+" + Regex.Escape(eventName) + @"\b",
                    RegexOptions.IgnoreCase | RegexOptions.Multiline))
            {
                throw new InvalidOperationException(scriptFile + " holds no Sub " + eventName);
            }
        }
    }
}
