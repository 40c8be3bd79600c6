/*
 * Translates user-interface text through one lookup table, held by the shared static Translator
 * instance. Loading a language replaces the table. After that, TranslateForm walks a control tree
 * and TranslateReportDef rewrites the <Value> elements of a report definition, and both pass every
 * string through TranslateText. A failed load leaves an empty table, so text then comes back
 * unchanged.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;

namespace LandeTec
{
    public class TFormTranslator
    {
        public char Separator = '\t';
        public List<string> NotFound = new List<string>();
        /// <summary>
        /// Keys are source texts in upper case, which makes lookups case-insensitive. Values are
        /// the translations.
        /// </summary>
        private Dictionary<String, String> TrText = new Dictionary<string, string>();

        public static TFormTranslator Translator = new TFormTranslator();

        private int SetLanguageXML(String TranslationFile, int iLanguageID)
        {
            try
            {
                TrText = Utils.LoadXMLParams<Dictionary<string, string>>(TranslationFile);
            }
            catch (Exception)
            {
                TrText = new Dictionary<string, string>();
                return -1;
            }
            return 1;
        }

        public int SetLanguageCSV(String TranslationFile, int iLanguageID)
        {
            NotFound = new List<string>();
            String trans = "";
            try
            {
                trans = File.ReadAllText(TranslationFile);
            }
            catch
            {
                TrText = new Dictionary<string, string>();
                return -1;
            }
            return SetLanguage(trans, iLanguageID);
        }

        public int SetLanguage(String TranslationText, int iLanguageID)
        {
            int lineCount = 0;
            NotFound = new List<string>();
            try
            {
                TrText = new Dictionary<string, string>();
                using (StringReader sr = new StringReader(TranslationText))
                {
                    String a;
                    while ((a = sr.ReadLine()) != null)
                    {
                        String[] parts = a.Split('\t');
                        lineCount++;
                        // Column 0 holds the source text and column iLanguageID holds the
                        // translation. With iLanguageID 2, the line Open<TAB>Auf<TAB>Ouvrir stores
                        // OPEN → Ouvrir. Lines that are too short or have an empty key or
                        // translation are skipped, and a repeated key keeps the later value.
                        if (parts.Length >= iLanguageID + 1 && parts[0] != "" && parts[iLanguageID] != "") TrText[parts[0].ToUpper()] = parts[iLanguageID];
                    }
                }

            }
            catch (Exception)
            {
                TrText = new Dictionary<string, string>();
                return -1;
            }

            return 1;
        }

        public void TranslateForm(Control ctrl)
        {
            // Translates only form, label, group box and button text and grid column headers.
            // Children of every control are visited, so nested containers are covered too.
            if (ctrl is Form) ((Form)ctrl).Text = TranslateText(((Form)ctrl).Text);
            else if (ctrl is Label) ((Label)ctrl).Text = TranslateText(((Label)ctrl).Text);
            else if (ctrl is GroupBox) ((GroupBox)ctrl).Text = TranslateText(((GroupBox)ctrl).Text);
            else if (ctrl is Button) ((Button)ctrl).Text = TranslateText(((Button)ctrl).Text);
            else if (ctrl is DataGridView)
            {
                foreach (DataGridViewColumn dc in ((DataGridView)ctrl).Columns)
                {
                    dc.HeaderText = TranslateText(dc.HeaderText);
                }
            }

            if (ctrl != null)
            {
                foreach (Control clr in ctrl.Controls) TranslateForm(clr);
            }
        }

        public string TranslateText(String txt)
        {
            // txt must not be null, because ToUpper below would throw.
            if (txt == "") return txt;

            String r;
            if (TrText.TryGetValue(txt.ToUpper(), out r)) return r;

            String suffix = null;
            // When the whole text has no entry, a trailing "...", ":" or ": " is stripped, looked
            // up and added back. For example, "Save..." finds SAVE → Speichern and returns
            // Speichern...
            if (txt.EndsWith("...")) suffix = "...";
            else if (txt.EndsWith(":")) suffix = ":";
            else if (txt.EndsWith(": ")) suffix = ": ";
            if (suffix != null && TrText.TryGetValue(txt.Substring(0, txt.Length - suffix.Length).ToUpper(), out r)) return r + suffix;

            return txt;
        }

        public string TranslateReportDef(String cReportDefinition)
        {
            int a = 0;
            while (true)
            {
                // Rewrites the string in place and resumes after the inserted text, so
                // translations are not scanned again. Each <Value> needs a closing </Value>;
                // otherwise Substring gets a negative length and throws.
                a = cReportDefinition.IndexOf("<Value>", a);
                if (a >= 0)
                {
                    // 7 is the length of "<Value>", so a now points at the first character of the
                    // content.
                    a = a + 7;
                    int b = cReportDefinition.IndexOf("</Value>", a);
                    String c = cReportDefinition.Substring(a, b - a);
                    // Content starting with "=" is treated as an expression, and only its quoted
                    // literals are translated.
                    if (!c.StartsWith("="))
                    {
                        c = TranslateText(c);
                    }
                    else c = TranslateReportDef2(c);
                    cReportDefinition = cReportDefinition.Substring(0, a) + c + cReportDefinition.Substring(b);
                    a = a + c.Length;
                }
                else break;
            }
            return cReportDefinition;
        }



        // Very primitive approach of translating unknown expressions
        // We simply look for quoted strings, and translate the strings assuming that they are text.
        private String TranslateReportDef2(String repdef)
        {
            int a = 0;
            while (true)
            {
                a = repdef.IndexOf('"', a);
                if (a >= 0)
                {
                    a++;
                    int b = repdef.IndexOf('"', a);
                    if (b >= 0)
                    {
                        // In ="Total: " & Sum(x), the literal Total: is translated through the ":
                        // " suffix rule. a then moves past the closing quote so the next search
                        // starts after this pair, and an unmatched final quote ends the loop.
                        String c = repdef.Substring(a, b - a);
                        c = TranslateText(c);
                        repdef = repdef.Substring(0, a) + c + repdef.Substring(b);
                        a = a + c.Length + 1;
                    }
                    else break;
                }
                else break;
            }
            return repdef;
        }
    }
}
