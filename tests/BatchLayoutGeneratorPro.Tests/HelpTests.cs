/*
 * Checks that the help lookup returns the guide from a Resources folder beside the built plug-in
 * assembly, and that the guide names every command.
 */
using System.IO;
using System.Linq;
using App.Licensing;
using Autodesk.AutoCAD.Runtime;
using BatchLayoutGeneratorPro.ViewModels;
using Xunit;

namespace BatchLayoutGeneratorPro.Tests
{
    public class HelpTests
    {
        /// <summary>GR_Help opens what FindHelpFile finds: the guide shipped beside the built plug-in.</summary>
        [Fact]
        public void HelpGuideIsFoundBesideThePluginAndNamesEveryCommand()
        {
            string path = HelpFile.FindHelpFile();

            Assert.Equal(Path.Combine(Path.GetDirectoryName(typeof(HelpFile).Assembly.Location), "Resources", HelpFile.HelpFileName), path);
            string guide = File.ReadAllText(path);
            // Reflection reads the CommandMethod attribute on each public method of Commands, so
            // adding a command fails this test until the guide mentions its global name.
            foreach (var command in typeof(Commands).GetMethods().SelectMany(m => m.GetCustomAttributes(typeof(CommandMethodAttribute), false)))
                Assert.Contains(((CommandMethodAttribute)command).GlobalName, guide);
        }
    }
}
