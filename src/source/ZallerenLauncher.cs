/*
 * A Windows Forms launcher that shows a small status window, picks an update server, brings the
 * game folder in line with that server's manifest, replaces its own executable when the manifest
 * carries a newer copy, and then starts the game. Main builds the window, and its Shown event
 * starts Work on a background thread. Work runs Update, then SelfUpdate, then Launch, in that
 * order; SelfUpdate reads the manifest and launcher copy that Update has just written into the
 * game folder. The static form and label are shared with the worker thread only through Say and
 * BeginInvoke. The static result field carries Update's message back to Work.
 */
using System;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

// 灰燼開拓地 啟動器
//
// 資料夾（Home = 環境變數 ZALLEREN_HOME，沒有就是 exe 所在的資料夾）：
//   game/               遊戲本體與 game/manifest.json（本機版本）
//   servers.txt         自己補的後備伺服器，一行一個
//   update_tmp/         更新到一半
//   launcher.log        啟動器紀錄
//
// 行為：
//   1. 依序拜訪伺服器清單（servers.txt → 預設），第一個拿得到 manifest 的就用。
//   2. 版本一致就直接開遊戲；不一致就按清單下載，
//      全部下載＋檢查碼都對才動本機檔案。
//   3. 自己也更新：launcher/ZalveRix.exe（在遊戲資料夾裡，跟 Zalleren.exe 走同一份清單）。
//      比對檢查碼，不一樣就先把新檔複製到旁邊，驗證過才用搬名字換；
//      這次開的還是舊版，下次生效。任一步失敗就還原，最壞是「這次放棄更新」。

static class ZallerenLauncher
{
    // 預設伺服器（servers.txt 裡的排在前面）
    static readonly string[] DEFAULT_SERVERS = new string[] {
        "https://dl.launcher-mirror.example",
    };
    // 已撤回的伺服器 — servers.txt 裡以這些開頭的一律略過
    static readonly string[] RETIRED = new string[] {
        "http://203.0.113.128:",      // IP 已換
		"http://192.168.0.97:"      // 只在 LAN 內
	};
    const bool FollowSystem = true;                   // 預設跟隨系統
    const string TARGET = "pc";                       // 伺服器上 manifest 所在的子路徑
    const string LAUNCHER_REL = "launcher/ZalveRix.exe"; // manifest 裡的啟動器路徑

    /// <summary>
    /// The trailing separator is trimmed so that SelfUpdate's comparison of GetFullPath(Home) with
    /// the executable's directory name can match, because GetDirectoryName never ends in a
    /// separator.
    /// </summary>
    static string Home = Environment.GetEnvironmentVariable("ZALLEREN_HOME") ?? AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
    static Form form;
    static Label label;
    static string result = "";

    /// <summary>
    /// This overload passes a path string as Unicode; the overload below passes null pointers when
    /// no item is needed.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern void SHChangeNotify(int eventId, uint flags, string item1, IntPtr item2);
    [DllImport("shell32.dll")]
    static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

