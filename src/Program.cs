/*
 * Parses the command line, sets the static switches and one language flag on codeProcessor, then
 * builds the code namespace with Process and writes it with saveResultToFile, returning 0 on
 * success and 1 on bad usage or a failed save.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace XMLtoClass
{
    /// <summary>
    /// Console start: XMLtoClass xsdFile namespace language outputFolder [elementName] [-noauthor] [-nolists]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var options = new List<string>(args);
            // Each switch is removed before the count check, so it may stand anywhere and never
            // counts toward the four positional arguments; only its first occurrence is removed.
            codeProcessor.AuthorCodeDom = !options.Remove("-noauthor");
            codeProcessor.ChangeArrayWithLits = !options.Remove("-nolists");
            if (options.Count < 4)
            {
                Console.WriteLine("Usage: XMLtoClass <xsdFile> <namespace> <language> <outputFolder> [elementName] [-noauthor] [-nolists]");
                return 1;
            }
            codeProcessor.languages[options[2]] = true;
            var chooseElement = options.Count > 4;
            var fileName = Path.GetFileName(options[0]);
            var ns = codeProcessor.Process(options[0], options[1], chooseElement, chooseElement ? options[4] : null);
            if (!codeProcessor.saveResultToFile(options[3], fileName, ns))
            {
                Console.WriteLine("The code could not be saved.");
                return 1;
            }
            // The reported name swaps the schema's extension for the lower-cased language, so
            // library.xsd with CS is shown as library.cs.
            Console.WriteLine("Wrote {0} ({1})", Path.Combine(options[3], Path.ChangeExtension(fileName, options[2].ToLower())), string.Join(", ", codeProcessor.getLanguages().ToArray()));
            return 0;
        }
    }
}
