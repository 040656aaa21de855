/*
 * Wraps one parsed key/value message and reads its event, name and data entries once, at
 * construction. Other keys stay reachable through Raw and Text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Pipes;
using System.Windows.Forms;

namespace ZenneLia
{
    public sealed class MpvMessage
    {
        public string Event { get; private set; }
        public string Name { get; private set; }
        public object Data { get; private set; }
        public Dictionary<string, object> Raw { get; private set; }
        /// <summary>
        /// Defaults to false. Only code in this assembly can set it, after construction.
        /// </summary>
        public bool IsExplicitSeek { get; internal set; }

        public MpvMessage(Dictionary<string, object> raw)
        {
            // A null input becomes an empty dictionary, so lookups never hit null.
            Raw = raw ?? new Dictionary<string, object>();
            Event = Text("event");
            Name = Text("name");
            object value;
            Data = Raw.TryGetValue("data", out value) ? value : null;
        }

        public string Text(string key)
        {
            object value;
            if (!Raw.TryGetValue(key, out value) || value == null)
            {
                return null;
            }
            // The invariant culture keeps numbers such as 1.5 as "1.5" under any locale.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
