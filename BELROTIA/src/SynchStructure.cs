using System;
using System.Collections;

namespace BELROTIA
{
    /// <summary>
    /// Reads the tagged elements of the server's replies.
    /// </summary>
    class SynchStructure
    {
        /// <summary>
        /// The inner text of each &lt;tag&gt;...&lt;/tag&gt; in text, in order; an empty list when
        /// there is none.
        /// </summary>
        public static ArrayList ExtractSynchElements(string text, string tag)
        {
            ArrayList elements = new ArrayList();
            string openTag = "<" + tag + ">";
            string closeTag = "</" + tag + ">";
            int start = text.IndexOf(openTag, StringComparison.Ordinal);
            while (start >= 0)
            {
                start += openTag.Length;
                int end = text.IndexOf(closeTag, start, StringComparison.Ordinal);
                if (end < 0)
                {
                    break;
                }
                elements.Add(text.Substring(start, end - start));
                start = text.IndexOf(openTag, end + closeTag.Length, StringComparison.Ordinal);
            }
            return elements;
        }
    }
}
