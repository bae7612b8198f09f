/*
 * Exercises the talrito class from Core with xUnit facts, one per group of its members. xUnit
 * builds a new class instance per fact, so each test gets a fresh talrito and its own temporary
 * folder, which Dispose deletes. Network calls go to a local HttpListener Server or to a refused
 * FreeUrl address. Answer clicks the message-box forms from a UI timer and records what they
 * showed. Script writes a shell script whose started file, polled by WaitForText, proves a process
 * was launched. Parallel runs are off because the tests change process-wide state such as the
 * security protocol, console output, current directory, environment, clipboard and config file.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Core.Tests
{
    public class TalritoTests : IDisposable
    {
        /// <summary>
        /// Text that every update check must show when the served version is newer than
        /// ApplicationVersion.
        /// </summary>
        const string Newer = "Daha yeni bir sürüm mevcut. İlgili sayfaya yönlendirileceksiniz.";
        readonly string dir = Path.Combine(Path.GetTempPath(), "talrito-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Version 1.2.3 is the baseline: a served "1.2.3" counts as current, while "1.2.4",
        /// "1.3.0" and "2.0" count as newer.
        /// </summary>
        readonly talrito core = new talrito { ApplicationName = "TestApp", ApplicationVersion = "1.2.3" };

        public TalritoTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { Directory.Delete(dir, true); }

        // A URL on 127.0.0.1 whose port nothing listens on.
        static string FreeUrl()
        {
            // Port 0 lets the system pick a free port; stopping the probe releases it, so
            // connections to the returned URL are refused.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        // Serves the body at /v and 404 at any other path until disposed.
        sealed class Server : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            /// <summary>
            /// FreeUrl ends with a slash, which HttpListener requires of a prefix, so the same
            /// string serves as prefix and base URL.
            /// </summary>
            public readonly string Url = FreeUrl();

            public Server(string body, Encoding encoding = null)
            {
                // With an encoding, its preamble is prepended, so the client must detect the
                // encoding from the byte order mark; Encoding.Unicode yields FF FE followed by
                // UTF-16LE bytes. Without one, plain UTF-8 is sent with no mark.
                byte[] bytes = encoding == null ? Encoding.UTF8.GetBytes(body) : encoding.GetPreamble().Concat(encoding.GetBytes(body)).ToArray();
                listener.Prefixes.Add(Url);
                listener.Start();
                new Thread(() =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext context;
                        // Dispose closes the listener, which makes GetContext throw; returning
                        // then ends the thread. IsBackground keeps the thread from holding the
                        // process open.
                        try { context = listener.GetContext(); } catch { return; }
                        if (context.Request.Url.AbsolutePath == "/v")
                            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        else
                            context.Response.StatusCode = 404;
                        // Closing sends the response; the 404 path has an empty body.
                        context.Response.Close();
                    }
                }) { IsBackground = true }.Start();
            }

            public void Dispose() { listener.Close(); }
        }

        // Answers every message box that the call shows with the named button; gives "caption|text" of each.
        static List<string> Answer(string button, Action call)
        {
            var seen = new List<string>();
            // A Windows Forms timer ticks on the UI thread, and a modal box pumps messages while
            // call is blocked in it, so the ticks can answer boxes that call itself shows.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                // The list is copied first because clicking closes a form and changes OpenForms
                // during the loop.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    Button wanted = form.Controls.OfType<Button>().FirstOrDefault(b => b.Text == button);
                    // A form is answered only once it is visible and carries the wanted button.
                    if (wanted == null || !form.Visible) continue;
                    // The boxes are forms that keep their message in a private field named
                    // msgbox_text; a form without it is recorded as "caption|".
                    object text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form);
                    seen.Add(form.Text + "|" + text);
                    wanted.PerformClick();
                }
            };
            timer.Start();
            // The finally block stops the timer even when call throws, so no stray clicks reach
            // later tests.
            try { call(); }
            finally { timer.Dispose(); }
            return seen;
        }

        // An executable that runs the command first, then writes "started" and its arguments to the file Started.
        string Script(string first = "")
        {
            // The path is fixed, so each call overwrites the previous script.
            string path = Path.Combine(dir, "run.sh");
            // first runs before the echo, so the started file appears only after it finishes; $*
            // joins the arguments with spaces, giving "started a b" for the arguments a and b.
            File.WriteAllText(path, "#!/bin/sh\n" + first + "\necho \"started $*\" > '" + Started + "'\n");
            // Waiting for chmod ensures the execute bit is set before the path is returned.
            Process.Start("chmod", "+x " + path).WaitForExit();
            return path;
        }

        string Started { get { return Path.Combine(dir, "started"); } }

        static string WaitForText(string path)
        {
            // Polls up to 100 times, 100 ms apart, so a null result takes about 10 seconds; the
            // sleep in the increment runs only after a failed check. Trim drops the newline that
            // echo adds.
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
                if (File.Exists(path) && File.ReadAllText(path) != "")
                    return File.ReadAllText(path).Trim();
            return null;
        }

        [Fact]
        public void ReadFromUrl_GivesTheBodyAndEmptyOnFailure()
        {
            using (var server = new Server("sürüm 1.2.3"))
            {
                Assert.Equal("sürüm 1.2.3", core.ReadFromUrl(server.Url + "v"));
                // A 404 and a refused connection both give an empty string rather than an
                // exception.
                Assert.Equal("", core.ReadFromUrl(server.Url + "missing"));
            }
            Assert.Equal("", core.ReadFromUrl(FreeUrl()));
        }

        [Fact]
        public void ReadFromUrlSecure_SetsTls12AndFollowsTheByteOrderMark()
        {
            // Starting from Tls11 lets the later assertion prove that ReadFromUrlSecure set Tls12
            // itself.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11;
            using (var server = new Server("güncel", Encoding.Unicode))
            {
                Assert.Equal("güncel", core.ReadFromUrlSecure(server.Url + "v"));
                Assert.Equal(SecurityProtocolType.Tls12, ServicePointManager.SecurityProtocol);
                Assert.Equal("", core.ReadFromUrlSecure(server.Url + "missing"));
            }
        }

        [Fact]
        public void Config_ReadsAppSettingsAndSavesOneEntryPerKey()
        {
            // "greeting" must be defined in the test host's own app settings; an unknown key gives
            // null.
            Assert.Equal("merhaba", core.ReadFromConfig("greeting"));
            Assert.Null(core.ReadFromConfig("absent"));
            string file = Application.ExecutablePath + ".config";
            // The executable's config file is backed up and restored, or deleted if it did not
            // exist, so the saved key does not leak into later runs.
            byte[] before = File.Exists(file) ? File.ReadAllBytes(file) : null;
            try
            {
                core.SaveToConfig("saved", "1");
                // Saving the same key twice must leave one entry holding the latest value.
                core.SaveToConfig("saved", "2");
                Assert.Equal("2", ConfigurationManager.OpenExeConfiguration(Application.ExecutablePath).AppSettings.Settings["saved"].Value);
            }
            finally
            {
                if (before == null) File.Delete(file); else File.WriteAllBytes(file, before);
            }
        }

        [Fact]
        public void UpdateCheck_InformsWhenCurrentStartsTargetWhenOlderAndThrowsOnFailure()
        {
            using (var server = new Server("1.2.3"))
                Assert.Equal(new[] { "TestApp|Uygulamanız güncel." }, Answer("OK", () => core.UpdateCheck(server.Url + "v", Script())));
            Assert.Null(WaitForText(Started));
            using (var server = new Server("1.2.4"))
                Assert.Equal(new[] { "TestApp|" + Newer }, Answer("OK", () => core.UpdateCheck(server.Url + "v", Script())));
            Assert.Equal("started", WaitForText(Started));
            // An unreachable URL makes UpdateCheck throw FormatException instead of showing a box.
            Assert.Throws<FormatException>(() => core.UpdateCheck(FreeUrl(), Script()));
        }

        [Fact]
        public void UpdateCheckSecure_WarnsAndStartsTargetWhenOlder()
        {
            using (var server = new Server("1.3.0"))
                Assert.Equal(new[] { "TestApp|" + Newer }, Answer("OK", () => core.UpdateCheckSecure(server.Url + "v", Script())));
            Assert.Equal("started", WaitForText(Started));
        }

        [Fact]
        public void UpdateCheckSilent_IsTrueOnlyWhenCurrent()
        {
            using (var server = new Server("1.2.3"))
                Assert.True(core.UpdateCheckSilent(server.Url + "v"));
            using (var server = new Server("1.2.4"))
                Assert.False(core.UpdateCheckSilent(server.Url + "v"));
            using (var server = new Server("2.0"))
                Assert.False(core.UpdateCheckSilent(server.Url + "v"));
            // A failed request also gives false, so false does not by itself mean a newer version
            // exists.
            Assert.False(core.UpdateCheckSilent(FreeUrl()));
        }

        [Fact]
        public void UpdateCheckSilentSecure_ShowsNothingUnlessOlder()
        {
            using (var server = new Server("1.2.3"))
                Assert.Empty(Answer("OK", () => core.updateCheckSilentSecure(server.Url + "v", Script())));
            // Neither a current version nor a failed request shows a box; the null check that
            // follows covers both calls.
            Assert.Empty(Answer("OK", () => core.updateCheckSilentSecure(FreeUrl(), Script())));
            Assert.Null(WaitForText(Started));
            using (var server = new Server("1.2.4"))
                Assert.Equal(new[] { "TestApp|" + Newer }, Answer("OK", () => core.updateCheckSilentSecure(server.Url + "v", Script())));
            Assert.Equal("started", WaitForText(Started));
        }

        [Fact]
        public void Messageboxes_ShowTheTextUnderTheNameAndGiveTheAnswer()
        {
            // The three kinds of box all take ApplicationName as caption.
            Assert.Equal(new[] { "TestApp|uyarı", "TestApp|hata", "TestApp|bilgi" }, Answer("OK", () =>
            {
                core.MessageboxWarn("uyarı");
                core.MessageboxError("hata");
                core.MessageboxInformation("bilgi");
            }));
            // The ask variant uses the given caption instead, and stores the pressed button's text
            // in yesno.
            Assert.Equal(new[] { "Soru|devam?" }, Answer("Yes", () => core.MessageboxWarnAsk("devam?", "Soru")));
            Assert.Equal("Yes", core.yesno);
            Answer("No", () => core.MessageboxWarnAsk("devam?", "Soru"));
            Assert.Equal("No", core.yesno);
            bool answer = false;
            Answer("Yes", () => answer = core.MessageboxWarnAskBool("devam?", "Soru"));
            Assert.True(answer);
            Answer("No", () => answer = core.MessageboxWarnAskBool("devam?", "Soru"));
            Assert.False(answer);
        }

        [Fact]
        public void GenerateMD5_GivesUpperCaseHexAndThrowsForAMissingFile()
        {
            string file = Path.Combine(dir, "abc.txt");
            File.WriteAllText(file, "abc");
            // WriteAllText writes UTF-8 without a byte order mark, so the hashed bytes are exactly
            // "abc", whose MD5 is the upper-case hex value shown.
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", core.GenerateMD5(file));
            Assert.Throws<FileNotFoundException>(() => core.GenerateMD5(Path.Combine(dir, "missing")));
        }

        [Fact]
        public void Processes_StartWithArgumentsStartByNameAndAreFound()
        {
            string script = Script();
            // "a b" must reach the script as two arguments, echoed as "started a b".
            core.ProcessStartArgs(script, "a b");
            Assert.Equal("started a b", WaitForText(Started));
            // The marker is removed so the next wait cannot see the previous run's text.
            File.Delete(Started);
            core.ProcessStart(script);
            Assert.Equal("started", WaitForText(Started));
            File.Delete(Started);
            // More output than a pipe holds must not stop the child.
            core.ProcessStartArgs(Script("seq 200000"), "c");
            Assert.Equal("started c", WaitForText(Started));
            // A real sleep process gives ProcessFind a name to match; it is killed before the
            // using block disposes it.
            using (Process sleep = Process.Start("sleep", "30"))
            {
                Assert.True(core.ProcessFind("sleep"));
                sleep.Kill();
            }
            // A GUID in the name guarantees no running process matches.
            Assert.False(core.ProcessFind("no-such-process-" + Guid.NewGuid().ToString("N")));
        }

        [Fact]
        public void RegisterDll_RunsRegsvr32WithThePathAndSilentFlag()
        {
            string log = Path.Combine(dir, "regsvr32.log"), dll = Path.Combine(dir, "ortak bilesen.dll");
            // The variable is inherited by child processes; the assertion expects the regsvr32 run
            // to log its arguments there, the DLL path first and then /s. The space in the file
            // name checks that the path stays one argument.
            Environment.SetEnvironmentVariable("REGSVR32_LOG", log);
            try
            {
                core.RegisterDll(dll);
                Assert.Equal(dll + "\n/s", WaitForText(log));
            }
            finally { Environment.SetEnvironmentVariable("REGSVR32_LOG", null); }
        }

        [Fact]
        public void Files_CopyReplacesAndDeleteRemovesOrReportsFailure()
        {
            string source = Path.Combine(dir, "kaynak"), destination = Path.Combine(dir, "hedef");
            File.WriteAllText(source, "yeni");
            File.WriteAllText(destination, "eski");
            // The destination already exists, so the copy must overwrite it.
            core.FileCopy(source, destination);
            Assert.Equal("yeni", File.ReadAllText(destination));
            core.FileDelete(destination);
            Assert.False(File.Exists(destination));
            // /proc/version exists and cannot be deleted, even by root.
            List<string> boxes = Answer("OK", () => { core.FileDelete(destination); core.FileDelete("/proc/version"); });
            // Deleting a missing file shows nothing, and only the failed delete shows a box, which
            // is why exactly one box is expected.
            Assert.StartsWith("TestApp|'/proc/version' silinirken bir hata oluştu.", Assert.Single(boxes));
        }

        [Fact]
        public void Ini_WritesLinesAndReadsARowOrThrowsPastTheEnd()
        {
            string file = Path.Combine(dir, "ayar.ini");
            // Each array element becomes one line; IniRead counts rows from zero, so row 1 is
            // "dil=tr" and row 2 is past the end.
            core.iniWritestring = new[] { "[genel]", "dil=tr" };
            core.IniWrite(file);
            Assert.Equal("dil=tr", core.IniRead(file, 1));
            Assert.Throws<IndexOutOfRangeException>(() => core.IniRead(file, 2));
        }

        [Fact]
        public void ClipboardCopyToString_PutsTheTextOnTheClipboard()
        {
            core.ClipboardCopyToString("pano");
            Assert.Equal("pano", Clipboard.GetText());
        }

        [Fact]
        public void RegistryWrite_StoresUnderTheApplicationsKey()
        {
            core.RegistryWrite("anahtar", "değer");
            // Values land under HKCU in Software\talrito.com followed by ApplicationName; the key
            // is removed afterwards.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\talrito.com\TestApp"))
                Assert.Equal("değer", key.GetValue("anahtar"));
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\talrito.com\TestApp");
        }

        [Fact]
        public void DownloadFileOnly_SavesTheFileOrShowsTheErrorBox()
        {
            string saved = Path.Combine(dir, "indirilen.txt");
            TextWriter console = Console.Out;
            var output = new StringWriter();
            // Console output is captured to check the success message and restored in finally even
            // if the download throws.
            Console.SetOut(output);
            try
            {
                using (var server = new Server("içerik"))
                    core.DownloadFileOnly(server.Url + "v", saved);
            }
            finally { Console.SetOut(console); }
            Assert.Equal("içerik", File.ReadAllText(saved));
            Assert.StartsWith("Dosya indirildi.", output.ToString());
            // A failed download shows an error box rather than throwing.
            Assert.Equal(new[] { "TestApp|Dosya indirilirken bir hata oluştu." }, Answer("OK", () => core.DownloadFileOnly(FreeUrl(), saved)));
        }

        [Fact]
        public void UnpackArc_ExtractsTheArchiveIntoTheCurrentFolder()
        {
            string archive = Path.Combine(dir, "yeni arsiv.zip"), folder = Path.Combine(dir, "cikti");
            using (var zip = new ZipArchive(File.Create(archive), ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("icerik.txt").Open()))
                writer.Write("paket");
            Directory.CreateDirectory(folder);
            string current = Directory.GetCurrentDirectory();
            // UnpackArc extracts into the process's current directory, so the test switches to its
            // own folder and restores the previous one in finally. Polling allows extraction to
            // finish after the call returns.
            Directory.SetCurrentDirectory(folder);
            try { core.UnpackArc("unrar-free", archive); }
            finally { Directory.SetCurrentDirectory(current); }
            Assert.Equal("paket", WaitForText(Path.Combine(folder, "icerik.txt")));
        }

        [Fact]
        public void InformationFields_AreSetWhenMade()
        {
            // A bare instance checks the values set at construction; only the shapes of time and
            // date are asserted, since their values change.
            var made = new talrito();
            Assert.Equal("Core Version: " + typeof(talrito).Assembly.GetName().Version, made.CoreVersion);
            Assert.Equal(Directory.GetCurrentDirectory(), made.ApplicationDirectory);
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), made.FolderAppdataString);
            Assert.Matches(@"^\d\d:\d\d:\d\d$", made.TimeString);
            Assert.Matches(@"^\d\d/\d\d/\d{4}$", made.DateString);
        }
    }
}
