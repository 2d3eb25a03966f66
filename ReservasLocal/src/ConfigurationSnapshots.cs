/*
 * Plain data holders for shared configurations. An entry carries an id, a description, a UTC
 * creation time and a sequence number. A snapshot adds the document and an internal configuration
 * string. A page holds a never-null list of entries plus an optional NextBefore value.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
namespace ReservasLocal
{
    public class SharedConfigurationEntry
    {
        public string Id;
        public string Description;
        public DateTime CreatedAtUtc;
        public int Sequence;
    }

    public sealed class SharedConfigurationSnapshot : SharedConfigurationEntry
    {
        public ClientConfigurationDocument Document;
        internal string Configuration;
    }

    public sealed class SharedConfigurationPage
    {
        public List<SharedConfigurationEntry> Items = new List<SharedConfigurationEntry>();
        public int? NextBefore;
    }
}
