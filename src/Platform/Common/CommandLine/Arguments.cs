using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Platform.Common.CommandLine
{
    /// <summary>
    /// Switches given as "-name value" or "/name:value". A switch with no value reads "true";
    /// words that are not switches, such as the program's own path, are ignored.
    /// </summary>
    public class Arguments
    {
        private Dictionary<string, string> _Parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static Regex _Switch = new Regex(@"^[-/](\w+)(?::(.*))?$");

        public Arguments(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                Match m = _Switch.Match(args[i]);
                if (m.Success == false)
                    continue;
                string value = "true";
                if (m.Groups[2].Success)
                    value = m.Groups[2].Value;
                else if ((i + 1 < args.Length) && (_Switch.IsMatch(args[i + 1]) == false))
                    value = args[++i];
                _Parameters[m.Groups[1].Value] = value;
            }
        }

        /// <summary>
        /// The switch's value, or null when it is absent.
        /// </summary>
        public string this[string name]
        {
            get
            {
                string value;
                if (_Parameters.TryGetValue(name, out value))
                    return value;
                return null;
            }
        }
    }
}
