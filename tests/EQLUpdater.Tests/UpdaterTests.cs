/*
 * Exercises the updater's window and its two parsers end to end, using only local files served as
 * file URLs. Each test gets its own temporary folder containing an Experts folder, and clears the
 * shared ini beside the executable before and after it runs. Publish writes an EA and a manifest
 * that points to it. Run then builds MainForm from command-line arguments, clicks buttons by
 * caption and returns the text boxes and the log. Assertions read those values back together with
 * the ini and the files on disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EQLUpdater.Tests
{
    public class UpdaterTests : IDisposable
    {
        private const string DefaultManifest = "https://updates.example/api/manifest?product=EQL2.3";
        /// <summary>
        /// xUnit builds a new instance for each Fact, so every test gets its own folder named by a
        /// 32-hex-digit GUID.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "eql_test_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The ini is not inside dir, so every test uses the same file; the constructor and Dispose
        /// both delete it.
        /// </summary>
        private readonly string ini = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "EQLUpdater.ini");
        private readonly string experts;

        public UpdaterTests()
        {
            // CreateDirectory also creates dir itself, and experts keeps the full path that later
            // assertions compare against.
            experts = Directory.CreateDirectory(Path.Combine(dir, "Experts")).FullName;
            // MT5's Common\Files (where the updater copies itself) goes under the test's folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            // File.Delete does not throw when the file is absent, so each test starts from the
            // built-in defaults.
            File.Delete(ini);
        }

        public void Dispose()
        {
            File.Delete(ini);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void StartTakesCommandLineOverIniOverDefaults()
        {
            string iniExperts = Directory.CreateDirectory(Path.Combine(dir, "IniExperts")).FullName;
            // With no ini and no arguments, the first box holds DefaultManifest.
            var form = Run(new string[0]);
            Assert.Equal(DefaultManifest, form.Boxes[0]);
            Assert.Contains("准备就绪", form.Log);

            File.WriteAllLines(ini, new[] { "ManifestUrl=http://ini/manifest", "ExpertsDir=" + iniExperts });
            form = Run(new string[0]);
            Assert.Equal("http://ini/manifest", form.Boxes[0]);
            Assert.Equal(iniExperts, form.Boxes[1]);

            // The ini written above still exists, so this shows that arguments win over it.
            form = Run(new[] { "--manifest", "http://cli/manifest", "--experts", experts });
            Assert.Equal("http://cli/manifest", form.Boxes[0]);
            Assert.Equal(experts, form.Boxes[1]);
        }

        [Fact]
        public void SaveWritesManifestUrlToIni()
        {
            // The Save click writes the box to the ini, and the following run with no arguments
            // reads the value back from it.
            Run(new[] { "--manifest", "http://saved/manifest" }, f => Click(f, "保存"));
            Assert.Contains("ManifestUrl=http://saved/manifest", File.ReadAllText(ini));
            Assert.Equal("http://saved/manifest", Run(new string[0]).Boxes[0]);
        }

        [Fact]
        public void CheckLogsTheManifest()
        {
            // Publish always advertises version 2.4, whatever file name is passed in.
            string manifest = Publish("new EA", null, "EQL2.4.ex5");
            string log = Run(new[] { "--manifest", manifest }, f => Click(f, "检查更新")).Log;
            Assert.Contains("服务器版本: 2.4", log);
            Assert.Contains("下载地址: " + Url(Path.Combine(dir, "published.ex5")), log);
            Assert.Contains("文件名: EQL2.4.ex5", log);
            Assert.Contains("公告: 请关闭 MT5", log);
            // A check also stores the URL it used in the ini.
            Assert.Contains("ManifestUrl=" + manifest, File.ReadAllText(ini));
        }

        [Fact]
        public void CheckReportsEmptyAndUnreachableUrls()
        {
            // The first TextBox is the manifest box, and a lone space counts as empty.
            string log = Run(new string[0], f => { f.Controls.OfType<TextBox>().First().Text = " "; Click(f, "检查更新"); }).Log;
            Assert.Contains("请先填写更新清单URL。", log);
            // missing.json is never written, so reading that URL fails.
            log = Run(new[] { "--manifest", Url(Path.Combine(dir, "missing.json")) }, f => Click(f, "检查更新")).Log;
            Assert.Contains("检查失败", log);
        }

        [Fact]
        public void UpdateReplacesTheFileAndKeepsTheOldOne()
        {
            File.WriteAllText(Path.Combine(experts, "EQL2.3.ex5"), "old EA");
            // The published file_name matches the existing file, so the update overwrites it and
            // moves exactly one old copy into EQL_backup.
            string log = Run(new[] { "--manifest", Publish("new EA", null, "EQL2.3.ex5"), "--experts", experts }, f => Click(f, "一键更新")).Log;
            Assert.Contains("更新完成", log);
            Assert.Equal("new EA", File.ReadAllText(Path.Combine(experts, "EQL2.3.ex5")));
            Assert.Equal("old EA", File.ReadAllText(Directory.GetFiles(Path.Combine(experts, "EQL_backup")).Single()));
        }

        [Fact]
        public void UpdateStopsOnShaMismatchOrMissingExperts()
        {
            File.WriteAllText(Path.Combine(experts, "EQL2.3.ex5"), "old EA");
            // The given hash differs from the hash of the content, so the update must stop before
            // any backup folder is created.
            string manifest = Publish("new EA", new string('0', 64), "EQL2.3.ex5");
            string log = Run(new[] { "--manifest", manifest, "--experts", experts }, f => Click(f, "一键更新")).Log;
            Assert.Contains("校验失败", log);
            Assert.Equal("old EA", File.ReadAllText(Path.Combine(experts, "EQL2.3.ex5")));
            Assert.False(Directory.Exists(Path.Combine(experts, "EQL_backup")));

            string missing = Path.Combine(dir, "NoExperts");
            // The last TextBox is the Experts box.
            log = Run(new[] { "--manifest", manifest }, f => { f.Controls.OfType<TextBox>().Last().Text = missing; Click(f, "一键更新"); }).Log;
            Assert.Contains("Experts路径不存在: " + missing, log);
        }

        [Fact]
        public void PanelRequestOverridesAndAutoUpdates()
        {
            string other = Directory.CreateDirectory(Path.Combine(dir, "Other")).FullName;
            string ea = Write("request.ex5", "requested EA");
            // experts_dir points to a folder that does not exist, and file_name is a full path
            // inside other. The assertions require experts_dir_alt to be used, only the bare name
            // Panel.ex5 to be kept, and the request's download_url and sha256 to replace those
            // from the manifest.
            string request = Write("request.json", "{\"manifest_url\":\"" + Publish("manifest EA", null, "EQL2.3.ex5") + "\","
                + "\"experts_dir\":\"" + Path.Combine(dir, "NoExperts") + "\",\"experts_dir_alt\":\"" + experts + "\","
                + "\"download_url\":\"" + Url(ea) + "\",\"sha256\":\"" + Sha("requested EA") + "\",\"file_name\":\"" + Path.Combine(other, "Panel.ex5") + "\"}");
            // With --auto the update runs while the form loads, with no click, and the request's
            // values replace the --manifest and --experts arguments.
            var form = Run(new[] { "--manifest", "http://cli/manifest", "--experts", other, "--request", request, "--auto" });
            Assert.Contains("来自 EA 面板的更新请求：" + request, form.Log);
            Assert.Contains("更新完成", form.Log);
            Assert.Equal("requested EA", File.ReadAllText(Path.Combine(experts, "Panel.ex5")));
            Assert.Empty(Directory.GetFiles(other));
        }

        [Fact]
        public void ManifestParseFallsBackAndUnescapes()
        {
            Manifest m = Manifest.Parse("{\"version\":\"2.5\",\"download_url\":\"http:\\/\\/h\\/a.ex5\",\"message\":\"\\u66f4\\u65b0 \\\"x\\\" C:\\\\MT5\"}");
            Assert.Equal("2.5", m.LatestVersion);
            Assert.Equal("EQL2.3.ex5", m.FileName);
            Assert.Equal("http://h/a.ex5", m.DownloadUrl);
            Assert.Equal("更新 \"x\" C:\\MT5", m.Message);
            // When both keys are present, latest_version wins over version.
            Assert.Equal("2.6", Manifest.Parse("{\"version\":\"2.5\",\"latest_version\":\"2.6\"}").LatestVersion);
        }

        [Fact]
        public void CommandOptionsTakeBothPrefixesAndMissingRequest()
        {
            // Options accept a slash prefix in any case, and a request path is kept even though
            // its file does not exist.
            CommandOptions o = CommandOptions.Parse(new[] { "/MANIFEST", "http://m", "/experts", "D", "/auto", "/request", Path.Combine(dir, "none.json") });
            Assert.Equal("http://m", o.ManifestUrl);
            Assert.Equal("D", o.ExpertsDir);
            Assert.True(o.Auto);
            Assert.Equal(Path.Combine(dir, "none.json"), o.RequestPath);
            // A download URL that is not given comes back as an empty string, not null.
            Assert.Equal("", o.DownloadUrl);
        }

        /// <summary>
        /// Snapshot of all text box values in control order plus the log text, taken before the
        /// form is disposed.
        /// </summary>
        private sealed class Shown
        {
            public string[] Boxes;
            public string Log;
        }

        // Builds the window as Program.Main does, shows it, lets act click, and closes any message box it opens.
        private static Shown Run(string[] args, Action<Form> act = null)
        {
            // The timer ticks on the UI thread during Pump, so it closes modal message boxes that
            // the form opens.
            using (MainForm form = new MainForm(CommandOptions.Parse(args)))
            using (Timer closer = new Timer { Interval = 100 })
            {
                closer.Tick += delegate
                {
                    // ToList copies the list first because closing a form changes OpenForms while
                    // it is being enumerated.
                    foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) open.Close();
                };
                closer.Start();
                form.Show();
                // The first pump lets load-time work such as --auto finish, and the second lets
                // work started by the click finish.
                Pump();
                if (act != null) act(form);
                Pump();
                Shown shown = new Shown
                {
                    Boxes = form.Controls.OfType<TextBox>().Select(t => t.Text).ToArray(),
                    Log = form.Controls.OfType<RichTextBox>().Single().Text
                };
                form.Close();
                return shown;
            }
        }

        private static void Pump()
        {
            // Messages are pumped for a fixed 300 ms of wall time, so work that lasts longer is
            // not seen by the snapshot.
            DateTime end = DateTime.Now.AddMilliseconds(300);
            while (DateTime.Now < end) Application.DoEvents();
        }

        private static void Click(Form form, string text)
        {
            // Single throws unless exactly one button has this caption.
            form.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();
        }

        private string Publish(string content, string sha, string fileName)
        {
            string ea = Write("published.ex5", content);
            // Every call rewrites the same two files, so a later Publish replaces an earlier one.
            // With a null sha the real content hash is used.
            return Url(Write("manifest.json", "{\"latest_version\":\"2.4\",\"download_url\":\"" + Url(ea) + "\",\"sha256\":\""
                + (sha ?? Sha(content)) + "\",\"file_name\":\"" + fileName + "\",\"message\":\"请关闭 MT5\"}"));
        }

        private string Write(string name, string text)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        private static string Url(string path)
        {
            return new Uri(path).AbsoluteUri;
        }

        private static string Sha(string text)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }
    }
}
