/*
 * Runs the XML, JSON, XSLT and processing-instruction commands through RunForm in --dump mode and
 * checks both the replies and the form XML written after them. The constructor builds one private
 * form folder per test. Run joins the commands into a script, splits the replies with ReplyPattern
 * into Result, Success and Error triples, and returns the raw output so RunFormHelper.Dump can
 * read the resulting form. AssertReply, Value and PiAttributes keep the assertions short, and
 * Dispose deletes the folder. Reply indices follow command order, so later commands often see what
 * earlier ones wrote.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

namespace Norrevik.Tests
{
    /// <summary>The XML, JSON, XSLT and processing-instruction commands, run through RunForm on a copy of the sample form
    /// with the files of tests/Forms/XmlTransforms added to it (its upgrade.xsl in place of the sample form's).</summary>
    public class XmlJsonTests : IDisposable
    {
        /// <summary>
        /// The namespace bound to my: in the form. SetXml values that declare it produce elements
        /// that the assertions' my: XPaths can find.
        /// </summary>
        private const string MyNs = "http://schemas.microsoft.com/office/infopath/2003/myXSD/2026-12-18T00:00:00";
        /// <summary>
        /// Multiline lets ^ match at each line start, and Singleline lets the lazy groups span line
        /// breaks, so multi-line XML results stay whole. Error ends before the next "Result: ",
        /// before a line starting with "&lt;" (the dumped form), or at the end of the text. For
        /// example, "Result: a\nSuccess: true\nError: \nResult: b" yields "a", "true", "".
        /// </summary>
        private static readonly Regex ReplyPattern = new Regex(@"^Result: (.*?)\nSuccess: ([^\n]*)\nError: (.*?)(?=\nResult: |\n<|\n?\z)", RegexOptions.Singleline | RegexOptions.Multiline);
        /// <summary>
        /// A unique folder per test, so the manifest edit in the swap test cannot reach any other
        /// test.
        /// </summary>
        private readonly string form = Path.Combine(Path.GetTempPath(), "xmljson-" + Guid.NewGuid().ToString("N"));

        public XmlJsonTests()
        {
            Directory.CreateDirectory(form);
            // The sample form is copied first and XmlTransforms second, with overwrite, so a
            // same-named file in the second folder replaces the sample's copy.
            foreach (string folder in new[] { RunFormHelper.SampleForm, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Forms", "XmlTransforms") })
            {
                foreach (string file in Directory.GetFiles(folder)) File.Copy(file, Path.Combine(form, Path.GetFileName(file)), true);
            }
        }

        public void Dispose()
        {
            Directory.Delete(form, true);
        }

        /// <summary>Runs the command lines; returns RunForm's output and each command's Result, Success and Error.</summary>
        private string Run(out string[][] replies, params string[] commands)
        {
            // The trailing newline ends the last command, and --dump adds the form XML to the
            // output after the replies.
            string output = RunFormHelper.Run(form, string.Join("\n", commands) + "\n", "--dump");
            replies = ReplyPattern.Matches(output).Cast<Match>().Select(m => new[] { m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value }).ToArray();
            // One reply per command keeps each reply's index equal to its command's index, and a
            // reply the pattern cannot split fails the test here.
            Assert.Equal(commands.Length, replies.Length);
            return output;
        }

        private static void AssertReply(string[] reply, string success, string errorStart = "")
        {
            Assert.Equal(success, reply[1]);
            // An empty errorStart demands an empty Error. Otherwise Error must begin with it,
            // compared ordinally, and the actual Error becomes the failure message.
            Assert.True(errorStart.Length > 0 ? reply[2].StartsWith(errorStart, StringComparison.Ordinal) : reply[2].Length == 0, reply[2]);
        }

        private static string Value(XmlDocument form, string xpath)
        {
            XmlNode node = form.SelectSingleNode(xpath, RunFormHelper.My(form));
            // Returns null when nothing matches, so a predicate in the XPath acts as a check: a
            // failed condition yields null instead of text.
            return node == null ? null : node.InnerText;
        }

        /// <summary>The pseudo-attributes of the named processing instruction before the root element.</summary>
        private static XmlElement PiAttributes(XmlDocument form, string name)
        {
            XmlDocument attributes = new XmlDocument();
            // Wraps the instruction's data in a dummy element so its pseudo-attributes parse as
            // XML attributes; for example, c="3" becomes <pi c="3"/>. A missing instruction throws
            // on .Value, and data that is not attribute syntax makes LoadXml throw.
            attributes.LoadXml("<pi " + form.SelectSingleNode("/processing-instruction('" + name + "')").Value + "/>");
            return attributes.DocumentElement;
        }

        [Fact]
        public void GetXmlReturnsOuterOrInnerXmlOfTheNodeInEitherDataSource()
        {
            string[][] r;
            Run(out r, "GetXml /xpath=/my:myFields/my:Rows", "GetXml /xpath=/my:myFields/my:Rows /inner=true",
                "GetXml /dsname=NorrevikRules /xpath=/NorrevikRules/View", "GetXml /xpath=/my:myFields/my:Nope");

            // The outer XML carries its own namespace declaration. With /inner=true the text
            // starts at the first my:Row and has no Rows tag.
            Assert.StartsWith("<my:Rows xmlns:my=", r[0][0]);
            Assert.Equal(3, Regex.Matches(r[0][0], "<my:Row>").Count);
            Assert.StartsWith("<my:Row xmlns:my=", r[1][0]);
            Assert.Equal(3, Regex.Matches(r[1][0], "<my:Item>").Count);
            Assert.DoesNotContain("Rows", r[1][0]);
            // The NorrevikRules data source uses unprefixed names, so its XPath needs no prefix.
            Assert.StartsWith("<View enabled=\"true\" current=\"Main\"", r[2][0]);
            // A path that selects nothing fails instead of returning empty text.
            AssertReply(r[3], "false", "Failed to select source field.");
        }

        [Fact]
        public void SetXmlSetsTheInnerXmlOfEveryDestinationNode()
        {
            string[][] r;
            XmlDocument dump = RunFormHelper.Dump(Run(out r,
                "SetXml /destpath=/my:myFields/my:Rows/my:Row/my:Item /value=<b>x</b><c>y</c>",
                "SetXml /destpath=/my:myFields/my:Archive /value=<my:wrap xmlns:my=\"" + MyNs + "\"><my:a>1</my:a><my:b>2</my:b></my:wrap> /excludesourceroot=true",
                "SetXml /destpath=/my:myFields/my:Nope /value=<a/>",
                "SetXml /destpath=/my:myFields/my:Customer /value=<a>"));

            // All three my:Item nodes receive both elements, because SetXml writes to every node
            // the path selects.
            AssertReply(r[0], "true");
            Assert.Equal(3, dump.SelectNodes("/my:myFields/my:Rows/my:Row/my:Item[b = 'x' and c = 'y']", RunFormHelper.My(dump)).Count);
            // /excludesourceroot=true drops the my:wrap element and keeps its children, so the
            // text is "1" + "2" = "12".
            Assert.Equal("12", Value(dump, "/my:myFields/my:Archive[not(my:wrap)][my:a and my:b]"));
            AssertReply(r[2], "false", "Unable to locate the destination node.");
            // "<a>" is not well-formed, and the failure leaves Customer empty.
            AssertReply(r[3], "false", "Unable to set the XML to the destination node(s).");
            Assert.Equal("", Value(dump, "/my:myFields/my:Customer"));
        }

        [Fact]
        public void GetValueReadsTheFirstNodeOrEvaluatesAndWritesEachNodeOfASet()
        {
            string[][] r;
            XmlDocument dump = RunFormHelper.Dump(Run(out r,
                "GetValue /xpath=/my:myFields/my:Rows",
                "GetValue /xpath=/my:myFields/my:Rows/my:Row/my:Item",
                "GetValue /xpath=sum(/my:myFields/my:Rows/my:Row/my:Amount) /eval=true",
                "GetValue /xpathsrc=/my:myFields/my:Rows/my:Row /xpath=concat(my:Item, '!') /eval=true /reldest=my:Item",
                "GetValue /xpath=/my:myFields/my:Rows/my:Row/my:Amount /reldest=/my:myFields/my:Total /append=true",
                "GetValue /xpath=/my:myFields/my:Nope /default=none",
                "GetValue /xpath=/my:myFields/my:Customer /append=true"));

            // Without /eval the first node's text is returned: all of Rows gives
            // "Pears30Apples120Figs7" and the Item set gives "Pears". sum gives 30 + 120 + 7 =
            // 157, and the two commands that write one node per row each report 3.
            Assert.Equal(new[] { "Pears30Apples120Figs7", "Pears", "157", "3", "3" }, r.Take(5).Select(x => x[0]));
            // /xpathsrc evaluates concat once per Row, with that Row as context, and writes the
            // result into the Row's relative my:Item.
            Assert.Equal("Pears!Apples!Figs!", string.Concat(dump.SelectNodes("//my:Item", RunFormHelper.My(dump)).Cast<XmlNode>().Select(n => n.InnerText)));
            // /append=true adds each Amount to Total in order: "30" + "120" + "7".
            Assert.Equal("301207", Value(dump, "/my:myFields/my:Total"));
            Assert.Equal("none", r[5][0]);
            // The /default value is still returned in the Result even though Success is false.
            AssertReply(r[5], "false", "Failed to select field.");
            // /append is refused when no /reldest is given.
            AssertReply(r[6], "false", "/append cannot be used without including /reldest.");
        }

        [Fact]
        public void JsonToXmlWritesTypedElementsForNestedObjectsAndArrays()
        {
            string[][] r;
            XmlDocument dump = RunFormHelper.Dump(Run(out r,
                "JsonToXml /xpath=/my:myFields/my:Archive /json={\"name\":\"Ann\",\"tags\":[\"a\",[1,2.5]],\"addr\":{\"city\":\"Oslo\",\"zip\":null},\"ok\":true,\"my key\":3}",
                "SetValue /xpath=/my:myFields/my:Customer /value=[{\"x\":1},{\"x\":2}]",
                "JsonToXml /xpath=/my:myFields/my:Total /json-xpath=/my:myFields/my:Customer",
                "JsonToXml /xpath=/my:myFields/my:Customer /json={\"a\" 1}",
                "JsonToXml /xpath=/my:myFields/my:Nope /json={}",
                "JsonToXml /xpath=/my:myFields/my:OrderDate/@xsi:nil /json={}"));

            XmlNode archive = dump.SelectSingleNode("/my:myFields/my:Archive", RunFormHelper.My(dump));
            // Each element gets a type attribute naming its JSON kind.
            Assert.Equal("object", archive.Attributes["type"].Value);
            Assert.Equal("Oslo", archive.SelectSingleNode("addr[@type = 'object']/city[@type = 'string']").InnerText);
            // A JSON null becomes an element with null="true".
            Assert.NotNull(archive.SelectSingleNode("addr/zip[@null = 'true']"));
            // Array items take the array's name plus "Item", and an array nested inside adds
            // "Item" again, giving tagsItemItem. Positions follow the JSON order.
            Assert.Equal("a", archive.SelectSingleNode("tags[@type = 'array']/tagsItem[1][@type = 'string']").InnerText);
            Assert.Equal("2.5", archive.SelectSingleNode("tags/tagsItem[2][@type = 'array']/tagsItemItem[2][@type = 'number']").InnerText);
            Assert.Equal("true", archive.SelectSingleNode("ok[@type = 'boolean']").InnerText);
            // A key that is not a valid XML name is encoded, with the space becoming _x0020_, and
            // the original key is kept in the name attribute.
            Assert.Equal("3", archive.SelectSingleNode("my_x0020_key[@name = 'my key']").InnerText);
            // /json-xpath reads the JSON text from the field written at [1], and the objects of
            // that top-level array become Item elements under Total.
            Assert.Equal(2, dump.SelectNodes("/my:myFields/my:Total[@type = 'array']/Item[@type = 'object']/x", RunFormHelper.My(dump)).Count);
            AssertReply(r[3], "false", "The specified value is not valid JSON.");
            AssertReply(r[4], "false", "Could not locate the destination node.");
            // [5] targets an xsi:nil attribute, and an attribute cannot hold elements.
            AssertReply(r[5], "false", "Destination node must be an element.");
        }

        [Fact]
        public void XmlToJsonFollowsTheTypeAttributesAndRefusesDuplicateKeys()
        {
            string[][] r;
            Run(out r,
                "JsonToXml /xpath=/my:myFields/my:Archive /json={\"name\":\"Ann\",\"tags\":[\"a\",[1,2.5]],\"addr\":{\"zip\":null},\"ok\":true,\"my key\":3}",
                "XmlToJson /xpath=/my:myFields/my:Archive",
                "XmlToJson /xpath=/my:myFields/my:Rows/my:Row[2]",
                "XmlToJson /xpath=/my:myFields/my:Rows",
                "XmlToJson /xpath=/my:myFields/my:Nope");

            // The object written at [0] comes back with its keys in alphabetical order. The
            // encoded key is restored from its name attribute, and the types come from the type
            // attributes, so 3 stays a number and null stays null.
            Assert.Equal("{\"addr\":{\"zip\":null},\"my key\":3,\"name\":\"Ann\",\"ok\":true,\"tags\":[\"a\",[1,2.5]]}", r[1][0]);
            // Without type attributes, the children of Row[2] become string members, "120"
            // included.
            Assert.Equal("{\"Item\":\"Apples\",\"Amount\":\"120\"}", r[2][0]);
            // Rows has three Row children, and repeated element names are refused as duplicate
            // keys.
            AssertReply(r[3], "false", "Objects cannot contain duplicate keys. Key found: \"Row\"");
            AssertReply(r[4], "false", "Could not locate a node at /my:myFields/my:Nope");
        }

        [Fact]
        public void TransformPlacesItsResultAsXmlStringOrAttachment()
        {
            string[][] r;
            XmlDocument dump = RunFormHelper.Dump(Run(out r,
                "Transform /xsltfile=rows.xsl /destpath=/my:myFields/my:Archive",
                "Transform /xsltfile=rows.xsl /destpath=/my:myFields/my:Archive /placement=append",
                "Transform /xsltfile=rows.xsl /destpath=/my:myFields/my:Archive /placement=Prepend /excluderoot=true",
                "Transform /xsltfile=items.xsl /destpath=/my:myFields/my:Customer /tostring=true /setresult=true",
                "Transform /xsltfile=items.xsl /sourcepath=/my:myFields/my:Rows/my:Row[2] /destpath=/my:myFields/my:Customer /format=string /placement=prepend",
                "Transform /xsltfile=items.xsl /sourcefile=orders.xml /destds=NorrevikRules /destpath=/NorrevikRules/Context/@filtered /tostring=true",
                "GetValue /dsname=NorrevikRules /xpath=/NorrevikRules/Context/@filtered",
                "Transform /xsltfile=declared.xsl /destpath=/my:myFields/my:Total /excluderoot=true",
                "Transform /xsltfile=rows.xsl /destpath=/my:myFields/my:OrderDate /format=base64 /resultfilename=rows.xml",
                "Transform /xsltfile=rows.xsl /destpath=/my:myFields/my:Summary /tostring=true /excluderoot=true /setresult=true"));

            // Every transform in this script must succeed.
            Assert.All(r, reply => AssertReply(reply, "true"));
            XmlNamespaceManager my = RunFormHelper.My(dump);
            // [0] places one Summary, [1] with /placement=append adds a second, and [2] with
            // excluderoot prepends only the three Line children, giving Line, Line, Line, Summary,
            // Summary. "Prepend" is accepted, so placement is matched without regard to case.
            Assert.Equal(new[] { "Line", "Line", "Line", "Summary", "Summary" }, dump.SelectNodes("/my:myFields/my:Archive/*", my).Cast<XmlNode>().Select(n => n.LocalName));
            Assert.Equal("Pears=30", Value(dump, "/my:myFields/my:Archive/my:Line[1]"));
            Assert.Equal(3, dump.SelectNodes("/my:myFields/my:Archive/my:Summary[2]/my:Line", my).Count);
            // /tostring=true with /setresult=true returns the output text as the Result and also
            // writes it as text into Customer.
            Assert.Equal("Pears;Apples;Figs;", r[3][0]);
            // [4] transforms only Row[2], giving "Apples;", and prepends it to the text left by
            // [3].
            Assert.Equal("Apples;Pears;Apples;Figs;", Value(dump, "/my:myFields/my:Customer"));
            // The output for orders.xml, rather than the form, goes into an attribute of
            // NorrevikRules, which requires /tostring=true; [6] reads it back.
            Assert.Equal("Kiwis;Limes;", r[6][0]);
            // excluderoot drops the root element of declared.xsl's output and leaves its children
            // in Total.
            Assert.Equal("3", Value(dump, "/my:myFields/my:Total[not(wrapper)]/my:Count"));
            // The base64 attachment is written into OrderDate and its xsi:nil attribute is
            // removed. The predicate makes Value return null if that attribute is still there.
            string attachment = Value(dump, "/my:myFields/my:OrderDate[not(@*[local-name() = 'nil'])]");
            Assert.StartsWith("x0lGQRQAAAAB", attachment);
            // The decoded bytes end with the UTF-8 text of the transform output.
            Assert.EndsWith("<my:Line>Figs=7</my:Line></my:Summary>", Encoding.UTF8.GetString(Convert.FromBase64String(attachment)));
            // With excluderoot and tostring together, the returned text starts at the first Line.
            Assert.StartsWith("<my:Line", r[9][0]);
        }

        [Fact]
        public void TransformResolvesIncludesAndDocumentsFromTheTemplateAndItsDataSources()
        {
            string[][] r;
            XmlDocument dump = RunFormHelper.Dump(Run(out r,
                "Transform /xsltfile=include.xsl /destpath=/my:myFields/my:Customer /tostring=true /setresult=true",
                "Transform /xsltfile=document.xsl /usedocument=true /destpath=/my:myFields/my:Total /tostring=true /setresult=true",
                "Transform /xsltfile=rows.xsl /usedocument=true /sourcepath=/my:myFields/my:Rows/my:Row[3] /destpath=/my:myFields/my:Archive /excluderoot=true",
                "Transform /xsltfile=document.xsl /destpath=/my:myFields/my:Total /tostring=true",
                "Transform /xsltfile=extension.xsl /destpath=/my:myFields/my:Total /tostring=true"));

            // include.xsl pulls in another stylesheet from the template folder.
            Assert.Equal("rows:3", r[0][0]);
            // /usedocument=true lets document.xsl use document() to read further documents.
            Assert.Equal("8.01|2", r[1][0]);
            // With /usedocument and /sourcepath the transform still covers only Row[3], and
            // excluderoot leaves its single Line in Archive.
            Assert.Equal("Figs=7", Value(dump, "/my:myFields/my:Archive[count(*) = 1]/my:Line"));
            // document() only with /usedocument; the InfoPath XSLT extension objects (xdMath ...) are not registered.
            AssertReply(r[3], "false", "An error occurred applying the XSL transform.");
            AssertReply(r[4], "false", "An error occurred applying the XSL transform.");
            // The failed transforms at [3] and [4] leave the value written at [1] in Total.
            Assert.Equal("8.01|2", Value(dump, "/my:myFields/my:Total"));
        }

        [Fact]
        public void TransformRefusesSettingsThatCannotBeCarriedOut()
        {
            string[][] r;
            XmlDocument dump = RunFormHelper.Dump(Run(out r,
                "Transform /xsltfile=rows.xsl /destpath=/my:myFields/my:Archive /placement=middle",
                "Transform /xsltfile=declared.xsl /destpath=/my:myFields/my:Archive",
                "Transform /xsltfile=items.xsl /tostring=true",
                "Transform /xsltfile=rows.xsl /destpath=/my:myFields/my:OrderDate/@xsi:nil",
                "Transform /xsltfile=rows.xsl /destpath=/my:myFields/my:Archive /format=base64",
                "Transform /xsltfile=rows.xsl /destpath=/my:myFields/my:Archive /sourceds=NorrevikRules /sourcefile=orders.xml",
                "Transform /xsltfile=rows.xsl /sourcepath=/my:Nope /destpath=/my:myFields/my:Archive",
                "Transform /xsltfile=rows.xsl /destpath=/my:myFields/my:Nope",
                "Transform /xsltfile=orders.xml /destpath=/my:myFields/my:Archive",
                "Transform /xsltfile=rows.xsl /destpath=/my:myFields/my:Archive /format=json"));

            // One expected error per command, in order, and the loop below compares each Error by
            // prefix.
            string[] errors =
            {
                "Invalid placement value: middle. Allowed values are: append, prepend, replace",
                "The XSL omit-xml-declaration option must be set unless the tostring or excluderoot option is specified as true.",
                "The tostring argument cannot be 'true' when the destination node is a root node.",
                "The tostring argument must be 'true' when the destination node is a non-element.",
                "resultfilename cannot be blank if format is base64",
                "/sourceds and /sourcefile cannot both be specified.",
                "Failed to select the source node.",
                "Failed to select the destination node.",
                "An error occurred loading the XSL transform.",
                "Invalid format value: json",
            };
            for (int i = 0; i < errors.Length; i++) AssertReply(r[i], "false", errors[i]);
            // None of the refused transforms that target Archive leaves any content there.
            Assert.Equal("", dump.SelectSingleNode("/my:myFields/my:Archive", RunFormHelper.My(dump)).InnerXml);
        }

        [Fact]
        public void InsertPiAddsAProcessingInstructionBeforeTheRootOnlyOnceUnlessUpdating()
        {
            string[][] r;
            XmlDocument dump = RunFormHelper.Dump(Run(out r,
                "InsertPi /name=qrules-test /data=a=\"1\"", "InsertPi /name=qrules-test /data=b=\"2\"",
                "InsertPi /name=qrules-test /data=c=\"3\" /update=true",
                "InsertPi /name=marker /data=x /dsname=NorrevikRules", "GetXml /dsname=NorrevikRules /xpath=/processing-instruction('marker')"));

            // Only the second insert fails, because the first already created an instruction with
            // that name and /update was not given.
            Assert.Equal(new[] { "true", "false", "true", "true", "true" }, r.Select(reply => reply[1]));
            Assert.Equal("The specified PI already exists", r[1][2]);
            // /update=true rewrites the existing instruction instead of adding another, and the
            // instruction sits directly before the root element.
            Assert.Equal(1, dump.SelectNodes("/processing-instruction('qrules-test')").Count);
            Assert.Equal("qrules-test", dump.DocumentElement.PreviousSibling.Name);
            // After the update the instruction holds c="3".
            Assert.Equal("3", PiAttributes(dump, "qrules-test").GetAttribute("c"));
            // /dsname targets the NorrevikRules data source, and GetXml of the instruction returns
            // its markup.
            Assert.Equal("<?marker x?>", r[4][0]);
        }

        [Fact]
        public void RemovePiRemovesTheNamedProcessingInstruction()
        {
            string[][] r;
            XmlDocument dump = RunFormHelper.Dump(Run(out r, "RemovePi /name=mso-application", "RemovePi /name=mso-application"));

            AssertReply(r[0], "true");
            // Removing an instruction that is no longer there fails.
            AssertReply(r[1], "false", "The specified processing-instruction was not found.");
            Assert.Null(dump.SelectSingleNode("/processing-instruction('mso-application')"));
            // Only the named instruction is removed, and the other one stays.
            Assert.NotNull(dump.SelectSingleNode("/processing-instruction('mso-infoPathSolution')"));
        }

        [Fact]
        public void RelinkRewritesHrefVersionAndUrnOfTheInfoPathProcessingInstruction()
        {
            string[][] r;
            XmlDocument dump = RunFormHelper.Dump(Run(out r,
                "Relink /href=http://server/forms/orders.xsn /version=2.0.0.5 /urn=urn:new:form", "Relink /href=x.xsn /version=2.0"));

            // href and solutionVersion are rewritten, /urn sets name, and productVersion keeps its
            // value.
            XmlElement pi = PiAttributes(dump, "mso-infoPathSolution");
            Assert.Equal(new[] { "http://server/forms/orders.xsn", "2.0.0.5", "urn:new:form", "14.0.0" },
                new[] { "href", "solutionVersion", "name", "productVersion" }.Select(pi.GetAttribute));
            // A two-part version such as 2.0 is refused.
            AssertReply(r[1], "false", "Invalid version number: '2.0'");

            // In this second run the instruction is removed first, so the Relink after it finds
            // none.
            Run(out r, "RemovePi /name=mso-infoPathSolution", "Relink /href=x.xsn");
            AssertReply(r[1], "false", "The mso-infoPathSolution processing instruction could not be found");
        }

        [Fact]
        public void SwapDomWithDocumentPutsTheFetchedDocumentUpgradedInPlaceOfTheForm()
        {
            // A file connection holds the GetDocument answer; the DBXL web service itself is not asked.
            string manifest = Path.Combine(form, "manifest.xsf");
            // Adds a data object named GetDoc, whose file adapter points at getdocument.xml, just
            // before the closing dataObjects tag of the copied manifest.
            File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("</xsf:dataObjects>",
                "<xsf:dataObject name=\"GetDoc\" schema=\"\" initOnLoad=\"no\"><xsf:query><xsf:xmlFileAdapter fileUrl=\"getdocument.xml\" name=\"GetDoc\"></xsf:xmlFileAdapter></xsf:query></xsf:dataObject></xsf:dataObjects>"));
            string[][] r;
            XmlDocument dump = RunFormHelper.Dump(Run(out r,
                "SwapDomWithDocument /getdocument=GetDoc /docid=7 /upgradedocument=true",
                "GetValue /dsname=NorrevikRules /xpath=/NorrevikRules/@isSwappingDom",
                "SwapDomWithDocument /getdocument=GetDoc /docid=seven", "SwapDomWithDocument /getdocument=NoSuch /docid=7"));

            AssertReply(r[0], "true");
            // The fields now come from the fetched document, and the value "upgraded" in Archive
            // is expected from the upgrade step that /upgradedocument=true requests.
            Assert.Equal("Old Co|Plums|upgraded", string.Join("|", new[] { "my:Customer", "my:Rows/my:Row/my:Item", "my:Archive" }.Select(x => Value(dump, "/my:myFields/" + x))));
            // Total, which exists in the form before the swap, is absent afterwards.
            Assert.Null(dump.SelectSingleNode("/my:myFields/my:Total", RunFormHelper.My(dump)));
            // The swap adds an instruction recording the document's id, name and author.
            XmlElement dbxl = PiAttributes(dump, "NorrevikDBXL");
            Assert.Equal("7|Order 7|ann", dbxl.GetAttribute("docid") + "|" + dbxl.GetAttribute("name") + "|" + dbxl.GetAttribute("author"));
            // Once the swap has finished, the isSwappingDom flag reads false.
            Assert.Equal("false", r[1][0]);
            // A non-numeric docid is refused, and at [3] an unknown data source name fails with
            // the message shown.
            AssertReply(r[2], "false", "Invalid document id: seven");
            AssertReply(r[3], "false", "Error: The specified secondary DOM is not present.");
        }
    }
}
