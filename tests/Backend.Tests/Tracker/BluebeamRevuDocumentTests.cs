using System;
using System.IO;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text;
using Autofac;
using CyveTor.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using CyveTor.Client.Tracker.EventTracking.TrackerEvents;
using CyveTor.Client.Tracker.Win.EventTracking;
using CyveTor.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Oblatix.CyveTor.Shared.DocumentTracking;
using Oblatix.CyveTor.Shared.Plugins;
using Xunit;

namespace Backend.Tests.Tracker
{
    [Collection("Application data folder")]
    public class BluebeamRevuDocumentTests
    {
        /// <summary>
        /// Writes "%AppData%\Bluebeam Software\REVU 20\Recent Files.brv" (on Linux one folder whose
        /// name holds the backslash) under a new config folder, in the layout CacheIndexReader reads.
        /// </summary>
        internal static void WriteRecentFiles(params string[] folderAndFileNames)
        {
            var appData = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Bluebeam Software\REVU 20");
            Directory.CreateDirectory(folder);
            using (var writer = new BinaryWriter(File.Create(Path.Combine(folder, "Recent Files.brv")), Encoding.UTF8))
            {
                writer.Write(1u);
                writer.Write(0L);
                writer.Write((uint)(folderAndFileNames.Length / 2));
                for (var i = 0; i < folderAndFileNames.Length; i += 2)
                {
                    writer.Write(1024L);
                    writer.Write(false);
                    writer.Write(folderAndFileNames[i + 1]);
                    writer.Write(folderAndFileNames[i]);
                    writer.Write(new DateTime(2026, 3, 1).AddDays(i).Ticks);
                    writer.Write(1);
                    writer.Write("");
                    writer.Write("1 ");
                }
            }
        }

        private static DocumentInfo GetDocument(string windowTitle)
        {
            var container = new ContainerBuilder().Build();
            new PluginLoader(container).LoadPlugins(new[] { typeof(global::Plugins.BluebeamRevu.PluginRegistrator).Assembly });
            var tracker = new HandedEventTracker();
            var handler = new DocumentTrackingHandler(tracker, new[] { container.Resolve<IDocumentRetreiver>() });
            var published = handler.Observe().OfType<ApplicationEvent>().FirstAsync().ToTask();
            tracker.Hand(new ApplicationEvent { Time = DateTimeOffset.Now, Application = new ApplicationInfo { ProcessName = "REVU.EXE", ProductMajorPart = 20, WindowTitle = windowTitle } });
            handler.Start();
            return published.Result.Document;
        }

        [Fact]
        public void TitleOfARecentFileNamesThatFile()
        {
            WriteRecentFiles("/projects/old", "Plan A.pdf", "/projects/site", "Plan A.pdf", "/projects/site", "Section B.pdf");

            var document = GetDocument("Plan A - 2 of 5 - Bluebeam Revu x64");

            Assert.Equal("Plan A.pdf", document.DocumentGroupName);
            Assert.Equal("/projects/site/Plan A.pdf", document.DocumentName);
            Assert.Equal(DocumentTypes.File, document.DocumentType);
        }

        [Fact]
        public void TitleNotInTheRecentFilesNamesNoDocument()
        {
            WriteRecentFiles("/projects/site", "Section B.pdf");

            Assert.Null(GetDocument("Unsaved sketch - Bluebeam Revu x64"));
        }
    }
}
