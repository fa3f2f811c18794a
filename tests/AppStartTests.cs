/*
 * Drives the App, logging and INI code through xUnit tests, feeding launch arguments and checking
 * the static App values they fill. Because those values are static and shared, tests that change
 * ViewerModule set it back to FileTransfer before returning. The tests also check the log file
 * name and contents, the per-transfer flags kept by transfer id, and INI round trips for plain and
 * Unicode text.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ObbeZa.Tests
{
    public class AppStartTests
    {
        public AppStartTests()
        {
            // xUnit builds a new instance for each test, so this setup runs before every test.
            TestData.Use();
        }

        [Fact]
        public void LaunchArgumentsFillAppValuesInReadmeOrder()
        {
            // 26 arguments in the order the assertions below expect; the module is given by name
            // here and by number in a later test.
            App.ReadLaunchArguments(new[] { "Helpdesk", "commandline", "4", "Office%20PC%C3%A9", "HOSTMAC", "7.6.2", "1",
                "broker.local", "tok", "proxy.local", "topic", "user@x", "VIEWERID", "u1", "VMAC", "1234", "osuser", "ospass",
                "127.0.0.1", "5500", "My PC", "", "", "true", "false", TestData.DataPath });

            Assert.Equal(26, App.NoOfArguements);
            Assert.Equal("Helpdesk", App.strProductname);
            Assert.Equal(ModuleType.CommandLine, App.ViewerModule);
            Assert.Equal(4, App.connType);
            // The host description arrives percent-encoded as UTF-8; both the decoded and the raw
            // form are kept.
            Assert.Equal("Office PCé", App.decodedhostdesc);
            Assert.Equal("Office%20PC%C3%A9", App.encodinghostdesc);
            Assert.True(App.IsSpecialCharacter(App.decodedhostdesc));
            Assert.False(App.IsSpecialCharacter("Office-PC_2"));
            Assert.Equal("7.6.2", App.hostVersion);
            Assert.Equal("broker.local", App.WebSocketBroker);
            Assert.Equal("VIEWERID", App.MACID);
            Assert.Equal(5500, App.port);
            Assert.True(App.suiteLaunch);
            Assert.Equal(TestData.DataPath, App.dataPath);
        }

        [Fact]
        public void FewArgumentsLeaveTheRestEmpty()
        {
            // With only two arguments, the values after them are expected to come back as 0 or an
            // empty string rather than fail.
            App.ReadLaunchArguments(new[] { "JALVERA", "Printer" });
            Assert.Equal(2, App.NoOfArguements);
            Assert.Equal(ModuleType.Printer, App.ViewerModule);
            Assert.Equal(0, App.connType);
            Assert.Equal(string.Empty, App.hostMacID);
            App.ViewerModule = ModuleType.FileTransfer;
        }

        [Fact]
        public void AModuleNumberThatNamesNoModuleKeepsFileTransfer()
        {
            // "5" maps to no module, so FileTransfer stays; "2" maps to CommandLine.
            App.ReadLaunchArguments(new[] { "JALVERA", "5", "2" });
            Assert.Equal(ModuleType.FileTransfer, App.ViewerModule);
            App.ReadLaunchArguments(new[] { "JALVERA", "2", "2" });
            Assert.Equal(ModuleType.CommandLine, App.ViewerModule);
            App.ViewerModule = ModuleType.FileTransfer;
        }

        [Fact]
        public void LogLinesGoToAFileThatOldLogCleanupRecognises()
        {
            RPCFTLog.WriteLogFile("first line");
            RPCFTLog.WriteLogFileWSstring("{\"success_code\":\"202\"}");

            string log = Directory.GetFiles(App.dataPath, "RPCFTlogfile_*.txt").Single();
            string[] parts = Path.GetFileNameWithoutExtension(log).Split('_');
            // The third underscore-separated part of the file name is a timestamp in
            // ddMMyyyyHHmmss form, which must fall within the last day.
            DateTime stamp = DateTime.ParseExact(parts[2], "ddMMyyyyHHmmss", System.Globalization.CultureInfo.InvariantCulture);
            Assert.True((DateTime.Now - stamp).TotalDays < 1);
            string text = File.ReadAllText(log);
            Assert.Contains("first line", text);
            Assert.Contains("success_code", text);
        }

        [Fact]
        public void PerTransferFlagsDefaultAndClearAfterTransfer()
        {
            // Transfer 7 has no entries yet, so the defaults apply: not stopped, socket free.
            Assert.False(App.GetstopFT(7));
            Assert.True(App.GetIsWebSocketFree(7));
            App.stopFTDic[7] = true;
            App.H2VStopDic[7] = true;
            App.IsWebSocketFreeDic[7] = false;
            App.CheckIsUdpConnection(7);
            Assert.False(App.GetIsUdpConnection(7));

            App.ClearAllValuesFromDicAfterTransfer(7);
            Assert.False(App.GetstopFT(7));
            Assert.False(App.GetH2VStop(7));
            // After clearing, the socket reads as not free until UpdateSocketFreeDic marks it free
            // again.
            Assert.False(App.GetIsWebSocketFree(7));
            App.UpdateSocketFreeDic(7);
            Assert.True(App.GetIsWebSocketFree(7));
        }

        [Fact]
        public void IniFilesReadWhatWasWrittenPerSection()
        {
            IniFile ini = new IniFile("JALVERASettings.ini");
            ini.Write("FTSessionID", "s1", "HOSTMAC");
            ini.Write("FTSessionID", "s2", "OTHER");
            ini.Write("FTSessionID", "s3", "hostmac");
            // Keys and sections are matched without regard to case, so "s3" overwrote "s1" and
            // "OTHER" keeps "s2".
            Assert.Equal("s3", ini.Read("ftsessionid", "HOSTMAC"));
            // A bare file name and App.dataPath plus that name are expected to refer to the same
            // file.
            Assert.Equal("s2", new IniFile(App.dataPath + "JALVERASettings.ini").ReadLarge("FTSessionID", "OTHER"));
            Assert.Equal(string.Empty, ini.Read("Missing", "HOSTMAC"));

            IniFileForUnicode unicode = new IniFileForUnicode("HostDesc.ini");
            unicode.WriteUnicode("FTRemotePath", "C:\\Données\\報告", "HOSTMAC");
            Assert.Equal("C:\\Données\\報告", new IniFileForUnicode("HostDesc.ini").ReadUnicodeData("FTRemotePath", "HOSTMAC"));
        }
    }
}
