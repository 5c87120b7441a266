/*
 * Tests the image and attachment commands on a copy of the sample form whose template gains two
 * pictures and two file attachments, each list ending in an empty element. The static fields build
 * this data once, through Picture, which draws and encodes a bitmap, and Attachment, which wraps
 * text in InfoPath's attachment header, both returning base64. Run makes a fresh copy through
 * Form, runs the commands with --dump, deletes the copy and returns the answer rows with the
 * dumped form, so each test starts from the same data.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Xunit;

namespace Norrevik.Tests
{
    /// <summary>AlterImage, GetAttachmentAttribute, EncodeBase64 and DecodeBase64 on pictures and file attachments in a form.</summary>
    public class ImageAttachmentTests
    {
        /// <summary>
        /// Pictures of different sizes and formats, a 40x20 PNG and a 30x60 JPEG, so that resizing
        /// and conversion can be told apart.
        /// </summary>
        static readonly string Png = Picture(40, 20, ImageFormat.Png);
        static readonly string Jpeg = Picture(30, 60, ImageFormat.Jpeg);
        /// <summary>
        /// Attachments with different names and contents, and Data holds XML so that DecodeBase64
        /// can parse it.
        /// </summary>
        static readonly string Notes = Attachment("notes.txt", "hello");
        static readonly string Data = Attachment("data.xml", "<a><b>1</b></a>");

        static string Picture(int width, int height, ImageFormat format)
        {
            using (Bitmap bitmap = new Bitmap(width, height))
            using (MemoryStream stream = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.Clear(Color.White);
                    // A white background with a blue ellipse inset 2 pixels and a red diagonal
                    // from corner to corner.
                    g.FillEllipse(Brushes.Blue, 2, 2, width - 4, height - 4);
                    g.DrawLine(Pens.Red, 0, height - 1, width - 1, 0);
                }
                bitmap.Save(stream, format);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        /// <summary>InfoPath's file attachment: C7 49 46 41, header size 20, version 1, 0, file size, name length with its
        /// terminator (UTF-16 characters), the UTF-16 name, then the file.</summary>
        static string Attachment(string name, string text)
        {
            // The content is UTF-8, so the stored size of ASCII text equals its length: hello is 5
            // bytes.
            byte[] file = Encoding.UTF8.GetBytes(text);
            using (MemoryStream stream = new MemoryStream())
            {
                BinaryWriter writer = new BinaryWriter(stream);
                writer.Write(new byte[] { 0xC7, 0x49, 0x46, 0x41 });
                // Each value is written as a 4-byte little-endian uint, and the name length counts
                // the terminator, so the 9-character notes.txt is written as 10.
                foreach (int value in new[] { 20, 1, 0, file.Length, name.Length + 1 }) writer.Write((uint)value);
                // Encoding.Unicode is UTF-16 little-endian at 2 bytes per character, so notes.txt
                // with its terminator takes 20 bytes.
                writer.Write(Encoding.Unicode.GetBytes(name + "\0"));
                writer.Write(file);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        /// <summary>A copy of the sample form holding two pictures and two attachments, each followed by a blank one.</summary>
        static string Form()
        {
            string folder = RunFormHelper.CopyOfSampleForm();
            string template = Path.Combine(folder, "template.xml");
            // The new elements go just before the closing root tag, so they follow every field
            // already there.
            File.WriteAllText(template, File.ReadAllText(template).Replace("</my:myFields>",
                "<my:Pictures><my:Picture>" + Png + "</my:Picture><my:Picture>" + Jpeg + "</my:Picture><my:Picture/></my:Pictures>" +
                "<my:Files><my:File>" + Notes + "</my:File><my:File>" + Data + "</my:File><my:File/></my:Files></my:myFields>"));
            return folder;
        }

        /// <summary>Result, Success and Error of each command RunForm ran.</summary>
        static string[][] Run(string commands, out XmlDocument form)
        {
            string folder = Form();
            string output = RunFormHelper.Run(folder, commands, "--dump");
            // The copy can be deleted before parsing, because everything the assertions need is in
            // the output text.
            Directory.Delete(folder, true);
            form = RunFormHelper.Dump(output);
            return RunFormHelper.Results(output);
        }

        static void AssertImage(string base64, int width, int height, ImageFormat format)
        {
            using (Image image = Image.FromStream(new MemoryStream(Convert.FromBase64String(base64))))
            {
                Assert.Equal(new Size(width, height), image.Size);
                // Comparing RawFormat GUIDs checks the encoded format, not just that the data
                // decodes as some image.
                Assert.Equal(format.Guid, image.RawFormat.Guid);
            }
        }

        static string Field(XmlDocument form, string xpath)
        {
            // SelectSingleNode returns null when nothing matches, so a missing node ends the test
            // with an exception here.
            return form.SelectSingleNode(xpath, RunFormHelper.My(form)).InnerText;
        }

        [Fact]
        public void AlterImageResizesAndConvertsPictures()
        {
            XmlDocument form;
            // The first command line has no index, so it matches all three Picture elements, and
            // the later lines act on Picture[1] after it has been resized.
            string[][] r = Run(
                "AlterImage /imagexpath=/my:myFields/my:Pictures/my:Picture /width=10 /maintainproportions=true\n" +
                "AlterImage /imagexpath=/my:myFields/my:Pictures/my:Picture[1] /format=tif\n" +
                "AlterImage /imagexpath=/my:myFields/my:Pictures/my:Picture[1] /height=4 /maintainproportions=true\n" +
                "AlterImage /image=" + Jpeg + " /format=gif /width=7 /height=9\n" +
                "AlterImage /image=" + Png + " /format=jpeg /quality=5\n" +
                "AlterImage /image=" + Png + " /format=jpeg /quality=100\n", out form);

            Assert.All(r, c => Assert.Equal("true", c[1]));
            // Two pictures changed: the empty third one is left out of the count.
            Assert.Equal("2", r[0][0]);
            string picture1 = Field(form, "/my:myFields/my:Pictures/my:Picture[1]");
            Assert.StartsWith("SUkq", picture1);
            // Picture[1] went from 40x20 to 10x5 at width 10 in proportion, then to TIFF, then to
            // 8x4 at height 4 in proportion, staying TIFF.
            AssertImage(picture1, 8, 4, ImageFormat.Tiff);
            // Picture[2] went from 30x60 to 10x20.
            AssertImage(Field(form, "/my:myFields/my:Pictures/my:Picture[2]"), 10, 20, ImageFormat.Jpeg);
            Assert.Equal("", Field(form, "/my:myFields/my:Pictures/my:Picture[3]"));
            // With /image the result is returned instead of stored, and giving both sides without
            // maintainproportions sets the size exactly, 7x9.
            AssertImage(r[3][0], 7, 9, ImageFormat.Gif);
            AssertImage(r[4][0], 40, 20, ImageFormat.Jpeg);
            AssertImage(r[5][0], 40, 20, ImageFormat.Jpeg);
            // The same picture encodes shorter at quality 5 than at quality 100.
            Assert.True(r[4][0].Length < r[5][0].Length);
        }

        [Fact]
        public void AlterImageRefusesWrongSettingsAndData()
        {
            XmlDocument form;
            string picture = "/imagexpath=/my:myFields/my:Pictures/my:Picture[1]";
            string[][] r = Run(
                "AlterImage " + picture + " /format=xyz\n" +
                "AlterImage " + picture + " /quality=0\n" +
                "AlterImage " + picture + " /width=0\n" +
                "AlterImage " + picture + " /width=5 /height=5 /maintainproportions=true\n" +
                "AlterImage /image=abc\n" +
                "AlterImage /image=" + Png + " " + picture + "\n" +
                "AlterImage /width=5\n" +
                "AlterImage /imagexpath=/my:myFields/my:Pictures/my:Picture[3] /width=5\n" +
                "AlterImage /imagexpath=/my:myFields/my:Files/my:File[1] /width=5\n", out form);

            Assert.All(r, c => Assert.Equal("false", c[1]));
            Assert.Contains("Invalid image format: xyz", r[0][2]);
            Assert.StartsWith("/quality must be greater than 0", r[1][2]);
            Assert.StartsWith("Height and width must be greater than 0", r[2][2]);
            Assert.StartsWith("Cannot use /maintainproportions=true", r[3][2]);
            Assert.StartsWith("Invalid image data: abc", r[4][2]);
            Assert.StartsWith("/image cannot be specified at the same time", r[5][2]);
            Assert.StartsWith("/image or /imagexpath must be specified", r[6][2]);
            // An empty picture node matches but holds no image, so the command reports 0 with a
            // warning and still fails.
            Assert.Equal("0", r[7][0]);
            Assert.StartsWith("Warning: No images were found", r[7][2]);
            // A file attachment is not image data, and the message echoes the start of its base64.
            Assert.StartsWith("Invalid image data: x0lG", r[8][2]);
            // Picture[1] is unchanged, so none of the failing commands wrote to it.
            Assert.Equal(Png, Field(form, "/my:myFields/my:Pictures/my:Picture[1]"));
        }

        [Fact]
        public void GetAttachmentAttributeReadsAttachmentsAndPictures()
        {
            XmlDocument form;
            string[] attrs = { "Name", "Ext", "Size", "File" };
            // Four fields times four attributes in field order give groups of four: File[1] in
            // r[0] to r[3], File[2] in r[4] to r[7], Picture[1] in r[8] to r[11] and Picture[2] in
            // r[12] to r[15].
            string commands = string.Concat(new[] { "File[1]", "File[2]", "Picture[1]", "Picture[2]" }.SelectMany(field => attrs.Select(attr =>
                "GetAttachmentAttribute /xpath=/my:myFields/my:" + (field.StartsWith("File") ? "Files/my:" : "Pictures/my:") + field + " /attr=" + attr + "\n")));
            string[][] r = Run(commands, out form);

            Assert.All(r, c => Assert.Equal("true", c[1]));
            // For an attachment, Ext has no dot, Size is the byte count of the file inside, and
            // File is that content in base64.
            Assert.Equal(new[] { "notes.txt", "txt", "5", Convert.ToBase64String(Encoding.UTF8.GetBytes("hello")) }, r.Take(4).Select(c => c[0]));
            // data.xml holds 15 bytes, the length of its UTF-8 text.
            Assert.Equal(new[] { "data.xml", "xml", "15" }, r.Skip(4).Take(3).Select(c => c[0]));
            // A picture is reported as Picture with an extension for its format, here with a
            // leading dot. Size is the decoded byte count, and File is the stored value unchanged.
            Assert.Equal(new[] { "Picture.png", ".png", Convert.FromBase64String(Png).Length.ToString(), Png }, r.Skip(8).Take(4).Select(c => c[0]));
            Assert.Equal(new[] { "Picture.jpg", ".jpg" }, r.Skip(12).Take(2).Select(c => c[0]));
        }

        [Fact]
        public void GetAttachmentAttributeRefusesBlankAttachmentsAndUnknownAttributes()
        {
            XmlDocument form;
            string[][] r = Run(
                "GetAttachmentAttribute /xpath=/my:myFields/my:Files/my:File[3] /attr=Name\n" +
                "GetAttachmentAttribute /xpath=/my:myFields/my:Files/my:File[1] /attr=Colour\n" +
                "GetAttachmentAttribute /xpath=/my:myFields/my:Files/my:File[9] /attr=Name\n" +
                "GetAttachmentAttribute /xpath=/my:myFields/my:Files/my:File[1]\n", out form);

            Assert.All(r, c => Assert.Equal("false", c[1]));
            // An empty element is found but refused as blank, while a position past the end fails
            // when the node is selected.
            Assert.Equal("The attachment node is blank.", r[0][2]);
            Assert.Equal("An invalid attribute was specified.", r[1][2]);
            Assert.StartsWith("Failed to select the attachment node.", r[2][2]);
            Assert.StartsWith("Required parameter unspecified: attr.", r[3][2]);
        }

        [Fact]
        public void EncodeBase64AndDecodeBase64CarryDataThroughAttachments()
        {
            XmlDocument form;
            string file3 = "/my:myFields/my:Files/my:File[3]";
            // File[3] starts empty, and the first command fills it with Row[1] encoded as an
            // attachment, which the next two commands read back.
            string[][] r = Run(
                "EncodeBase64 /path=/my:myFields/my:Rows/my:Row[1] /resultxpath=" + file3 + "\n" +
                "GetAttachmentAttribute /xpath=" + file3 + " /attr=Name\n" +
                "DecodeBase64 /sourcepath=" + file3 + " /destpath=/my:myFields/my:Archive\n" +
                "EncodeBase64 /path=/my:myFields/my:Rows/my:Row[2]/my:Item /asxml=false /filename=fruit.txt\n" +
                "DecodeBase64 /sourcepath=/my:myFields/my:Files/my:File[1] /asxml=false\n" +
                "DecodeBase64 /sourcepath=/my:myFields/my:Files/my:File[2] /destpath=/my:myFields/my:Customer /excludesourceroot=false\n", out form);

            Assert.All(r, c => Assert.Equal("true", c[1]));
            Assert.StartsWith("x0lG", r[0][0]);
            // Without /filename the attachment is named file.xml.
            Assert.Equal("file.xml", r[1][0]);
            // Row[1]'s children land under Archive while the Row element itself is dropped, since
            // no excludesourceroot was given.
            Assert.Equal("Pears", Field(form, "/my:myFields/my:Archive/my:Item"));
            Assert.Equal("30", Field(form, "/my:myFields/my:Archive/my:Amount"));
            // With /asxml=false and /filename, the node's text is wrapped as an attachment named
            // fruit.txt, byte for byte what Attachment builds.
            Assert.Equal(Attachment("fruit.txt", "Apples"), r[3][0]);
            // With /asxml=false and no destination, the attachment's content is returned as text.
            Assert.Equal("hello", r[4][0]);
            // /excludesourceroot=false keeps the a element, so the value is found at a/b under
            // Customer.
            Assert.Equal("1", Field(form, "/my:myFields/my:Customer/a/b"));
        }

        [Fact]
        public void EncodeBase64AndDecodeBase64RefuseMissingNodesAndBadData()
        {
            XmlDocument form;
            string notes = "/sourcepath=/my:myFields/my:Files/my:File[1]";
            string[][] r = Run(
                "EncodeBase64 /path=/my:myFields/my:Nothing\n" +
                "DecodeBase64 " + notes + "\n" +
                "DecodeBase64 " + notes + " /asxml=false /destpath=/my:myFields/my:Archive\n" +
                "DecodeBase64 " + notes + " /asxml=false /excludesourceroot=true\n" +
                "DecodeBase64 /sourcepath=/my:myFields/my:Nothing /asxml=false\n" +
                "DecodeBase64 /sourcepath=/my:myFields/my:Rows/my:Row[1]/my:Item /asxml=false\n" +
                "DecodeBase64 " + notes + " /destpath=/my:myFields/my:Archive\n", out form);

            Assert.All(r, c => Assert.Equal("false", c[1]));
            Assert.StartsWith("Failed to select the source node.", r[0][2]);
            // With asxml left at its default, a destination is required.
            Assert.StartsWith("destpath must be specified if asxml is true", r[1][2]);
            Assert.StartsWith("destds and destpath must not be specified if asxml is false.", r[2][2]);
            Assert.StartsWith("excludesourceroot must not be specified if asxml is false.", r[3][2]);
            // A missing source node and a node holding non-base64 text fail with different
            // messages.
            Assert.StartsWith("Unable to locate base64 data source node.", r[4][2]);
            Assert.StartsWith("The source value does not appear to be a valid Base64 value.", r[5][2]);
            // notes.txt holds plain text, so writing it into the form as XML fails.
            Assert.StartsWith("An error occurred setting the destination XML", r[6][2]);
            // Archive stays empty, so none of the failing commands wrote into it.
            Assert.Equal("", Field(form, "/my:myFields/my:Archive"));
        }
    }
}
