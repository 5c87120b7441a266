using System.Xml;
using Xunit;

namespace Norrevik.Tests
{
    public class RunFormTests
    {
        [Fact]
        public void SetValueThroughTheCommandNodeChangesTheField()
        {
            string output = RunFormHelper.Run(RunFormHelper.SampleForm, "SetValue /xpath=/my:myFields/my:Customer /value=42\nNoSuchCommand\n", "--dump");

            Assert.Contains("Success: true", output);
            Assert.Contains("Error: Invalid command specified: NoSuchCommand", output);
            XmlDocument form = RunFormHelper.Dump(output);
            Assert.Equal("42", form.SelectSingleNode("/my:myFields/my:Customer", RunFormHelper.My(form)).InnerText);
        }
    }
}
