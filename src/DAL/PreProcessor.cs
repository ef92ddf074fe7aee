using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DataLoader.Common.Model;

namespace DataLoader.Common.DAL
{
    /// <summary>
    /// Static text cleaners applied to imported listing fields before they are loaded.
    /// </summary>
    public class PreProcessor
    {

        /// <summary>
        /// Replaces HTML encoded line breaks with &lt;br/&gt; - enabling us to recognise them as line breaks
        /// Also removes any control characters which may have got inserted into the full returns string (because of
        /// bad text extraction from PDFs
        /// </summary>
        /// <param name="aValue">String to be cleansed</param>
        /// <returns></returns>
        public static string ReplaceEncodedEntity(string aValue)
        {
            if (String.IsNullOrEmpty(aValue))
            {
                return "";
            }

            // The entity guards test the original untrimmed input rather than the builder, so
            // "&amp;lt;" becomes "&lt;" and stays that way unless the input already held "&lt;"
            // somewhere else. The guards after them test the decoded text. Smart quotes and dashes
            // are mapped first, before the control stripping below would remove them.
            StringBuilder lvStringBuilder = new StringBuilder(ReplaceCP1252Chars(aValue.Trim()));

            //We will perform the conversion returns conversions first, because the &lt; &gt; etc are not &eg
            if (aValue.Contains("\r\n")) {
                lvStringBuilder.Replace("\r\n", @"<br/>");
            }
            if (aValue.Contains("\n")) {
                lvStringBuilder.Replace("\n", @"<br/>");
            }
            if (aValue.Contains(@"&amp;")) {
                lvStringBuilder.Replace(@"&amp;", @"&");
            }
            if (aValue.Contains(@"&lt;")) {
                lvStringBuilder.Replace(@"&lt;", @"<");
            }

            if (aValue.Contains(@"&gt;")) {
                lvStringBuilder.Replace(@"&gt;", @">");
            }

            if (aValue.Contains(@"&apos;"))
            {
                lvStringBuilder.Replace(@"&apos;", @"'");
            }

            if (aValue.Contains(@"&quot;"))
            {
                lvStringBuilder.Replace(@"&quot;", @"""");
            }
            aValue = lvStringBuilder.ToString();

            if (aValue.Contains(@"<br>"))
            {
                lvStringBuilder.Replace(@"<br>", @"<br/>");
            }

            if (aValue.Contains(@"<br />"))
            {
                lvStringBuilder.Replace(@"<br />", @"<br/>");
            }

            if (aValue.Contains(@"<BR>"))
            {
                lvStringBuilder.Replace(@"<BR>", @"<br/>");
            }

            if (aValue.Contains(@"<BR/>"))
            {
                lvStringBuilder.Replace(@"<BR/>", @"<br/>");
            }

            if (aValue.Contains(@"<BR />"))
            {
                lvStringBuilder.Replace(@"<BR />", @"<br/>");
            }

            if (aValue.Contains(@"<BR./>"))
            {
                lvStringBuilder.Replace(@"<BR./>", @"<br/>");
            }

            // This matches the literal two characters backslash and n, an escaped line break.
            if (aValue.Contains(@"\n"))
            {
                lvStringBuilder.Replace(@"\n", @"<br/>");
            }

            if (aValue.Contains(@"&#128;"))  // Euro symbol
            {
                lvStringBuilder.Replace(@"&#128;", @"&euro;");
            }

            // Stepping back after each removal keeps the index on the character that slid into the
            // freed slot, so consecutive control characters are all removed.
            for (int i = 0; i < lvStringBuilder.Length; i++)
            {
                if (Char.IsControl(lvStringBuilder[i]))
                {
                    lvStringBuilder.Remove(i, 1);
                    i--;
                }
            }

            return lvStringBuilder.ToString();
        }


        /// <summary>
        /// Take out smart quotes.
        /// Overcomes a known bug where a feed provider's system can map Windows-1252 characters to UTF-8 using incorrect char codes.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private static string ReplaceCP1252Chars(string input)
        {
            // U+0091 to U+0097 are C1 control characters, so this mapping must run before the
            // control stripping of the callers.
            var re = Regex.Replace(input, @"[\u0093\u0094]", "\"");
            re = Regex.Replace(re, @"[\u0091\u0092]", "'");
            //To handle some bad data sets
            re = Regex.Replace(re, @"[\u0096\u0097]", "-");
            return re;
        }
        
       /// <summary>
        /// Replaces HTML encoded line breaks with &lt;br/&gt; - enabling us to recognise them as line breaks
        /// Also removes any control characters which may have got inserted into the full returns string (because of
        /// bad text extraction from PDFs - BUT allows through line feed and carriage return which will be turned
        /// into HTML breaks below by code which knows to ignore structured plate description fields
        /// </summary>
        /// <param name="aValue">String to be cleansed</param>
        /// <returns></returns>
        public static string ReplaceEncodedEntityDescriptionOnly(string aValue)
        {
            if (String.IsNullOrEmpty(aValue))
            {
                return "";
            }

            StringBuilder lvStringBuilder = new StringBuilder(ReplaceCP1252Chars(aValue.Trim()));

            // As above, smart quotes are mapped before the control stripping, and the entity guards
            // test the untrimmed input, so entities are decoded once.
            if (aValue.Contains(@"&amp;"))
            {
                lvStringBuilder.Replace(@"&amp;", @"&");
            }
            if (aValue.Contains(@"&lt;"))
            {
                lvStringBuilder.Replace(@"&lt;", @"<");
            }

            if (aValue.Contains(@"&gt;"))
            {
                lvStringBuilder.Replace(@"&gt;", @">");
            }

            if (aValue.Contains(@"&apos;"))
            {
                lvStringBuilder.Replace(@"&apos;", @"'");
            }

            if (aValue.Contains(@"&quot;"))
            {
                lvStringBuilder.Replace(@"&quot;", @"""");
            }
            aValue = lvStringBuilder.ToString();

            if (aValue.Contains(@"<br>"))
            {
                lvStringBuilder.Replace(@"<br>", @"<br/>");
            }

            if (aValue.Contains(@"<br />"))
            {
                lvStringBuilder.Replace(@"<br />", @"<br/>");
            }

            if (aValue.Contains(@"<BR>"))
            {
                lvStringBuilder.Replace(@"<BR>", @"<br/>");
            }

            if (aValue.Contains(@"<BR/>"))
            {
                lvStringBuilder.Replace(@"<BR/>", @"<br/>");
            }

            if (aValue.Contains(@"<BR />"))
            {
                lvStringBuilder.Replace(@"<BR />", @"<br/>");
            }

            if (aValue.Contains(@"<BR./>"))
            {
                lvStringBuilder.Replace(@"<BR./>", @"<br/>");
            }

            if (aValue.Contains(@"\n"))
            {
                lvStringBuilder.Replace(@"\n", @"<br/>");
            }

            if (aValue.Contains(@"&#128;"))  // Euro symbol
            {
                lvStringBuilder.Replace(@"&#128;", @"&euro;");
            }

            for (int i = 0; i < lvStringBuilder.Length; i++)
            {
                // Characters 10 (LF) and 13 (CR) are control characters but must pass through
                // unchanged.
                if (Char.IsControl(lvStringBuilder[i]) && Convert.ToInt32(lvStringBuilder[i]) != 10 && Convert.ToInt32(lvStringBuilder[i]) != 13)
                {
                    lvStringBuilder.Remove(i, 1);
                    i--;
                }
            }

            return lvStringBuilder.ToString();
        }

        /// <summary>
        /// Mutates the model in place. Null fields become empty, never null, and longer values keep
        /// their first 15 characters; "ABCDEFGHIJKLMNOPQR" becomes "ABCDEFGHIJKLMNO". A null prop
        /// throws on first access.
        /// </summary>
        public static void CleanCommClassFields(PropertyImportModel prop)
        {
            // Trim all comm class fields to max 15 characters

            if (prop.CommClass1 == null)
            {
                prop.CommClass1 = string.Empty;
            }
            else
            {
                if (prop.CommClass1.Length > 15)
                {
                    prop.CommClass1 = prop.CommClass1.Substring(0, 15);
                }
            }

            if (prop.CommClass2 == null)
            {
                prop.CommClass2 = string.Empty;
            }
            else
            {
                if (prop.CommClass2.Length > 15)
                {
                    prop.CommClass2 = prop.CommClass2.Substring(0, 15);
                }
            }

            if (prop.CommClass3 == null)
            {
                prop.CommClass3 = string.Empty;
            }
            else
            {
                if (prop.CommClass3.Length > 15)
                {
                    prop.CommClass3 = prop.CommClass3.Substring(0, 15);
                }
            }

            if (prop.CommClass4 == null)
            {
                prop.CommClass4 = string.Empty;
            }
            else
            {
                if (prop.CommClass4.Length > 15)
                {
                    prop.CommClass4 = prop.CommClass4.Substring(0, 15);
                }
            }

            if (prop.CommClass5 == null)
            {
                prop.CommClass5 = string.Empty;
            }
            else
            {
                if (prop.CommClass5.Length > 15)
                {
                    prop.CommClass5 = prop.CommClass5.Substring(0, 15);
                }
            }

            if (prop.CommClass6 == null)
            {
                prop.CommClass6 = string.Empty;
            }
            else
            {
                if (prop.CommClass6.Length > 15)
                {
                    prop.CommClass6 = prop.CommClass6.Substring(0, 15);
                }
            }
        }
    }
}
