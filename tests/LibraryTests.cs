/*
 * Checks two library helpers on their own: turning a folder settings XML file into a JSON list of
 * server directories, and the shell extension status check that reads registry keys and reports
 * through log4net. Each test builds its input on disk or in the registry, calls the static helper
 * directly and asserts on the returned value or the captured log events.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DRCommon;
using log4net.Appender;
using Microsoft.Win32;
using WELRAREX.Models;
using Xunit;
using ZaldeNia;

namespace BackEnd.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void FolderSettings_file_maps_to_server_directories()
        {
            // The settings file sits in a fresh temporary folder, so only the XML written here is
            // parsed.
            var file = Path.Combine(TestEnv.NewTempDir(), "FolderSettings.xml");
            File.WriteAllText(file, @"<ArrayOfFolderSettings>
  <FolderSettings><FolderPath><![CDATA[/data/books]]></FolderPath><FolderIncludeSub>true</FolderIncludeSub>
    <IncludeRegEx><![CDATA[.*\.xlsx$]]></IncludeRegEx><ExcludeRegEx><![CDATA[~]]></ExcludeRegEx><AutoSync>true</AutoSync></FolderSettings>
</ArrayOfFolderSettings>");
            // The helper returns JSON text, not objects, so the fields are compared after
            // deserializing; the one FolderSettings element must give exactly one directory.
            var dirs = FolderSettings.ToServerFolderMappings(file).DeserializeJSON<List<ServerDirectory>>();
            var d = dirs.Single();
            Assert.Equal(("/data/books", @".*\.xlsx$", "~", true, true), (d.path, d.include, d.exclude, d.subfolders, d.autosync));
            // A path that does not exist is expected to give null rather than throw.
            Assert.Null(FolderSettings.ToServerFolderMappings(file + ".missing"));
        }

        [Fact]
        public void Shell_extension_status_logs_present_keys_ok_and_missing_ones_as_errors()
        {
            TestEnv.NewContext();
            // The memory appender keeps the rendered events so the messages written by the status
            // check can be asserted on.
            var log = new MemoryAppender();
            LogHelper.InitLogger("shell-test");
            LogHelper.AddAppender("shell-test", log);
            var dll = Path.Combine(TestEnv.NewTempDir(), "ext.dll");
            File.WriteAllText(dll, "");
            const string ext = "{373B85FC-29C5-4E42-981A-FDDD5C79A0D2}", overlay = "{7C37F91B-0787-4A7F-AB67-AB6F08772D7C}";
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Classes\*\shellex\ContextMenuHandlers\TalveZoShlExt").SetValue("", ext);
            Registry.ClassesRoot.CreateSubKey(@"CLSID\" + ext).SetValue("", "TalveZoShlExt Class");
            Registry.ClassesRoot.CreateSubKey(@"CLSID\" + overlay).SetValue("", "TalveZoOverlay Class");
            foreach (var id in new[] { ext, overlay })
            {
                Registry.ClassesRoot.CreateSubKey(@"CLSID\" + id + @"\InprocServer32").SetValue("", dll);
                Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Classes\CLSID\" + id + @"\InprocServer32").SetValue("", dll);
            }
            var overlays = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers";
            Registry.LocalMachine.CreateSubKey(overlays + @"\ TalveZoOverlayIcon");

            // With both class ids registered under both hives and the overlay identifier key
            // present, keys and order are both expected to be valid.
            var ok = ShellExtension.LogShellExtensionStatus();
            Assert.True(ok.ValidKeys && ok.ValidOrder);
            Assert.Contains(log.GetEvents(), e => e.RenderedMessage == "Shell extension tests OK.");

            // Removing the overlay's class key breaks the keys but not the order, and two error
            // events naming the overlay id are expected.
            Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\" + overlay);
            log.Clear();
            var bad = ShellExtension.LogShellExtensionStatus();
            Assert.False(bad.ValidKeys);
            Assert.True(bad.ValidOrder);
            Assert.Equal(2, log.GetEvents().Count(e => e.Level == log4net.Core.Level.Error && e.RenderedMessage.Contains(overlay)));
            // The handler key created under the machine hive is removed so a later run does not
            // start with it.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Classes\*");
        }
    }
}
