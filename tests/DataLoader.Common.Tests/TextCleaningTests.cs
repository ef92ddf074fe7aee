/*
 * Checks PreProcessor's text cleaners (entity decoding, break normalisation to <br/>,
 * control-character removal, trimming and null handling) and its truncation and null replacement
 * of CommClass fields.
 */
using DataLoader.Common.DAL;
using DataLoader.Common.Model;
using Xunit;

namespace DataLoader.Common.Tests
{
    public class TextCleaningTests
    {
        [Fact]
        public void ReplaceEncodedEntity_DecodesEntitiesBreaksAndDropsControlCharacters()
        {
            var result = PreProcessor.ReplaceEncodedEntity("  Hall &amp; stairs\r\nLounge &lt;b&gt;big&lt;/b&gt;<BR>&quot;Nice&quot;\u0007 &#128;5  ");

            // The expected result shows trimming, &#128; becoming &euro;, the bell character
            // dropped, and both CRLF and <BR> turned into <br/>.
            Assert.Equal("Hall & stairs<br/>Lounge <b>big</b><br/>\"Nice\" &euro;5", result);
            Assert.Equal("", PreProcessor.ReplaceEncodedEntity(null));
            // A literal backslash followed by n also becomes a break, and the listed high
            // characters map to plain quotes, a hyphen and an apostrophe.
            Assert.Equal("\"Nice\" - it's up/north<br/>next", PreProcessor.ReplaceEncodedEntity("\u0093Nice\u0094 \u0096 it\u0092s up/north\\nnext"));
        }

        [Fact]
        public void ReplaceEncodedEntityDescriptionOnly_KeepsLineBreaksAsTheyAre()
        {
            var result = PreProcessor.ReplaceEncodedEntityDescriptionOnly(" One &apos;two&apos;\r\nthree\u0001<br />four ");

            // Unlike ReplaceEncodedEntity, this keeps CRLF as it is while still normalising <br />
            // to <br/>.
            Assert.Equal("One 'two'\r\nthree<br/>four", result);
            Assert.Equal("'and/no'<br/>more", PreProcessor.ReplaceEncodedEntityDescriptionOnly("\u0091and/no\u0092\\nmore"));
        }

        [Fact]
        public void CleanCommClassFields_CutsToFifteenAndReplacesNulls()
        {
            var prop = new PropertyImportModel { CommClass1 = "ABCDEFGHIJKLMNOPQR", CommClass2 = null, CommClass6 = "Shop" };

            PreProcessor.CleanCommClassFields(prop);

            Assert.Equal("ABCDEFGHIJKLMNO", prop.CommClass1);
            Assert.Equal("", prop.CommClass2);
            // A short value such as Shop is left unchanged.
            Assert.Equal("Shop", prop.CommClass6);
        }
    }
}
