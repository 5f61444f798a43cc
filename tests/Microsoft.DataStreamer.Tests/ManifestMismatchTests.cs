/*
 * Drives a workbook through a console and a simulated serial device to check that a manifest
 * differing from the workbook's replaces it only after a yes at the prompt. The first manifest
 * loads without asking, and a no keeps the current one. The same holds for a device's manifest and
 * for a companion app's during connect.
 */
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Microsoft.DataStreamer.Tests
{
    public class ManifestMismatchTests
    {
        private const string Weather = "#MANIFEST {\"id\":\"weather-1\",\"name\":\"Weather\",\"channels\":[{\"name\":\"Temp\"},{\"name\":\"Humidity\"}]}";
        private const string Soil = "#MANIFEST {\"id\":\"soil-2\",\"name\":\"Soil\",\"channels\":[{\"name\":\"Moisture\"}]}";

        /// <summary>
        /// A device's manifest asks from the port's thread while the console waits for a command;
        /// an app's asks while the console runs the connect command.
        /// </summary>
        [Fact]
        public async Task AManifestThatDiffersFromTheWorkbooksIsUsedOnlyWhenTheUserSaysYes()
        {
            using var device = new SerialDevice("COM51");
            using var excel = new ExcelConsole();
            await excel.Connect("Arduino Uno (COM51)");
            await excel.WaitFor("Arduino Uno (Connect)");
            device.Send(Weather);
            await excel.TypeUntil("show Manifest", "Id | weather-1");

            device.Send(Soil);
            await excel.WaitFor("[prompt]");
            excel.Type("n");
            await excel.TypeUntil("show Manifest", "Id | weather-1");
            device.Send(Soil);
            // The count rises with each prompt, so an already answered prompt cannot end the wait.
            await excel.WaitFor("[prompt]", 2);
            excel.Type("y");
            await excel.TypeUntil("show Manifest", "Id | soil-2");

            excel.Type("disconnect");
            await excel.Connect("Companion Sample");
            await excel.WaitFor("[prompt]", 3);
            excel.Type("n");
            await excel.TypeUntil("show Manifest", "Generated | 1");
            await excel.TypeUntil("sheets", "Data In, Data Out, Settings, Manifest");
            // No typed answer may have been handled as a command, so no printed line contains
            // Commands and none starts with Unknown command.
            Assert.DoesNotContain(excel.Printed, line => line?.Contains("Commands") == true || line?.StartsWith("Unknown command") == true);
        }
    }
}
