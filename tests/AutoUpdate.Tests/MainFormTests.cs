using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static AutoUpdate.Tests.Harness;

namespace AutoUpdate.Tests
{
    /// <summary>
    /// The main window as Program.Main starts it on the sample machine (stubs/machine).
    /// </summary>
    public class MainFormTests
    {
        [Fact]
        public void StartShowsLocalisedWindowAndWhatWasFound()
        {
            new Machine();
            using (App app = new App())
            {
                string[] texts = app.Ui((f, a) => new[] { f.Text, Control(f, "lbUpdate").Text, Control(f, "txtLog").Text });
                Assert.Equal("AutoUpdate Tool", texts[0]);
                Assert.Equal("Update", texts[1]);
                Assert.Contains("GML program is installed.And Version is: 1.0.0", texts[2]);
                Assert.Contains("GPL program is not installed.", texts[2]);
                Assert.Contains("NX is installed. And found addon installed.", texts[2]);
                Assert.Contains("AutoCAD is installed. And not found addon installed.", texts[2]);
                Assert.Contains("SolidWorks is not installed.", texts[2]);
            }
        }
    }
}
