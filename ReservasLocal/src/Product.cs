/*
 * Holds one product's descriptive text fields plus a mutable dictionary of extra data.
 */
using System.Collections.Generic;

namespace ReservasLocal
{
    public sealed class Product
    {
        public string Prefix;
        public string Brand;
        public string Family;
        public string Variant;
        public string Modality;
        public Dictionary<string, object> Data;
    }
}
