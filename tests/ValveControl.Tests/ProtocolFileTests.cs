using System;
using System.IO;
using Branelor.ValveControl.IO;
using Branelor.ValveControl.Models;
using Branelor.ValveControl.Utilities;
using Xunit;

namespace ValveControl.Tests
{
    public class ProtocolFileTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ValveControlTests_" + Guid.NewGuid().ToString("N"));

        public ProtocolFileTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private string Write(string content)
        {
            string file = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".csv");
            File.WriteAllText(file, content);
            return file;
        }

        private static string Header(string version = "Version: 1", string valves = "Valves: 3", string names = "Duration [ms],A,B,C") =>
            "sep=,\nValve Control Protocol\n" + version + "\n\n" + valves + "\n\nProtocol Name: Rinse\n\n" + names + "\n";

        [Fact]
        public void WrittenProtocolReadsBackTheSame()
        {
            Protocol protocol = new Protocol(3) { Label = "Rinse and dry" };
            protocol.ValveNames[0] = "Buffer, pH 7";
            protocol.ValveNames[2] = "Waste";
            ProtocolEntry first = protocol.CreateAndAppendEntry();
            first.Duration = new Time("1500 ms");
            first.ValveStates[0] = enValveState.Open;
            ProtocolEntry second = protocol.CreateAndAppendEntry();
            second.Duration = new Time("2 min");
            second.ValveStates[2] = enValveState.Open;
            string file = Path.Combine(folder, "protocol.csv");

            Assert.True(ProtocolWriter.WriteToFile(file, protocol).IsOK());
            var (result, read) = ProtocolReader.ReadFromFile(file);

            Assert.True(result.IsOK(), result.Message);
            Assert.Equal("Rinse and dry", read.Label);
            Assert.Equal(new[] { "Buffer, pH 7", "Valve 2", "Waste" }, read.ValveNames);
            Assert.Equal(2, read.Entries.Count);
            Assert.Equal(new Time("1500 ms"), read.Entries[0].Duration);
            Assert.Equal(new Time("2 min"), read.Entries[1].Duration);
            Assert.Equal(new[] { enValveState.Open, enValveState.Closed, enValveState.Closed }, read.Entries[0].ValveStates);
            Assert.Equal(new[] { enValveState.Closed, enValveState.Closed, enValveState.Open }, read.Entries[1].ValveStates);
        }

        [Theory]
        [InlineData("Version: 2", "Valves: 3", "Duration [ms],A,B,C", "1000,0,1,0", "Invalid version number (line 3)")]
        [InlineData("Version: x", "Valves: 3", "Duration [ms],A,B,C", "1000,0,1,0", "Invalid version line (line 3)")]
        [InlineData("Version: 1", "Valves: 0", "Duration [ms],A,B,C", "1000,0,1,0", "Invalid valve count (line 5)")]
        [InlineData("Version: 1", "Valves: 3", "Duration [ms],A,B", "1000,0,1,0", "Valve count does not match valve line (line 9)")]
        [InlineData("Version: 1", "Valves: 3", "Duration [ms],A,B,C", "1000,0,1,0\n500,0,2,0", "Error reading line 11")]
        [InlineData("Version: 1", "Valves: 3", "Names: A,B,C", "", "Header line for protocol entries is missing")]
        public void BrokenFileIsRefusedWithItsReason(string version, string valves, string names, string entries, string message)
        {
            var (result, protocol) = ProtocolReader.ReadFromFile(Write(Header(version, valves, names) + entries));

            Assert.False(result.IsOK());
            Assert.Equal(message, result.Message);
        }

        [Fact]
        public void MissingFileOrForeignHeaderIsRefused()
        {
            var (missing, _) = ProtocolReader.ReadFromFile(Path.Combine(folder, "none.csv"));
            var (foreign, protocol) = ProtocolReader.ReadFromFile(Write("sep=,\nSomething else\nVersion: 1\n"));

            Assert.Equal("File not found!", missing.Message);
            Assert.Equal("Not a valid Valve Control Protocol (line 2)", foreign.Message);
            Assert.Null(protocol);
        }

        [Fact]
        public void SemicolonFileWithoutSeparatorLineIsRead()
        {
            string content = "Valve Control Protocol;;\nVersion: 1\n\nValves: 2\n\nProtocol Name: Semi;;\n\nDuration [ms];In;Out\n250;1;0\n750;0;1\n";

            var (result, protocol) = ProtocolReader.ReadFromFile(Write(content));

            Assert.True(result.IsOK(), result.Message);
            Assert.Equal("Semi", protocol.Label);
            Assert.Equal(new[] { "In", "Out" }, protocol.ValveNames);
            Assert.Equal(new Time("750 ms"), protocol.Entries[1].Duration);
            Assert.Equal(enValveState.Open, protocol.Entries[1].ValveStates[1]);
        }

        [Fact]
        public void DefaultProtocolOpensOneValvePerTenSecondEntry()
        {
            Protocol protocol = Protocol.CreateDefaultProtocol(3);

            Assert.Equal("Protocol", protocol.Label);
            Assert.Equal(3, protocol.Entries.Count);
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(new Time("10 s"), protocol.Entries[i].Duration);
                for (int valve = 0; valve < 3; valve++)
                    Assert.Equal(valve == i ? enValveState.Open : enValveState.Closed, protocol.Entries[i].ValveStates[valve]);
            }
        }
    }
}
