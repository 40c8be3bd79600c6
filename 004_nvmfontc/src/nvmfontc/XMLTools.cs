/*
 * Static string helpers for trimming a path's last component and substituting a default for null.
 */
using System;
using System.Windows.Forms;

namespace nvmfontc
{
    class XMLTools
    {
        public static string RemoveLastPath(string cPath, char cDelimiter)
        {
            // The search starts before the last character, ignoring a trailing delimiter: "a/b/c/"
            // gives "a/b/".
            int n = cPath.LastIndexOf(cDelimiter, cPath.Length - 2, cPath.Length - 1);
            if (n >= 0)
            {
                return cPath.Substring(0, n + 1);
            }

            return "";
        }

        public static string CNull(string cText, string cDefault)
        {
            if (cText == null)
            {
                return cDefault;
            }
            return cText;
        }
    }
}
