/*
 * A Windows Forms tool that reads a JSON update manifest, downloads the file it points to, checks
 * its SHA-256 hash and copies it into a chosen MT5 Experts folder, first backing up any copy
 * already there. Command-line arguments and an optional request JSON file are parsed into
 * CommandOptions. These options seed the form's fields and can override the manifest's download
 * URL, hash and file name. The manifest URL and Experts folder are kept as key=value lines in an
 * ini file beside the executable. RunUpdate fetches the manifest through CheckUpdate when none is
 * cached yet, and with the auto flag the update runs once after the form is first shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace EQLUpdater
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Set before any WebClient request so that every download in the process uses TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Options are parsed before the form is built, so values from the request file are
            // already in place when the constructor picks its defaults.
            Application.Run(new MainForm(CommandOptions.Parse(args)));
        }
    }

    internal sealed class MainForm : Form
    {
        private TextBox manifestBox;
        private TextBox expertsBox;
        private RichTextBox logBox;
        private Button checkButton;
        private Button updateButton;
        /// <summary>
        /// Null until CheckUpdate succeeds. RunUpdate reuses the cached value, so a second update
        /// does not fetch the manifest again.
        /// </summary>
        private Manifest manifest;
        private readonly CommandOptions options;
        /// <summary>
        /// Keeps the auto update to a single run even if OnShown is raised again.
        /// </summary>
        private bool autoStarted;

        public MainForm(CommandOptions options)
        {
            this.options = options;
            Text = "EQL 更新器";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(820, 560);
            MinimumSize = new Size(760, 520);
            BackColor = Color.FromArgb(7, 12, 18);
            Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold);

            // Picks the first non-blank value: the command line or request file, then the ini
            // file, then the built-in URL.
            string defaultManifest = FirstText(options.ManifestUrl, ReadIni("ManifestUrl"), "https://updates.example/api/manifest?product=EQL2.3");
            // Only directories that exist qualify, so a stale ini path falls through to the next
            // candidate. If none exists, the box starts empty.
            string defaultExperts = FirstExisting(options.ExpertsDir, options.ExpertsDirAlt, ReadIni("ExpertsDir"), GuessExpertsDir());

            Controls.Add(Label("EQL 更新器", 24, 18, 320, 36, Color.FromArgb(236, 199, 111), 20F));
            Controls.Add(Label("检测新版本、下载、校验并替换 MT5 Experts 里的 EA 文件。更新前建议先关闭 MT5 或移除图表上的 EA。", 26, 58, 740, 24, Color.FromArgb(205, 220, 235), 9F));

            Controls.Add(Label("更新清单URL", 32, 102, 120, 26, Color.White, 10F));
            manifestBox = TextBox(155, 98, 510, 32, defaultManifest);
            Controls.Add(manifestBox);
            Button saveManifestButton = Button("保存", 675, 98, 90, 32, Color.FromArgb(76, 132, 190));
            saveManifestButton.Click += delegate { WriteIni("ManifestUrl", manifestBox.Text.Trim()); Log("已保存更新清单URL。"); };
            Controls.Add(saveManifestButton);

            Controls.Add(Label("Experts路径", 32, 150, 120, 26, Color.White, 10F));
            expertsBox = TextBox(155, 146, 510, 32, defaultExperts);
            Controls.Add(expertsBox);
            Button browse = Button("选择", 675, 146, 90, 32, Color.FromArgb(76, 132, 190));
            browse.Click += delegate
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "选择 MT5 的 MQL5\\Experts 文件夹";
                    if (Directory.Exists(expertsBox.Text)) dlg.SelectedPath = expertsBox.Text;
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        expertsBox.Text = dlg.SelectedPath;
                        // The chosen folder is saved at once, before any update runs.
                        WriteIni("ExpertsDir", expertsBox.Text.Trim());
                    }
                }
            };
            Controls.Add(browse);

            checkButton = Button("检查更新", 155, 198, 160, 38, Color.FromArgb(21, 155, 96));
            checkButton.Click += delegate { CheckUpdate(); };
            Controls.Add(checkButton);

            updateButton = Button("一键更新", 335, 198, 160, 38, Color.FromArgb(212, 172, 84));
            updateButton.Click += delegate { RunUpdate(true); };
            Controls.Add(updateButton);

            logBox = new RichTextBox();
            logBox.Location = new Point(32, 258);
            logBox.Size = new Size(733, 245);
            logBox.BackColor = Color.FromArgb(12, 20, 30);
            logBox.ForeColor = Color.FromArgb(210, 230, 240);
            logBox.BorderStyle = BorderStyle.FixedSingle;
            logBox.ReadOnly = true;
            Controls.Add(logBox);

            Log("准备就绪。更新前建议关闭 MT5，或先移除图表上的 EA。");
            // Runs on every launch and copies the running executable into the MT5 Common\Files
            // folder.
            TryInstallToCommonFiles();
            if (!string.IsNullOrWhiteSpace(options.RequestPath)) Log("来自 EA 面板的更新请求：" + options.RequestPath);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (options.Auto && !autoStarted)
            {
                autoStarted = true;
                // BeginInvoke queues the update until the Shown handling has finished, so the
                // window can paint before the synchronous download takes over the UI thread.
                this.BeginInvoke(new Action(delegate { RunUpdate(true); }));
            }
        }

        private void CheckUpdate()
        {
            // Everything here runs on the UI thread. Any failure is only logged, and the manifest
            // field keeps its previous value because it is assigned only after a successful
            // download and parse.
            try
            {
                string url = manifestBox.Text.Trim();
                if (url.Length == 0) { Log("请先填写更新清单URL。"); return; }
                using (WebClient wc = new WebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    string json = wc.DownloadString(url);
                    manifest = Manifest.Parse(json);
                }
                // Non-blank option values replace the server's values. For example, a download_url
                // from the request file wins over the one in the manifest.
                if (!string.IsNullOrWhiteSpace(options.DownloadUrl)) manifest.DownloadUrl = options.DownloadUrl;
                if (!string.IsNullOrWhiteSpace(options.Sha256)) manifest.Sha256 = options.Sha256;
                if (!string.IsNullOrWhiteSpace(options.FileName)) manifest.FileName = options.FileName;
                Log("服务器版本: " + manifest.LatestVersion);
                Log("下载地址: " + manifest.DownloadUrl);
                Log("文件名: " + manifest.FileName);
                if (!string.IsNullOrWhiteSpace(manifest.Message)) Log("公告: " + manifest.Message);
                // The URL is saved only after it has been fetched and parsed without error.
                WriteIni("ManifestUrl", url);
            }
            catch (Exception ex)
            {
                Log("检查失败: " + ex.Message);
            }
        }

        private void RunUpdate(bool showMessage)
        {
            try
            {
                // If this CheckUpdate call fails, the manifest stays null and the next check logs
                // that no manifest is available.
                if (manifest == null) CheckUpdate();
                if (manifest == null || string.IsNullOrWhiteSpace(manifest.DownloadUrl))
                {
                    Log("没有可用更新清单。");
                    return;
                }
                string expertsDir = expertsBox.Text.Trim();
                if (!Directory.Exists(expertsDir))
                {
                    Log("Experts路径不存在: " + expertsDir);
                    return;
                }
                WriteIni("ExpertsDir", expertsDir);
                // The name is timestamped to the second.
                string temp = Path.Combine(Path.GetTempPath(), "EQL_update_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".tmp");
                Log("开始下载...");
                using (WebClient wc = new WebClient())
                {
                    wc.Headers.Add("Cache-Control", "no-cache");
                    wc.DownloadFile(manifest.DownloadUrl, temp);
                }
                string actual = Sha256(temp);
                Log("SHA256: " + actual);
                // The comparison ignores case because Sha256 returns uppercase hex. It is skipped
                // entirely when no expected hash was supplied.
                if (!string.IsNullOrWhiteSpace(manifest.Sha256) && !actual.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(temp);
                    Log("校验失败，已取消更新。服务器SHA256: " + manifest.Sha256);
                    return;
                }
                // GetFileName strips any directory part, so a name like sub\EQL.ex5 is written as
                // EQL.ex5 directly in expertsDir.
                string fileName = Path.GetFileName(string.IsNullOrWhiteSpace(manifest.FileName) ? "EQL2.3.ex5" : manifest.FileName);
                string target = Path.Combine(expertsDir, fileName);
                if (File.Exists(target))
                {
                    string backupDir = Path.Combine(expertsDir, "EQL_backup");
                    Directory.CreateDirectory(backupDir);
                    // For example, EQL2.3.ex5 is backed up as EQL_backup\EQL2.3_<timestamp>.ex5,
                    // with the timestamp in the yyyyMMdd_HHmmss format.
                    string backup = Path.Combine(backupDir, Path.GetFileNameWithoutExtension(fileName) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + Path.GetExtension(fileName));
                    File.Copy(target, backup, true);
                    Log("已备份旧版: " + backup);
                }
                // The old file is overwritten. If MT5 still holds it open, the copy throws, and
                // the catch below tells the user to close MT5.
                File.Copy(temp, target, true);
                File.Delete(temp);
                Log("更新完成: " + target);
                if (showMessage) MessageBox.Show(this, "更新完成。请重启 MT5 或重新加载 EA，让新版本生效。", "EQL 更新器", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Log("更新失败: " + ex.Message);
                if (showMessage) MessageBox.Show(this, "更新失败：" + ex.Message + "\n\n如果提示文件被占用，请关闭 MT5 后再试。", "EQL 更新器", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Streams the file through SHA-256 and returns 64 uppercase hex characters, two per hash
        /// byte.
        /// </summary>
        private static string Sha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                byte[] h = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder();
                foreach (byte b in h) sb.Append(b.ToString("X2"));
                return sb.ToString();
            }
        }

        private void Log(string text)
        {
            // Each line gets an HH:mm:ss prefix. Callers must be on the UI thread, since it
            // touches the control directly.
            logBox.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + text + Environment.NewLine);
        }

        /// <summary>
        /// These static helpers share their names with the control types they build and apply the
        /// form's shared styling.
        /// </summary>
        private static Label Label(string text, int x, int y, int w, int h, Color color, float size)
        {
            Label l = new Label();
            l.Text = text;
            l.Location = new Point(x, y);
            l.Size = new Size(w, h);
            l.ForeColor = color;
            l.BackColor = Color.Transparent;
            l.Font = new Font("Microsoft YaHei UI", size, FontStyle.Bold);
            return l;
        }

        private static TextBox TextBox(int x, int y, int w, int h, string text)
        {
            TextBox t = new TextBox();
            t.Location = new Point(x, y);
            t.Size = new Size(w, h);
            t.Text = text;
            t.BackColor = Color.FromArgb(24, 31, 42);
            t.ForeColor = Color.White;
            t.BorderStyle = BorderStyle.FixedSingle;
            return t;
        }

        private static Button Button(string text, int x, int y, int w, int h, Color color)
        {
            Button b = new Button();
            b.Text = text;
            b.Location = new Point(x, y);
            b.Size = new Size(w, h);
            b.BackColor = color;
            b.ForeColor = Color.White;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            return b;
        }

        private static string AppDir
        {
            // Uses the app domain's base directory when the executable path has no directory part.
            get { return Path.GetDirectoryName(Application.ExecutablePath) ?? AppDomain.CurrentDomain.BaseDirectory; }
        }

        private static string IniPath
        {
            get { return Path.Combine(AppDir, "EQLUpdater.ini"); }
        }

        /// <summary>
        /// The first line whose key matches, ignoring case, wins. Lines without '=' or starting
        /// with '=' are skipped, and any read error returns an empty string.
        /// </summary>
        private static string ReadIni(string key)
        {
            try
            {
                if (!File.Exists(IniPath)) return "";
                string[] lines = File.ReadAllLines(IniPath, Encoding.UTF8);
                foreach (string line in lines)
                {
                    int pos = line.IndexOf('=');
                    if (pos <= 0) continue;
                    string k = line.Substring(0, pos).Trim();
                    string v = line.Substring(pos + 1).Trim();
                    if (k.Equals(key, StringComparison.OrdinalIgnoreCase)) return v;
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Rewrites the whole file. Other keys are kept, but lines without a key=value form are
        /// dropped, and for duplicate keys the last one read survives. Exceptions are not caught
        /// here.
        /// </summary>
        private static void WriteIni(string key, string value)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(IniPath))
            {
                string[] lines = File.ReadAllLines(IniPath, Encoding.UTF8);
                foreach (string line in lines)
                {
                    int pos = line.IndexOf('=');
                    if (pos <= 0) continue;
                    dict[line.Substring(0, pos).Trim()] = line.Substring(pos + 1).Trim();
                }
            }
            dict[key] = value;
            var output = new List<string>();
            foreach (var pair in dict) output.Add(pair.Key + "=" + pair.Value);
            File.WriteAllLines(IniPath, output, Encoding.UTF8);
        }

        /// <summary>
        /// Returns the first argument that is not null or whitespace, or an empty string if there
        /// is none.
        /// </summary>
        private static string FirstText(params string[] values)
        {
            foreach (string v in values)
            {
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }
            return "";
        }

        /// <summary>
        /// Like FirstText, but each path must also exist as a directory.
        /// </summary>
        private static string FirstExisting(params string[] paths)
        {
            foreach (string p in paths)
            {
                if (!string.IsNullOrWhiteSpace(p) && Directory.Exists(p)) return p;
            }
            return "";
        }

        private static string GuessExpertsDir()
        {
            // Checked in order. The last candidate is the Common\Files folder, not an Experts
            // folder.
            string[] candidates =
            {
                @"C:\Program Files\GTC Global SA MetaTrader 5\MQL5\Experts",
                @"C:\Program Files\MetaTrader 5\MQL5\Experts",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"MetaQuotes\Terminal\Common\Files")
            };
            foreach (string c in candidates)
            {
                if (Directory.Exists(c)) return c;
            }
            return "";
        }

        private void TryInstallToCommonFiles()
        {
            try
            {
                string common = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"MetaQuotes\Terminal\Common\Files");
                Directory.CreateDirectory(common);
                string target = Path.Combine(common, "EQLUpdater.exe");
                string self = Application.ExecutablePath;
                // Skips the copy when the program already runs from the target, so it never copies
                // itself onto itself. Any error is logged rather than thrown.
                if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(self, target, true);
                    Log("已安装到 MT5 Common\\Files，EA 面板后续可直接调用。");
                }
            }
            catch (Exception ex)
            {
                Log("自动安装到 Common\\Files 失败: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Holds the manifest's string fields. CheckUpdate may overwrite three of them from the
    /// options.
    /// </summary>
    internal sealed class Manifest
    {
        public string LatestVersion;
        public string DownloadUrl;
        public string Sha256;
        public string FileName;
        public string Message;

        public static Manifest Parse(string json)
        {
            Manifest m = new Manifest();
            // latest_version is preferred, and version is used when it is missing.
            m.LatestVersion = Json(json, "latest_version", Json(json, "version", ""));
            m.DownloadUrl = Json(json, "download_url", "");
            m.Sha256 = Json(json, "sha256", "");
            m.FileName = Json(json, "file_name", "EQL2.3.ex5");
            m.Message = Json(json, "message", "");
            return m;
        }

        private static string Json(string json, string key, string fallback)
        {
            // Finds the first "key": "string" pair anywhere in the text, whatever its nesting,
            // matching the key without regard to case. Only string values match, so numbers or
            // booleans return the fallback. The \\. alternative keeps escaped quotes inside the
            // capture, and Regex.Unescape then turns backslash escapes such as \" and \n into
            // characters.
            Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:\\\\.|[^\"])*)\"", RegexOptions.IgnoreCase);
            if (!m.Success) return fallback;
            return Regex.Unescape(m.Groups[1].Value);
        }
    }

    internal sealed class CommandOptions
    {
        public bool Auto;
        public string RequestPath = "";
        public string ManifestUrl = "";
        public string ExpertsDir = "";
        /// <summary>
        /// Set only from the request file. It is the second Experts folder candidate in the form.
        /// </summary>
        public string ExpertsDirAlt = "";
        public string DownloadUrl = "";
        public string Sha256 = "";
        public string FileName = "";

        /// <summary>
        /// Flags take a -- or / prefix and ignore case. A value flag consumes the next argument
        /// only when that argument is non-empty; otherwise the flag is ignored. Unknown arguments
        /// are skipped, and values are not trimmed.
        /// </summary>
        public static CommandOptions Parse(string[] args)
        {
            CommandOptions o = new CommandOptions();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i].Trim();
                string next = i + 1 < args.Length ? args[i + 1] : "";
                if (a.Equals("--auto", StringComparison.OrdinalIgnoreCase) || a.Equals("/auto", StringComparison.OrdinalIgnoreCase))
                {
                    o.Auto = true;
                }
                else if ((a.Equals("--request", StringComparison.OrdinalIgnoreCase) || a.Equals("/request", StringComparison.OrdinalIgnoreCase)) && next.Length > 0)
                {
                    o.RequestPath = next;
                    i++;
                }
                else if ((a.Equals("--manifest", StringComparison.OrdinalIgnoreCase) || a.Equals("/manifest", StringComparison.OrdinalIgnoreCase)) && next.Length > 0)
                {
                    o.ManifestUrl = next;
                    i++;
                }
                else if ((a.Equals("--experts", StringComparison.OrdinalIgnoreCase) || a.Equals("/experts", StringComparison.OrdinalIgnoreCase)) && next.Length > 0)
                {
                    o.ExpertsDir = next;
                    i++;
                }
            }
            // The request file is applied after all arguments are read, so its values override
            // theirs.
            if (!string.IsNullOrWhiteSpace(o.RequestPath) && File.Exists(o.RequestPath)) o.ApplyRequest(File.ReadAllText(o.RequestPath, Encoding.UTF8));
            return o;
        }

        private void ApplyRequest(string json)
        {
            // A non-blank request value wins, and otherwise the command-line value is kept. For
            // example, --manifest A with a manifest_url of B in the request file gives B.
            ManifestUrl = FirstText(Json(json, "manifest_url", ""), ManifestUrl);
            ExpertsDir = FirstText(Json(json, "experts_dir", ""), ExpertsDir);
            ExpertsDirAlt = FirstText(Json(json, "experts_dir_alt", ""), ExpertsDirAlt);
            DownloadUrl = FirstText(Json(json, "download_url", ""), DownloadUrl);
            Sha256 = FirstText(Json(json, "sha256", ""), Sha256);
            FileName = FirstText(Json(json, "file_name", ""), FileName);
        }

        /// <summary>
        /// Same pattern and behaviour as Manifest's Json helper.
        /// </summary>
        private static string Json(string json, string key, string fallback)
        {
            Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:\\\\.|[^\"])*)\"", RegexOptions.IgnoreCase);
            if (!m.Success) return fallback;
            return Regex.Unescape(m.Groups[1].Value);
        }

        /// <summary>
        /// Returns the first argument that is not null or whitespace, or an empty string if there
        /// is none.
        /// </summary>
        private static string FirstText(params string[] values)
        {
            foreach (string v in values)
            {
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }
            return "";
        }
    }
}
