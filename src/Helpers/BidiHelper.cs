/*
 * Reads a bidi response, the printer's answer to a bidi query, into the ink levels that the
 * preferences window shows. Each entry named like \Printer.Consumables.BlackInk:Level gives
 * the ink BlackInk and its level; other entries are skipped.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace Dorvefen.Printing.LLCFEPrinterExtension.Helpers
{
    public class BidiHelper
    {
        public BidiHelper(string response)
        {
            Inks = new List<KeyValuePair<string, int>>();
            foreach (XElement schema in XDocument.Parse(response).Descendants("Schema"))
            {
                string name = (string)schema.Attribute("name");
                if (name == null || !name.EndsWith(":Level"))
                    continue;
                string ink = name.Substring(name.LastIndexOf('.') + 1);
                Inks.Add(new KeyValuePair<string, int>(ink.Substring(0, ink.Length - ":Level".Length), int.Parse(schema.Value.Trim())));
            }
        }

        /// <summary>
        /// Each ink's name and level in percent, in the order of the response.
        /// </summary>
        public List<KeyValuePair<string, int>> Inks { get; private set; }
    }
}
