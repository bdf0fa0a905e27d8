// just dummy class to keep compiler calm about custom attribute

using System;

namespace Rebex.Annotations
{
    internal class AddinAttribute : Attribute
    {
        /// <summary>
        /// The string argument is not stored, so the attribute carries no data.
        /// </summary>
        public AddinAttribute(string str)
        {
        }
    }
}