    // 紀錄寫到 <Home>\launcher.log
    static void Log(string s)
    {
        // Newlines are flattened so each entry stays on one log line. Any write failure is
        // swallowed so logging can never stop an update or launch.
        try { File.AppendAllText(Path.Combine(Home, "launcher.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                + " " + s.Replace("\n", " ") + "\r\n", Encoding.UTF8); }
        catch { }
    }

    static string GameDir { get { return Path.Combine(Home, "game"); } }
    static string Exe { get { return Path.Combine(GameDir, "Zalleren.exe"); } }

    static bool Running()
    {
        try
        {
            // Only a process whose main module is this Home's Zalleren.exe counts. A same-named
            // game from another folder does not block updating.
            foreach (Process p in Process.GetProcessesByName("Zalleren"))
            {
                try
                {
                    // Reading MainModule can throw for processes this user cannot inspect; such
                    // processes are skipped.
                    if (String.Equals(p.MainModule.FileName, Exe, StringComparison.OrdinalIgnoreCase)) return true;
                }
                catch { }
            }
        }
        catch { }
        return false;
    }

    // ------- 語言：依系統的 UI 語系 -------
    static readonly int Lang = DetectLang();                 // 0 繁中 1 簡中 2 日 3 英
    static int DetectLang()
    {
        string c = CultureInfo.CurrentUICulture.Name.ToLowerInvariant();
        // For example, "zh-TW", "zh-HK" and "zh-Hant-SG" give 0, while "zh-CN" gives 1; "ja-JP"
        // gives 2, and anything else, such as "fr-FR", falls to 3.
        if (c.StartsWith("zh")) return (c.Contains("tw") || c.Contains("hk") || c.Contains("mo") || c.Contains("hant")) ? 0 : 1;
        if (c.StartsWith("ja")) return 2;
        return 3;
    }
    static string L(string tw, string cn, string ja, string en)
    {
        // Picks one of four parallel strings by the Lang index; every user-facing message in this
        // class goes through here.
        switch (Lang) { case 0: return tw; case 1: return cn; case 2: return ja; default: return en; }
    }
    static string GameTitle()                                // 視窗標題：讀遊戲的 locales.json
    {
        try
        {
            string f = Path.Combine(GameDir, "Zalleren_Data/StreamingAssets/art/title/locales.json");
            // Expects a top-level "titles" array of objects with "locale" and "text". A missing
            // key or wrong shape throws, and the catch falls back to the built-in name.
            Dictionary<string, object> j = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(f, Encoding.UTF8));
            string want = L("zh-Hant", "zh-Hans", "ja", "en");
            foreach (Dictionary<string, object> t in (ArrayList)j["titles"])
                if (Convert.ToString(t["locale"]) == want && !String.IsNullOrWhiteSpace(Convert.ToString(t["text"])))
                    return Convert.ToString(t["text"]);
        }
        catch { }
        return L("灰燼開拓地", "灰烬开拓地", "アッシュヘイヴン", "Ashen Haven"); // 讀不到就用內建名稱
    }
    
    [STAThread]
    static void Main()
    {
        // TLS 1.2 is OR'd into whatever protocols are already enabled rather than replacing them.
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        Application.EnableVisualStyles();
        form = new Form();
        form.Text = GameTitle();
        form.Width = 460; form.Height = 150;
        form.StartPosition = FormStartPosition.CenterScreen;
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.MaximizeBox = form.MinimizeBox = false;
        form.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        label = new Label();
        label.Dock = DockStyle.Fill;
        label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        label.Font = new System.Drawing.Font(L("Microsoft JhengHei", "Microsoft YaHei", "Yu Gothic UI", "Segoe UI"), 11);
        label.Text = L("檢查更新中…", "正在检查更新…", "アップデートを確認中…", "Checking for updates…");
        form.Controls.Add(label);
        // Starting the work only after Shown lets the window paint first. IsBackground means
        // closing the form ends the process even if the thread is still downloading.
        form.Shown += delegate { new Thread(Work) { IsBackground = true }.Start(); }; // 視窗顯示後才在背景開始檢查

        Application.Run(form);
    }

    static void Say(string s)
    {
        // BeginInvoke hands the label change to the UI thread without waiting. A failure, such as
        // a form that is already closed, is ignored.
        try { form.BeginInvoke((MethodInvoker)delegate { label.Text = s; }); } catch { }
    }

    static void Work()
    {
        try
        {
            Directory.CreateDirectory(Home);
            if (Running())
            {
                Say(L("遊戲已經在執行中。\n要更新請先關掉遊戲，再開一次這個啟動器。", "游戏已经在运行中。\n要更新请先关闭游戏，再打开一次这个启动器。", "ゲームはすでに起動しています。\nアップデートするには、ゲームを終了してからランチャーをもう一度開いてください。", "The game is already running.\nTo update, close the game and open this launcher again."));
                // The message stays readable for 2.5 seconds, then the window closes without
                // launching a second copy.
                Thread.Sleep(2500);
                form.BeginInvoke((MethodInvoker)delegate { form.Close(); });
                return;
            }
            // Update returns "" when there is nothing to report, otherwise a localized message; an
            // exception it throws becomes the message in the catch below.
            result = Update();
        }
        catch (Exception e)
        {
            result = L("更新時發生錯誤，使用本機版本：", "更新时发生错误，使用本地版本：", "アップデート中にエラーが発生しました。ローカル版で起動します：", "Update failed; starting the local version: ") + e.Message;
        }

        // Runs even after a failed Update, so a launcher copy already in the game folder can still
        // be installed.
        try { SelfUpdate(); } catch (Exception e) { Log("啟動器自我更新失敗（照常開遊戲）：" + e.Message); }

        if (!File.Exists(Exe))
        {
            // The window is left open with this message and the thread ends, so the user closes it
            // by hand.
            Say(L("本機沒有遊戲內容，而且連不上更新伺服器。\n請確認網路後再開一次。", "本机没有游戏内容，而且连不上更新服务器。\n请确认网络后再打开一次。", "ゲームデータがなく、アップデートサーバーにも接続できません。\nネットワークを確認してからもう一度開いてください。", "No game files found and the update server is unreachable.\nCheck your connection and try again."));
            return;
        }

        Dictionary<string, object> m = ReadManifest(Path.Combine(GameDir, "manifest.json"));
        Log((result == "" ? "已是最新" : result) + "｜本機版本 " + Ver(m));
        if (result != "") { Say(result); Thread.Sleep(1600); }

        // Setting ZALLEREN_NO_LAUNCH to "1" runs the update steps without starting the game.
        if (Environment.GetEnvironmentVariable("ZALLEREN_NO_LAUNCH") != "1")
            Launch();
        form.BeginInvoke((MethodInvoker)delegate { form.Close(); });
    }

    // ---------------- 更新 ----------------

    static Dictionary<string, object> ReadManifest(string file)
    {
        // Returns null for a missing file or unreadable JSON; callers treat null as "no local
        // version".
        if (!File.Exists(file)) return null;
        try
        {
            JavaScriptSerializer ser = new JavaScriptSerializer();
            // Raises the serializer's default JSON length limit so a manifest listing many files
            // still parses.
            ser.MaxJsonLength = int.MaxValue;
            return ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(file, Encoding.UTF8));
        }
        catch { return null; }
    }

    /// <summary>
    /// A null manifest or one without "version" yields "", so two manifests that both lack a
    /// version compare as equal.
    /// </summary>
    static string Ver(Dictionary<string, object> m) { return m == null || !m.ContainsKey("version") ? "" : Convert.ToString(m["version"]); }

    // 複製整個資料夾；manifest.json 最後才複製
    static void CopyDir(string a, string b)
    {
        Directory.CreateDirectory(b);
        foreach (string f in Directory.GetFiles(a))
        {
            string n = Path.GetFileName(f);
            // Other files are copied first, with overwrite, and each subdirectory is handled by
            // recursion before this folder's manifest.
            if (n != "manifest.json") File.Copy(f, Path.Combine(b, n), true);
        }
        foreach (string d in Directory.GetDirectories(a))
            CopyDir(d, Path.Combine(b, Path.GetFileName(d)));
        string man = Path.Combine(a, "manifest.json");
        if (File.Exists(man)) File.Copy(man, Path.Combine(b, "manifest.json"), true);
    }

    static List<string> Servers()
    {
        List<string> list = new List<string>();
        string f = Path.Combine(Home, "servers.txt");
        if (File.Exists(f))
            foreach (string l in File.ReadAllLines(f))
            {
                string s = l.Trim();
                // Blank lines, lines starting with "#" and lines starting with a retired prefix
                // are dropped. The trailing "/" is cut so the URL join below has exactly one
                // slash.
                if (s != "" && !s.StartsWith("#") && !Array.Exists(RETIRED, r => s.StartsWith(r)))
                    list.Add(s.TrimEnd('/'));
            }
        // ZALLEREN_ONLY_SERVERS_TXT=1 時只用 servers.txt（排查用）
        if (Environment.GetEnvironmentVariable("ZALLEREN_ONLY_SERVERS_TXT") != "1")
            foreach (string d in DEFAULT_SERVERS)
                if (!list.Contains(d)) list.Add(d);
        return list;
    }

    static string Sha1(string file)
    {
        // The hash is lowercase hex without dashes, for example "A1-B2-…" becomes "a1b2…", to
        // match the manifest's "sha1" strings directly.
        using (SHA1 sha = SHA1.Create())
        using (FileStream fs = File.OpenRead(file))
            return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
    }

    // 逾時：不設的話卡住的連線會讓整個啟動器凍住
    class TimedClient : WebClient
    {
        public int Timeout = 5000;                   // 連線逾時；讀資料另外上限 20 秒
        /// <summary>
        /// Timeout covers getting a response; ReadWriteTimeout caps each stream read or write at 20
        /// seconds.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri u) { var r = base.GetWebRequest(u); r.Timeout = Timeout; HttpWebRequest h = r as HttpWebRequest; if (h != null) h.ReadWriteTimeout = 20000; return r; }
    }

    static string Update()
    {
        // ---- 第一步：依清單找第一台拿得到 manifest 的伺服器 ----
        Dictionary<string, object> local = ReadManifest(Path.Combine(GameDir, "manifest.json"));
        // A later server is tried only when the manifest download fails. Once one responds, every
        // branch below returns or throws, so a single reachable server decides the outcome.
        foreach (string s in Servers())
        {
            string url = s + "/" + TARGET + "/";
            string json;
            try
            {
                using (TimedClient c = new TimedClient() { Timeout = 4000, Encoding = Encoding.UTF8 })
                    json = c.DownloadString(url + "manifest.json?t=" + DateTime.UtcNow.Ticks);
            }
            catch { continue; }    // 抓不到版號就換下一台，不碰本機

            Dictionary<string, object> server = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(json);

            // A matching version alone is not enough: a missing Zalleren.exe still forces a full
            // file check.
            if (Ver(server) == Ver(local) && File.Exists(Exe))
                return "";

            // ---- 第二步：按清單逐一檢查檔案 ----
            ArrayList files = (ArrayList)server["files"];
            List<Dictionary<string, object>> bad = new List<Dictionary<string, object>>();
            // Keys use the OS separator and ignore case, so they match the relative paths the
            // cleanup scan produces from the disk.
            HashSet<string> keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Dictionary<string, object> f in files)
            {
                string rel = Convert.ToString(f["path"]);
                keep.Add(rel.Replace('/', Path.DirectorySeparatorChar));
                string local_file = Path.Combine(GameDir, rel.Replace('/', Path.DirectorySeparatorChar));
                if (rel.Contains("..") || Path.IsPathRooted(rel))
                    throw new Exception("manifest 路徑不合法：" + rel);
                // Only missing files or files whose hash differs are fetched; with three listed
                // files and one changed, progress shows "1 / 1".
                if (!File.Exists(local_file) || Sha1(local_file) != Convert.ToString(f["sha1"]))
                    bad.Add(f);
            }

            // ---- 第三步：先全部下載到暫存資料夾 ----
            string tmp = Path.Combine(Home, "update_tmp");
            // Leftovers from an interrupted run are removed so they cannot mix with this download.
            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
            Directory.CreateDirectory(tmp);

            int n = 0;
            try
            {
                foreach (Dictionary<string, object> f in bad)
                {
                    string rel = Convert.ToString(f["path"]);
                    string dest = Path.Combine(tmp, rel.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    Say(L("下載更新 ", "下载更新 ", "アップデートをダウンロード中 ", "Downloading update ") + (++n) + " / " + bad.Count);
                    using (TimedClient c = new TimedClient() { Timeout = 15000 })
                        c.DownloadFile(url + rel + "?v=" + Ver(server), dest); // v=<版本>：換版本就換網址，避免拿到快取的舊檔
                    if (Sha1(dest) != Convert.ToString(f["sha1"]))
                        throw new Exception("檔案檢查碼不符：" + rel);
                }
            }
            catch (Exception e)
            {
                // Any download or hash failure deletes the staging folder and returns before a
                // single game file has been touched.
                try { Directory.Delete(tmp, true); } catch { }
                return L("更新沒有完成，使用本機版本（", "更新没有完成，使用本地版本（", "アップデートが完了しませんでした。ローカル版で起動します（", "Update incomplete; starting the local version (") + e.Message + L("）", "）", "）", ")");
            }

            // ---- 第四步：全部下載好才覆蓋 ----
            foreach (Dictionary<string, object> f in bad)
            {
                string rel = Convert.ToString(f["path"]).Replace('/', Path.DirectorySeparatorChar);
                string src = Path.Combine(tmp, rel);
                string dst = Path.Combine(GameDir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                // File.Move does not overwrite, so an existing target is deleted first.
                if (File.Exists(dst)) File.Delete(dst);
                File.Move(src, dst);
            }

            // 清單上沒有的檔案一併刪除（舊版遺留）
            if (Directory.Exists(GameDir))
                foreach (string f in Directory.GetFiles(GameDir, "*", SearchOption.AllDirectories))
                {
                    // Strips the game folder and one separator, so "…\game\data\a.bin" becomes
                    // "data\a.bin" for the lookup in keep.
                    string rel = f.Substring(GameDir.Length + 1);
                    if (rel == "manifest.json") continue;
                    // Any file on disk whose relative path is not in the server manifest is
                    // deleted, whether or not it was downloaded this run.
                    if (!keep.Contains(rel)) File.Delete(f);
                }

            // The manifest is written last. If a move or delete above throws, the old version
            // string remains and the next run checks again.
            File.WriteAllText(Path.Combine(GameDir, "manifest.json"), json, new UTF8Encoding(false)); // 寫下載到的原文，下次拿來比對版本
            try { Directory.Delete(tmp, true); } catch { }

            string notes = server.ContainsKey("notes") ? Convert.ToString(server["notes"]) : "";
            // Release notes are appended only for the two Chinese languages (Lang 0 or 1).
            return L("已更新到 ", "已更新到 ", "アップデート完了：", "Updated to ") + Ver(server) + (notes != "" && Lang <= 1 ? "\n" + notes : "");
        }

        // 清單上的伺服器一台都連不上
        if (local != null) return L("連不上更新伺服器，使用本機版本 ", "连不上更新服务器，使用本地版本 ", "アップデートサーバーに接続できません。ローカル版で起動します ", "Can't reach the update server; starting local version ") + Ver(local);
        // With no server reached and no local manifest, "" is returned; Work then decides by
        // whether Zalleren.exe exists.
        return "";
    }
    // 自己先更新（manifest 有 launcher/ZalveRix.exe 才生效；查檢查碼）
    static void SelfUpdate()
    {
        string mine = Path.GetFullPath(Application.ExecutablePath);
        string old = mine + ".old";
        // Self-update runs only when this executable sits directly in Home, not when it is started
        // from somewhere else.
        if (!String.Equals(Path.GetDirectoryName(mine), Path.GetFullPath(Home), StringComparison.OrdinalIgnoreCase))
            return;

        // 上次換下來的舊檔，這時已不在執行，刪掉；刪不掉下次再刪
        if (File.Exists(old)) try { File.Delete(old); } catch { }

        // This is the copy of the launcher inside the game folder, kept current by Update through
        // the same manifest.
        string src = Path.Combine(GameDir, LAUNCHER_REL.Replace('/', Path.DirectorySeparatorChar));
        string want = null;
        Dictionary<string, object> man = ReadManifest(Path.Combine(GameDir, "manifest.json"));
        if (man == null || !man.ContainsKey("files") || !File.Exists(src)) return;
        foreach (Dictionary<string, object> f in (ArrayList)man["files"])
            if (Convert.ToString(f["path"]) == LAUNCHER_REL) want = Convert.ToString(f["sha1"]);
        if (String.IsNullOrEmpty(want)) return;                               // 這版 manifest 沒有啟動器 = 不更新
        // Comparing against the running file's own hash means an already-current launcher is left
        // alone.
        if (Sha1(mine) == want) return;
        if (Sha1(src) != want) { Log("啟動器新版檢查碼不符，不更換"); return; } // 更新那一步已經驗過；不符代表檔案之後被改過
        string why = Swap(mine, src, want);
        Log(why == null ? "啟動器已更新（" + want.Substring(0, 12) + "）" : "啟動器沒有更換：" + why);
    }

    // 換檔：copy → verify → 舊檔搬名字讓路 → 搬名字上位；任一步失敗都回復
    // 成功回 null，失敗回錯誤原因
    static string Swap(string target, string src, string want)
    {
        string tmpf = target + ".new", old = target + ".old";
        try
        {
            // The new copy is staged beside the target as ".new", removing any leftover from an
            // earlier attempt.
            if (File.Exists(tmpf)) File.Delete(tmpf);
            File.Copy(src, tmpf);
            if (Sha1(tmpf) != want) throw new Exception("複製後檢查碼不符");
        }
        catch (Exception e) { try { File.Delete(tmpf); } catch { } return e.Message; }

        // The running executable is renamed out of the way rather than overwritten.
        try { if (File.Exists(old)) File.Delete(old); File.Move(target, old); }   // 舊檔改名讓路
        catch (Exception e) { try { File.Delete(tmpf); } catch { } return e.Message; }

        try { File.Move(tmpf, target); if (Sha1(target) != want) throw new Exception("換上後檢查碼不符"); }
        catch (Exception e)
        {
            // If placing or verifying the new file fails, the ".old" file is moved back so the
            // launcher name always points to a working copy.
            try { if (File.Exists(target)) File.Delete(target); File.Move(old, target); }
            catch (Exception e2) { return e.Message + "；還原失敗：" + e2.Message; }
            try { File.Delete(tmpf); } catch { }
            return e.Message + "（已還原）";
        }
        try { File.Delete(old); } catch { }    // 執行中的檔案刪不掉 — 留著，下一輪的啟動器會收
        RefreshIcon(target);
        return null;
    }
    /// <summary>
    /// Called after a successful swap so Explorer shows the new executable's icon; shell errors are
    /// ignored.
    /// </summary>
    static void RefreshIcon(string path)
    {
        try
        {
            SHChangeNotify(0x00002000, 0x0005, path, IntPtr.Zero);     // SHCNE_UPDATEITEM + SHCNF_PATHW：更新這個路徑的圖示
            SHChangeNotify(0x08000000, 0x0000, IntPtr.Zero, IntPtr.Zero); // SHCNE_ASSOCCHANGED：讓 Explorer 重畫圖示
        }
        catch { }
    }

    static void Launch()
    {
        ProcessStartInfo si = new ProcessStartInfo(Exe);
        // The working directory is the game folder, so paths the game opens relative to it resolve
        // there.
        si.WorkingDirectory = GameDir;
        // UseShellExecute false starts Zalleren.exe directly as a process rather than through the
        // shell.
        si.UseShellExecute = false;
        Process.Start(si);
    }
}
