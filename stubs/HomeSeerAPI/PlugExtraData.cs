// Stand-in for HomeSeer's plug-in extra data (HomeSeerAPI.PlugExtraData): named values kept on a
// device.
using System.Collections.Generic;

namespace HomeSeerAPI.PlugExtraData
{
    public class clsPlugExtraData
    {
        private readonly Dictionary<string, object> m_named = new Dictionary<string, object>();

        /// <summary>
        /// Adds the named value; false, and nothing changed, when the name is taken.
        /// </summary>
        public bool AddNamed(string key, object value)
        {
            if (m_named.ContainsKey(key))
            {
                return false;
            }
            m_named.Add(key, value);
            return true;
        }

        /// <summary>
        /// The named value, or null.
        /// </summary>
        public object GetNamed(string key)
        {
            object value;
            return m_named.TryGetValue(key, out value) ? value : null;
        }
    }
}
