/*
 * Runs each library feature against the scale process that the class fixture starts, then checks
 * the failure paths. xUnit builds a new instance for every test, so every test gets a fresh link
 * to the fixture's machine id over UDP on loopback. Each library instance set up through Configure
 * writes its progress, error and complete events as text into one shared queue, and tests compare
 * that sequence exactly. Results are checked by comparing bytes between files under Work and the
 * table files the scale keeps in Dir. Dir lasts for the whole class, so tables left by earlier
 * tests are still there.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace TestNewScale.Tests
{
    /// <summary>
    /// One test for each thing the library does, then the error paths those rest on, all against the
    /// stand-in driver and scale. Each test links anew to the scale over UDP and logs the events.
    /// </summary>
    public class ScaleTests : IClassFixture<ScaleFixture>
    {
        private readonly ScaleFixture scale;
        /// <summary>
        /// A concurrent queue lets handlers append from whatever thread raises an event, and its
        /// order is the order the assertions expect.
        /// </summary>
        private readonly ConcurrentQueue<string> log = new ConcurrentQueue<string>();
        private readonly CommmunicationClass link = new CommmunicationClass();
        /// <summary>
        /// The static QuanotraLs2Dll calls take this handle to reach the same registered device
        /// that link uses.
        /// </summary>
        private readonly uint handle;

        public ScaleTests(ScaleFixture scale)
        {
            this.scale = scale;
            handle = Configure(link, ScaleFixture.Id, "127.0.0.1:" + scale.Port, "", TCommunicationsMode.cmUDP);
        }

        /// <summary>
        /// All three handlers go to the shared log, so failures from several instances in one test
        /// appear as a single sequence. Handlers added before this call run first, which the cancel
        /// test relies on.
        /// </summary>
        private uint Configure(CommmunicationClass c, string id, string host, string comm, TCommunicationsMode mode)
        {
            uint h = c.AddDevice(id);
            c.Onprogress += (hh, position, max) => log.Enqueue($"progress {position} of {max}");
            c.Onerror += (hh, error) => log.Enqueue($"error {error}");
            c.Oncomplete += (hh, flag) => log.Enqueue($"complete {flag}");
            c.Config(host, comm, id, 9600, (int)mode);
            return h;
        }

        /// <summary>
        /// The random content means only this file's own copy will match it byte for byte, and the
        /// Guid name keeps files in the shared Work folder apart.
        /// </summary>
        private string Write(int size)
        {
            var bytes = new byte[size];
            Random.Shared.NextBytes(bytes);
            string file = Path.Combine(scale.Work, Guid.NewGuid().ToString());
            File.WriteAllBytes(file, bytes);
            return file;
        }

        private void AssertStored(string file, string table)
        {
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(scale.Dir, table)));
        }

        [Fact]
        public void AddDeviceRegistersEachMachineIdOnce()
        {
            // The handle must not be zero. A second instance that adds the same id gets the same
            // handle back, and a new id gets a different one.
            Assert.NotEqual(0u, handle);
            Assert.Equal(handle, new CommmunicationClass().AddDevice(ScaleFixture.Id));
            Assert.True(link.IndexOf(ScaleFixture.Id));
            Assert.False(link.IndexOf("UNREGISTERED"));
            Assert.NotEqual(handle, new CommmunicationClass().AddDevice("SECOND"));
        }

        [Fact]
        public void MultithreadReturnsAtOnceAndReportsThroughTheEvents()
        {
            // With Multithread on, Downloadplu returns true even for a missing file, and the
            // failure only arrives later through the events.
            link.Multithread(true);
            try
            {
                Assert.True(link.Downloadplu(Path.Combine(scale.Work, "missing")));
                // SpinUntil returns false after five seconds, which fails the assertion instead of
                // hanging the test.
                Assert.True(SpinWait.SpinUntil(() => log.Contains("complete False"), 5000));
            }
            finally
            {
                // Turned off in finally, so it is restored even when the wait fails.
                link.Multithread(false);
            }
            Assert.Equal(new[] { "error 1", "complete False" }, log);
        }

        [Fact]
        public void ConnectionAndStatusComeFromTheScale()
        {
            Assert.True(link.Connection());
            Assert.True(link.Downloadplu(Write(777)));
            string status = link.GetStatusInfo();
            Assert.StartsWith("machine SCALE1\n", status);
            // The status text lists each table with its size, so the 777-byte download shows up as
            // "PLUData 777".
            Assert.Contains("\nPLUData 777\n", status);
        }

        /// <summary>
        /// Every table download: each must store its file, in a table of its own.
        /// </summary>
        [Fact]
        public void DownloadsStoreEachFileInATableOfItsOwn()
        {
            var tables = new HashSet<string>();
            // Reflection picks every public Download method that takes one parameter. DownloadFont
            // and DownloadLabelFormat take two, so they are left out.
            foreach (var call in typeof(CommmunicationClass).GetMethods().Where(m => m.Name.StartsWith("Download") && m.GetParameters().Length == 1))
            {
                // Sizes run from 1025 up to 1025 + 20 × 40 = 1825 bytes, so each one is just over
                // 1024. The log then shows the 1024 point and then the full size.
                int size = 1025 + tables.Count * 40;
                string file = Write(size);
                Assert.True((bool)call.Invoke(link, new object[] { file }), call.Name);
                // Single requires exactly one file in Dir with these bytes. The HashSet only grows
                // when the table is new, so 21 at the end means 21 separate tables.
                tables.Add(Directory.GetFiles(scale.Dir).Single(t => File.ReadAllBytes(t).SequenceEqual(File.ReadAllBytes(file))));
                Assert.Equal(new[] { $"progress 1024 of {size}", $"progress {size} of {size}", "complete True" }, log.TakeLast(3));
            }
            Assert.Equal(21, tables.Count);
        }

        [Fact]
        public void DownloadFontStoresTheFontUnderItsCode()
        {
            string font = Write(3000);
            Assert.True(link.DownloadFont(tcmdname.D_Font16x32, font));
            AssertStored(font, "Font9903");
        }

        [Fact]
        public void DownloadprogrammeSendsTheProgrammeFile()
        {
            string programme = Write(5000);
            Assert.True(link.Downloadprogramme(programme));
            AssertStored(programme, "Programme");
        }

        [Fact]
        public void LabelFormatsAndBackgroundMapsGoToTheirSlots()
        {
            string format = Write(300), map = Write(2000), data = Write(1200), back = Path.Combine(scale.Work, "back");
            Assert.True(link.DownloadLabelFormat(2, format));
            Assert.True(link.DownloadLabelBakMap(1, map));
            // The background map data for slot 3 is sent through the static call, using the handle
            // instead of the instance.
            Assert.True(QuanotraLs2Dll._DownloadLabelBakMapData(handle, 3, data));
            AssertStored(format, "LabelFormat2");
            AssertStored(map, "LabelBakMap1");
            // The slot numbers in use are listed separated by commas: 1 from the map and 3 from
            // the map data.
            Assert.Equal("1,3", QuanotraLs2Dll._UploadLabelMap(handle));
            Assert.True(QuanotraLs2Dll._UploadLabelBakMapData(handle, 3, back));
            Assert.Equal(File.ReadAllBytes(data), File.ReadAllBytes(back));
        }

        [Fact]
        public void ClearRemovesOnlyPluOrMessageData()
        {
            string file = Write(10);
            string[] tables = { "PLUData", "Textmessage", "Salemessage", "Hotkey" };
            // && stops at the first failed download, so a failure fails this assertion before any
            // clearing happens.
            Assert.True(link.Downloadplu(file) && link.DownloadTextmessage(file) && link.DownloadSalemessage(file) && link.DownloadHotKey(file));
            Assert.True(link.ClearPLUData());
            // Only PLUData is gone. ClearMessageData then also removes Textmessage and
            // Salemessage, while Hotkey stays.
            Assert.Equal(new[] { false, true, true, true }, tables.Select(t => File.Exists(Path.Combine(scale.Dir, t))));
            Assert.True(link.ClearMessageData());
            Assert.Equal(new[] { false, false, false, true }, tables.Select(t => File.Exists(Path.Combine(scale.Dir, t))));
        }

        [Fact]
        public void UploadAccountReadsTotalsItemsAndPayments()
        {
            string[] tables = { "Totals", "Items", "Payments" };
            string[] files = tables.Select(t => Path.Combine(scale.Work, t)).ToArray();
            foreach (string table in tables)
            {
                // The scale's tables are seeded directly, so UploadAccount only has to copy them
                // out in the order Totals, Items, Payments.
                File.WriteAllText(Path.Combine(scale.Dir, table), table + " of the day");
            }
            Assert.True(link.UploadAccount(handle, files[0], files[1], files[2]));
            Assert.Equal(tables.Select(t => t + " of the day"), files.Select(File.ReadAllText));
        }

        /// <summary>
        /// Every table upload, each named after its table on the scale.
        /// </summary>
        [Fact]
        public void UploadsFetchEachTableIntoAFile()
        {
            int count = 0;
            // This matches every static _Upload method taking (handle, file).
            foreach (var call in typeof(QuanotraLs2Dll).GetMethods().Where(m => m.Name.StartsWith("_Upload") && m.GetParameters().Length == 2))
            {
                // Substring(7) removes "_Upload", so for example _UploadPLUData gives the table
                // name PLUData.
                string table = call.Name.Substring(7), file = Path.Combine(scale.Work, table);
                // Overwrite is on because earlier tests may have left this table in Dir.
                File.Copy(Write(500 + table.Length * 100), Path.Combine(scale.Dir, table), true);
                Assert.True((bool)call.Invoke(null, new object[] { handle, file }), table);
                Assert.Equal(File.ReadAllBytes(Path.Combine(scale.Dir, table)), File.ReadAllBytes(file));
                count++;
            }
            Assert.Equal(18, count);
        }

        [Fact]
        public void BackUpWritesEveryTableIntoOneFile()
        {
            string file = Path.Combine(scale.Work, "backup");
            var expected = new MemoryStream();
            Assert.True(link.Downloadplu(Write(1500)));
            // The expected backup is built from whatever is in Dir now, in ordinal name order.
            // Each table is an ASCII line "name length\n" followed by its bytes.
            foreach (string table in Directory.GetFiles(scale.Dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal))
            {
                byte[] bytes = File.ReadAllBytes(Path.Combine(scale.Dir, table));
                expected.Write(Encoding.ASCII.GetBytes($"{table} {bytes.Length}\n"));
                expected.Write(bytes);
            }
            Assert.True(QuanotraLs2Dll._BackUp(handle, file));
            Assert.Equal(expected.ToArray(), File.ReadAllBytes(file));
        }

        [Fact]
        public void CancelStopsTheRunningTransferBeforeItsNextChunk()
        {
            var c = new CommmunicationClass();
            // This handler is added before Configure adds the log handlers, so Cancel runs at the
            // first progress event, 1024 of 5000. The transfer then ends with error 4.
            c.Onprogress += (h, position, max) => c.Cancel();
            Configure(c, ScaleFixture.Id, "127.0.0.1:" + scale.Port, "", TCommunicationsMode.cmUDP);
            Assert.False(c.Downloadplu(Write(5000)));
            Assert.Equal(new[] { "progress 1024 of 5000", "error 4", "complete False" }, log);
        }

        [Fact]
        public void DetectenableReportsEachAnnouncingScaleOnce()
        {
            var found = new ConcurrentQueue<string>();
            bkOnDevice onDevice = found.Enqueue;
            QuanotraLs2Dll._DeviceConfig(onDevice);
            Assert.True(link.Detectenable(true));
            // Detection runs for two and a half seconds. The scale must be reported only once in
            // that time, as "id,host:port".
            Thread.Sleep(2500);
            Assert.True(link.Detectenable(false));
            Assert.Equal(new[] { $"SCALE1,127.0.0.1:{scale.Port}" }, found);
            // This keeps the delegate given to _DeviceConfig reachable until detection has
            // stopped, so it cannot be collected while it may still be called.
            GC.KeepAlive(onDevice);
        }

        [Fact]
        public void FailuresCallErrorWithTheirCodeThenCompleteFalse()
        {
            Assert.False(link.Downloadplu(Path.Combine(scale.Work, "missing")));
            Assert.False(QuanotraLs2Dll._UploadLabelBakMapData(handle, 99, Path.Combine(scale.Work, "slot99")));
            var other = new CommmunicationClass();
            Configure(other, "OTHER", "127.0.0.1:" + scale.Port, "", TCommunicationsMode.cmUDP);
            Assert.False(other.Downloadplu(Write(10)));
            var unplugged = new CommmunicationClass();
            // Nothing answers on port 1, so Connection fails with code 2, the same code as a scale
            // that answers under a different id.
            Configure(unplugged, "UNPLUGGED", "127.0.0.1:1", "", TCommunicationsMode.cmUDP);
            Assert.False(unplugged.Connection());
            var nocom = new CommmunicationClass();
            Configure(nocom, "NOCOM", "", Path.Combine(scale.Work, "nocom"), TCommunicationsMode.cmCOM);
            Assert.False(nocom.Connection());
            // The five failures are expected in order: a missing file (1), an empty slot 99 (5),
            // the wrong id (2), an unreachable port (2) and a COM path that does not exist (3).
            // Each failure reports error then complete False.
            Assert.Equal(new[] { 1, 5, 2, 2, 3 }.SelectMany(e => new[] { $"error {e}", "complete False" }), log);
        }

        [Fact]
        public void ComLinkThroughThePseudoTerminalCarriesTransfers()
        {
            string path = Path.Combine(scale.Work, "ttyScale"), file = Write(3000), back = Path.Combine(scale.Work, "com");
            // A second scale process serves the same Dir through a pseudo-terminal at this path.
            // The path only exists once that process has started.
            var com = scale.Start(path);
            try
            {
                Assert.True(SpinWait.SpinUntil(() => File.Exists(path), 5000));
                Configure(new CommmunicationClass(), ScaleFixture.Id, "", path, TCommunicationsMode.cmCOM);
                Assert.True(link.Downloadplu(file));
                AssertStored(file, "PLUData");
                Assert.True(QuanotraLs2Dll._UploadPLUData(handle, back));
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(back));
            }
            finally
            {
                // The fixture only stops its UDP process, so this one must be killed here.
                com.Kill();
                com.WaitForExit();
            }
        }
    }
}
