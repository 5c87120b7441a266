/*
 * Runs scripted command lines through RunFormHelper.Run on the sample form with --dump, so the
 * final main data source can be reloaded as XML, then checks each command's printed Result and
 * Success and the rows left in the Rows and Archive tables. The first three tests chain commands,
 * so each step works on the rows the earlier steps left. The last test feeds one faulty command
 * per line into a temporary copy whose template was edited, and matches the failure messages in
 * order.
 */
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace Norrevik.Tests
{
    /// <summary>The commands that add, copy, move, delete and set nodes of the form's data, through RunForm.</summary>
    public class NodeCommandTests
    {
        /// <summary>
        /// Container of the repeating table: Insert takes it as the parent, and row paths are built
        /// by appending /my:Row to it.
        /// </summary>
        private const string Rows = "/my:myFields/my:Rows";

        /// <summary>
        /// Returns the text of each my:Item under the table's rows in document order, which is how
        /// the tests check row order after copies, moves and sorts; RunFormHelper.My binds the my
        /// prefix to the root element's namespace.
        /// </summary>
        private static string[] Items(XmlDocument form, string table)
        {
            return form.SelectNodes(table + "/my:Row/my:Item", RunFormHelper.My(form)).Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }

        [Fact]
        public void RowsAreInsertedCopiedMovedReplacedAndDeleted()
        {
            // On the sample rows Pears, Apples, Figs: Insert puts two empty rows at position 2,
            // and Copy appends the Pears and Figs rows to the empty Archive in that order. Move
            // puts Apples after Archive row 1, giving Pears, Apples, Figs. Replace overwrites Rows
            // row 1 with a copy of Archive row 3 (Figs) and leaves the source in place. Delete
            // drops both empty rows, and the last Copy, which has no /location, appends Pears to
            // the end of Archive.
            string output = RunFormHelper.Run(RunFormHelper.SampleForm,
                "Insert /parent=" + Rows + " /child=my:Row /posn=2 /count=2\n" +
                "Copy /sourcepath=" + Rows + "/my:Row[my:Item='Pears' or my:Item='Figs'] /destpath=/my:myFields/my:Archive /location=firstChild\n" +
                "Move /sourcepath=" + Rows + "/my:Row[my:Item='Apples'] /destpath=/my:myFields/my:Archive/my:Row[1] /location=after\n" +
                "Replace /xpathsrc=/my:myFields/my:Archive/my:Row[3] /xpathdest=" + Rows + "/my:Row[1]\n" +
                "Delete /xpath=" + Rows + "/my:Row[my:Item='']\n" +
                "Copy /sourcepath=/my:myFields/my:Archive/my:Row[1] /destpath=/my:myFields/my:Archive\n", "--dump");
            XmlDocument form = RunFormHelper.Dump(output);

            // The Insert line is the only one whose Result is checked, and it prints 2.
            Assert.Equal("2", RunFormHelper.Results(output)[0][0]);
            Assert.True(RunFormHelper.Results(output).All(r => r[1] == "true"));
            Assert.Equal(new[] { "Figs", "Figs" }, Items(form, Rows));
            Assert.Equal(new[] { "Pears", "Apples", "Figs", "Pears" }, Items(form, "/my:myFields/my:Archive"));
        }

        [Fact]
        public void TablesAreCopiedMovedAndSorted()
        {
            // Amounts are Pears 30, Apples 120 and Figs 7. CopyTable copies all three rows (Result
            // 3), and the numeric sort orders them 7, 30, 120. MoveTable moves only the two rows
            // above 20 (Result 2) and appends them, so Figs is the only row left in Rows. The
            // final sort, Item descending then Amount ascending, gives Pears, Pears, Figs, Apples,
            // Apples.
            string output = RunFormHelper.Run(RunFormHelper.SampleForm,
                "CopyTable /tablesrc=" + Rows + " /rowsrc=my:Row /tabledest=/my:myFields/my:Archive /rowdest=my:Row\n" +
                "SortTable /row=/my:myFields/my:Archive/my:Row /compare=my:Amount /type=number\n" +
                "MoveTable /tablesrc=" + Rows + " /rowsrc=my:Row[my:Amount > 20] /tabledest=/my:myFields/my:Archive /rowdest=my:Row\n" +
                "SortTable /row=/my:myFields/my:Archive/my:Row /compare=my:Item,my:Amount /order=desc,asc /type=text,number\n", "--dump");
            XmlDocument form = RunFormHelper.Dump(output);

            Assert.Equal(new[] { "3", "", "2", "" }, RunFormHelper.Results(output).Select(r => r[0]));
            Assert.Equal(new[] { "Figs" }, Items(form, Rows));
            Assert.Equal(new[] { "Pears", "Pears", "Figs", "Apples", "Apples" }, Items(form, "/my:myFields/my:Archive"));
            Assert.Equal(new[] { "30", "30", "7", "120", "120" },
                form.SelectNodes("/my:myFields/my:Archive/my:Row/my:Amount", RunFormHelper.My(form)).Cast<XmlNode>().Select(n => n.InnerText));
        }

        [Fact]
        public void ValuesAreSetNilledCopiedAndRead()
        {
            // SetValue writes every node its XPath selects, so all three Amount fields become 5;
            // the later SetValue with /nil=yes empties the date and flags it nil. GetIndex counts
            // from zero: in Apples the first p is at 1 and, with /pos=Last, the last one is at 2.
            // DelimitedList joins the Item texts with the separator, adding a space after it for
            // /space=After.
            string output = RunFormHelper.Run(RunFormHelper.SampleForm,
                "SetValue /xpath=" + Rows + "/my:Row/my:Amount /value=5\n" +
                "SetValue /xpath=/my:myFields/my:OrderDate /value=2026-12-18\n" +
                "SetValue /xpath=/my:myFields/my:OrderDate /nil=yes\n" +
                "CopyRichText /xpathsrc=/my:myFields/my:Notes /xpathdest=/my:myFields/my:Summary\n" +
                "GetIndex /xpathsrc=" + Rows + "/my:Row[2]/my:Item /string=p\n" +
                "GetIndex /xpathsrc=" + Rows + "/my:Row[2]/my:Item /string=p /pos=Last\n" +
                "DelimitedList /xpath=" + Rows + "/my:Row/my:Item /separator=, /space=After\n", "--dump");
            XmlDocument form = RunFormHelper.Dump(output);
            XmlNamespaceManager my = RunFormHelper.My(form);

            // Only GetIndex and DelimitedList print a Result; the four commands before them print
            // an empty one.
            Assert.Equal(new[] { "", "", "", "", "1", "2", "Pears, Apples, Figs" }, RunFormHelper.Results(output).Select(r => r[0]));
            Assert.Equal(3, form.SelectNodes(Rows + "/my:Row[my:Amount='5']", my).Count);
            XmlElement date = (XmlElement)form.SelectSingleNode("/my:myFields/my:OrderDate", my);
            Assert.Equal("", date.InnerText);
            // The nil flag is the XML Schema instance attribute, read by its namespace URI rather
            // than by a prefix.
            Assert.Equal("true", date.GetAttribute("nil", "http://www.w3.org/2001/XMLSchema-instance"));
            Assert.Equal("Deliver before noon", form.SelectSingleNode("/my:myFields/my:Summary", my).InnerText);
        }

        [Fact]
        public void MistakesInNodeCommandsAreReported()
        {
            // The first row's Amount carries an attribute that the table's sample row lacks
            string form = RunFormHelper.CopyOfSampleForm();
            // Rewriting template.xml in the copy adds unit="kg" to the Amount whose value starts
            // with 30, so that row's shape no longer matches the Archive's row and the CopyTable
            // into Archive fails its shape check.
            string template = Path.Combine(form, "template.xml");
            File.WriteAllText(template, File.ReadAllText(template).Replace("<my:Amount>30", "<my:Amount unit=\"kg\">30"));
            // One failing command per line, in the order of the errors array: a location outside
            // the four allowed, a source that selects nothing, a non-numeric and a zero count, an
            // Insert with neither /child nor /xpathsrc, row 5 of three, two compare fields against
            // the default single order and type, an unknown order, a missing compare field,
            // Customer and Remarks destinations that select nothing, and two copies whose row
            // shapes differ.
            string[][] results = RunFormHelper.Results(RunFormHelper.Run(form,
                "Copy /sourcepath=" + Rows + "/my:Row[1] /destpath=/my:myFields/my:Archive /location=inside\n" +
                "Move /sourcepath=" + Rows + "/my:Nothing /destpath=/my:myFields/my:Archive /location=lastChild\n" +
                "Insert /parent=" + Rows + " /child=my:Row /posn=second\n" +
                "Insert /parent=" + Rows + " /child=my:Row /count=0\n" +
                "Insert /parent=" + Rows + "\n" +
                "Delete /xpath=" + Rows + "/my:Row[5]\n" +
                "SortTable /row=" + Rows + "/my:Row /compare=my:Item,my:Amount\n" +
                "SortTable /row=" + Rows + "/my:Row /compare=my:Item /order=up\n" +
                "SortTable /row=" + Rows + "/my:Row /compare=my:Price\n" +
                "CopyTable /tablesrc=" + Rows + " /rowsrc=my:Row /tabledest=/my:myFields/my:Customer /rowdest=my:Row\n" +
                "CopyRichText /xpathsrc=/my:myFields/my:Notes /xpathdest=/my:myFields/my:Remarks\n" +
                "CopyTable /tablesrc=" + Rows + " /rowsrc=my:Row /tabledest=/my:myFields/my:Archive /rowdest=my:Row\n" +
                "CopyTable /tablesrc=" + Rows + " /rowsrc=my:Row[2] /tabledest=/my:myFields /rowdest=my:Rows\n"));
            // The copy is removed as soon as the output has been parsed, before any assertion can
            // fail.
            Directory.Delete(form, true);

            string[] errors =
            {
                "Invalid location value. Allowed values are firstChild, lastChild, before, and after.",
                "Failed to select the source node.",
                "Position must be \"last\" or a positive integer.",
                "Count must be a positive integer.",
                "You must include either /child or /xpathsrc.",
                "Could not locate field to delete.",
                "Parameter count mismatch for RelativeXPathToCompareField, SortOrder, and DataType.",
                "Optional order parameter has invalid value.",
                "Failed to select the comparison field: my:Price",
                "Failed to select the destination row to copy to.",
                "Failed to select the destination node to copy to.",
                "The table row of the source and destination must contain the same number of elements and attributes.",
                "The table row of the source and destination must contain the same number of elements and attributes."
            };
            // Equal counts show that each line printed exactly one Result block, so the message
            // checks below line up with the commands.
            Assert.Equal(errors.Length, results.Length);
            for (int i = 0; i < errors.Length; i++)
            {
                Assert.Equal("false", results[i][1]);
                // Contains rather than Equal, so the printed error may carry more text around the
                // expected message.
                Assert.Contains(errors[i], results[i][2]);
            }
        }
    }
}
