/*
 * Maps each four-character DMAP tag to a readable dotted name and to the type its value is read
 * as, in one shared table that the private constructor fills once. Lookups go through TryGetCode,
 * which falls back to the tag itself and Raw when the tag is not in the table.
 */
using System.Collections.Generic;

namespace Dmap
{
    /// <summary>
    /// The table of content codes: each four-character code with its name and type.
    /// </summary>
    public class ContentCodeBag
    {
        /// <summary>
        /// The codes that the DACP replies read by this library carry.
        /// </summary>
        public static readonly ContentCodeBag Default = new ContentCodeBag();

        /// <summary>
        /// Keys use the default string comparer, which is ordinal and case-sensitive, so "MLOG"
        /// does not find "mlog".
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<string, ContentType>> m_codes = new Dictionary<string, KeyValuePair<string, ContentType>>();

        /// <summary>
        /// Private, so Default is the only instance; Add is private too and is called only here, so
        /// the table cannot change after construction.
        /// </summary>
        private ContentCodeBag()
        {
            Add("mlog", "dmap.loginresponse", ContentType.Container);
            Add("mstt", "dmap.status", ContentType.Long);
            Add("mlid", "dmap.sessionid", ContentType.Long);
            Add("mupd", "dmap.updateresponse", ContentType.Container);
            Add("musr", "dmap.serverrevision", ContentType.Long);
            Add("mdcl", "dmap.dictionary", ContentType.Container);
            Add("minm", "dmap.itemname", ContentType.String);
            Add("msma", "dmap.speakermachineaddress", ContentType.LongLong);
            Add("cmst", "dmcp.status", ContentType.Container);
            Add("cmsr", "dmcp.mediarevision", ContentType.Long);
            Add("cmgt", "dmcp.getpropertyresponse", ContentType.Container);
            Add("cmvo", "dmcp.volume", ContentType.Long);
            Add("caps", "dacp.state", ContentType.Char);
            Add("cash", "dacp.shuffle", ContentType.Char);
            Add("carp", "dacp.repeat", ContentType.Char);
            Add("canp", "dacp.nowplaying", ContentType.Raw);
            Add("cann", "dacp.nowplayingname", ContentType.String);
            Add("cana", "dacp.nowplayingartist", ContentType.String);
            Add("canl", "dacp.nowplayingalbum", ContentType.String);
            Add("cang", "dacp.nowplayinggenre", ContentType.String);
            Add("casp", "dacp.speakers", ContentType.Container);
            Add("caia", "dacp.isactive", ContentType.Char);
        }

        private void Add(string code, string name, ContentType type)
        {
            // Dictionary.Add throws ArgumentException on a duplicate key, so listing a code twice
            // in the constructor makes the static initializer of Default fail.
            m_codes.Add(code, new KeyValuePair<string, ContentType>(name, type));
        }

        /// <summary>
        /// Does not throw for an unknown code; "abcd", for example, comes back as name "abcd", type
        /// Raw and a result of false.
        /// </summary>
        internal bool TryGetCode(string code, out string name, out ContentType type)
        {
            KeyValuePair<string, ContentType> entry;
            bool found = m_codes.TryGetValue(code, out entry);
            name = found ? entry.Key : code;
            type = found ? entry.Value : ContentType.Raw;
            return found;
        }
    }
}
