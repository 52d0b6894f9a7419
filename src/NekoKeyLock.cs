/*
 * Runs a tray-resident Windows Forms app that sees every physical key through a global low-level
 * keyboard hook and swallows keystrokes while a lock is on. KeyHook passes each key event to
 * PawDetector, and a positive result is posted back to the UI thread as SetLock(true, true).
 * SetLock is the one place that flips the locked flag, adds or removes the mouse hook, shows the
 * Banner and refreshes the form. Tick runs the cleaning countdown, the 60-minute release and the
 * idle lock once a second. Combo parses and matches the unlock chord, and Save rewrites the
 * settings text on every change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

/*
 * ネコキーロック（Windows版）
 *
 *   猫がキーボードに乗っても、指定した「もしもの時の指」だけ受け取る
 *
 * 仕組み：
 *   ・Windows の低レベルキーボードフックで、すべてのキーを握る
 *   ・普通に打つキーはそのまま通す。同時押し・連打・押しっぱなしを見たら
 *     猫の足と判定してロック
 *   ・ロック中は、解除の組み合わせだけを受け取り、それ以外はなかったことにする
 */

namespace NekoKeyLock
{
    /// <summary>
    /// Holds all state shared by the hook callbacks and the UI. Low-level hooks are called on the
    /// thread that installed them, which is this form's UI thread, so these fields are read and
    /// written without locking.
    /// </summary>
    class App : Form
    {
        // 見た目
        static readonly Color AMBER = Color.FromArgb(245, 158, 11);
        static readonly Color CREAM = Color.FromArgb(255, 250, 242);
        static readonly Color GRAY = Color.FromArgb(120, 110, 100);
        static readonly Color RED = Color.FromArgb(192, 57, 43);

        static readonly string DIR = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "NekoKeyLock");
        static readonly string FILE = Path.Combine(DIR, "settings.txt");

        // ---- 設定 ----
        Settings set;
        /// <summary>
        /// Parsed form of set.Unlock; Save writes unlock.ToString() back into set.Unlock, so the
        /// two stay in step.
        /// </summary>
        Combo unlock;
        PawDetector paw = new PawDetector();

        // ---- 状態 ----
        bool locked = false;
        bool mouseToo = false;          // ロック中にマウスも止めているか
        bool ctrl, alt, shift;          // フック内で追いかける今の押下状態
        int pawCount = 0;               // 今日の件数（保存しない）
        /// <summary>
        /// DateTime.MinValue means no cleaning countdown is running; Clean sets this 30 s ahead,
        /// and every unlock resets it.
        /// </summary>
        DateTime cleanUntil = DateTime.MinValue;
        /// <summary>
        /// Start of the current lock, which Tick compares against for the 60-minute automatic
        /// release.
        /// </summary>
        DateTime lockedAt = DateTime.Now;

        // ---- 画面 ----
        Button lockBtn, cleanBtn;
        Label stateLbl, countLbl;
        TextBox keyBox;
        CheckBox autoChk, mouseChk, startChk, soundChk;
        NumericUpDown idleNum;
        NotifyIcon tray;
        Banner banner;
        System.Windows.Forms.Timer tick;

        // ---- 低レベルフック ----
        IntPtr kHook = IntPtr.Zero, mHook = IntPtr.Zero;
        /// <summary>
        /// The delegates are kept in fields so the garbage collector keeps them alive while Windows
        /// holds the function pointers passed to SetWindowsHookEx.
        /// </summary>
        HookProc kProc; HookProc mProc;
        delegate IntPtr HookProc(int code, IntPtr w, IntPtr l);

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr SetWindowsHookEx(int id, HookProc fn, IntPtr mod, uint thread);

        [DllImport("user32.dll")]
        static extern bool UnhookWindowsHookEx(IntPtr h);

        [DllImport("user32.dll")]
        static extern IntPtr CallNextHookEx(IntPtr h, int code, IntPtr w, IntPtr l);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr GetModuleHandle(string name);

        /// <summary>
        /// Two uints, so cbSize is 8 when IdleMs fills it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }

        [DllImport("user32.dll")]
        static extern bool GetLastInputInfo(ref LASTINPUTINFO i);

        [DllImport("kernel32.dll")]
        static extern bool SetProcessWorkingSetSize(IntPtr p, IntPtr min, IntPtr max);

        public App(bool hidden, bool lockNow)
        {
            // A missing file passes null to Settings.Load; any exception from reading or parsing
            // falls back to a fresh Settings.
            try { set = Settings.Load(File.Exists(FILE) ? File.ReadAllText(FILE) : null); }
            catch { set = new Settings(); }
            unlock = Combo.Parse(set.Unlock);

            Text = "ネコキーロック";
            Font = new Font("Yu Gothic UI", 10F);
            BackColor = CREAM;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            ClientSize = new Size(420, 382);
            StartPosition = FormStartPosition.CenterScreen;

            // exe の絵を窓とトレイの絵柄にする。
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }

            stateLbl = new Label { Left = 16, Top = 12, Width = 388, Height = 26,
                Font = new Font("Yu Gothic UI", 12F, FontStyle.Bold) };
            lockBtn = new Button { Left = 16, Top = 44, Width = 250, Height = 50,
                FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderSize = 0 },
                BackColor = AMBER, ForeColor = Color.White,
                Font = new Font("Yu Gothic UI", 13F, FontStyle.Bold) };
            // Manual toggle; byPaw is false so the paw counter and the paw balloon stay out of it.
            lockBtn.Click += (s, e) => SetLock(!locked, false);
            cleanBtn = new Button { Left = 276, Top = 44, Width = 128, Height = 50,
                FlatStyle = FlatStyle.Flat, BackColor = Color.White,
                Text = "🧽 掃除モード\n（30秒）" };
            cleanBtn.Click += (s, e) => Clean();

            var keyLbl = new Label { Text = "解除のキー", Left = 16, Top = 110, AutoSize = true, ForeColor = GRAY };
            keyBox = new TextBox { Left = 110, Top = 106, Width = 160, ReadOnly = true,
                BackColor = Color.White, Text = unlock.ToString(), Cursor = Cursors.Hand };
            // keyBox is read-only, so its text changes only through KeyBoxDown capturing a valid
            // chord.
            keyBox.KeyDown += KeyBoxDown;
            var keyHint = new Label { Text = "← ここを押して新しい組み合わせを押す", Left = 276, Top = 110,
                Width = 140, Height = 34, ForeColor = GRAY, Font = new Font("Yu Gothic UI", 8F) };

            autoChk = new CheckBox { Text = "猫が踏んだら自動でロック（同時押し・連打・押しっぱなし）",
                Left = 16, Top = 148, Width = 390, Checked = set.Auto };
            mouseChk = new CheckBox { Text = "ロック中はマウスも止める", Left = 16, Top = 176,
                Width = 390, Checked = set.Mouse };
            soundChk = new CheckBox { Text = "ロック・解除の音を鳴らす", Left = 16, Top = 204,
                Width = 390, Checked = set.Sound };

            var idleLbl = new Label { Text = "キーボードを触らずに", Left = 16, Top = 235, AutoSize = true };
            idleNum = new NumericUpDown { Left = 160, Top = 232, Width = 56,
                Minimum = 0, Maximum = 240, Value = set.IdleMin };
            var idleTail = new Label { Text = "分たったらロック（0 で使わない）", Left = 220, Top = 235, AutoSize = true };

            startChk = new CheckBox { Text = "Windows を起動したら、隠れたまま見張る", Left = 16, Top = 262,
                Width = 390, Checked = set.Startup };
            countLbl = new Label { Left = 16, Top = 294, Width = 388, Height = 20, ForeColor = GRAY };
            var note = new Label { Text = "× で閉じても右下のネコで見張り続けます。Ctrl+Alt+Del は Windows の決まりで止められません",
                Left = 16, Top = 320, Width = 388, Height = 40, ForeColor = GRAY, Font = new Font("Yu Gothic UI", 8.5F) };

            Controls.AddRange(new Control[] { stateLbl, lockBtn, cleanBtn,
                keyLbl, keyBox, keyHint, autoChk, mouseChk, soundChk,
                idleLbl, idleNum, idleTail, startChk, countLbl, note });

            EventHandler save = (s, e) => Save();
            autoChk.CheckedChanged += save; mouseChk.CheckedChanged += save;
            soundChk.CheckedChanged += save; idleNum.ValueChanged += save;
            // Besides saving, this adds or removes the Run registry entry to match the box.
            startChk.CheckedChanged += (s, e) => { Save(); Startup(startChk.Checked); };

            // ---- トレイ ----
            var menu = new ContextMenuStrip();
            menu.Items.Add("今すぐロック／解除", null, (s, e) => SetLock(!locked, false));
            menu.Items.Add("掃除モード（30秒）", null, (s, e) => Clean());
            menu.Items.Add("開く", null, (s, e) => ShowMe());
            // Application.Exit closes the form with a reason other than UserClosing, so
            // OnFormClosing lets this close through and the hooks are removed.
            menu.Items.Add("終わる", null, (s, e) => { tray.Visible = false; Application.Exit(); });

            tray = new NotifyIcon { Icon = Icon ?? SystemIcons.Application,
                Text = "ネコキーロック", ContextMenuStrip = menu, Visible = true };
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) ShowMe(); };

            banner = new Banner();
            // A banner click unlocks only while the mouse is not blocked; with mouseToo the mouse
            // hook swallows clicks and the banner text drops the 'press here' hint.
            banner.Click += (s, e) => { if (!mouseToo) SetLock(false, false); };

            tick = new System.Windows.Forms.Timer { Interval = 1000 };
            tick.Tick += Tick;
            // Enabled only for the idle lock here; SetLock and Clean turn it on whenever a lock
            // starts.
            tick.Enabled = set.IdleMin > 0;

            // ---- フック ----
            kProc = KeyHook; mProc = MouseHook;
            // Thread id 0 makes the hook global. It stays installed for the form's whole life,
            // while the mouse hook exists only during locks.
            kHook = SetWindowsHookEx(WH_KEYBOARD_LL, kProc, GetModuleHandle(null), 0);

            ShowState();

            // タスクトレイに居る間は、メモリの使わなかった所を削る（失敗しても動作に影響なし）
            Shown += (s, e) => BeginInvoke(new Action(Trim));
            // Each time the window is hidden, the working set is trimmed after the hide has been
            // processed.
            VisibleChanged += (s, e) => { if (!Visible) BeginInvoke(new Action(Trim)); };

            // /lock on the command line locks as soon as the window first shows.
            if (lockNow)
                Shown += (s, e) => SetLock(true, false);
            // A hidden start hides the form right after Load (the showing that follows Load would undo
            // a Hide inside it), so it lives only in the tray.
            if (hidden) { ShowInTaskbar = false; WindowState = FormWindowState.Minimized; Load += (s, e) => BeginInvoke(new Action(Hide)); }
        }

        void ShowMe()
        {
            // Restores the taskbar button that a hidden start turned off.
            ShowInTaskbar = true; Show();
            WindowState = FormWindowState.Normal; Activate();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only the user's own close is turned into a hide; any other close reason falls
            // through and really ends the form.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // ×で閉じたら、トレイに隠して見張りを続ける
                e.Cancel = true;
                Hide();
                if (!toldTray)
                {
                    toldTray = true;
                    tray.ShowBalloonTip(3000, "ネコキーロック",
                        "右下のネコで見張り続けます。終わる時はネコを右クリック→「終わる」",
                        ToolTipIcon.Info);
                }
                return;
            }
            base.OnFormClosing(e);
        }
        /// <summary>
        /// Makes the tray balloon appear only on the first hide of each run.
        /// </summary>
        bool toldTray = false;

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Both hooks are removed before exit; the mouse hook handle is zero unless a
            // mouse-blocking lock is active.
            if (kHook != IntPtr.Zero) UnhookWindowsHookEx(kHook);
            if (mHook != IntPtr.Zero) UnhookWindowsHookEx(mHook);
            tray.Visible = false;
            base.OnFormClosed(e);
        }

        // ---------- 設定の保存 ----------
        void Save()
        {
            // Copies every control into set, so any single change rewrites the whole settings
            // text.
            set.Auto = autoChk.Checked;
            set.Mouse = mouseChk.Checked;
            set.Sound = soundChk.Checked;
            set.IdleMin = (int)idleNum.Value;
            set.Startup = startChk.Checked;
            set.Unlock = unlock.ToString();
            // The timer keeps running while locked even when the idle lock is off, because the
            // cleaning countdown and the 60-minute release need it.
            tick.Enabled = set.IdleMin > 0 || locked;
            try
            {
                Directory.CreateDirectory(DIR);
                File.WriteAllText(FILE, set.Save());
            }
            catch { }
            ShowState();
        }

        static void Startup(bool on)
        {
            try
            {
                // HKCU Run entry; the /tray argument makes Main start the form hidden in the tray.
                using (var k = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (on) k.SetValue("NekoKeyLock", "\"" + Application.ExecutablePath + "\" /tray");
                    else k.DeleteValue("NekoKeyLock", false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Trace: pressing Ctrl, then Alt, then U returns early on the Ctrl and Alt key-downs, and
        /// the U key-down has e.Control and e.Alt set, giving "Ctrl+Alt+U".
        /// </summary>
        void KeyBoxDown(object s, KeyEventArgs e)
        {
            e.SuppressKeyPress = true;
            Keys k = e.KeyCode;
            if (k == Keys.ControlKey || k == Keys.Menu || k == Keys.ShiftKey) return;
            string typed = (e.Control ? "Ctrl+" : "") + (e.Alt ? "Alt+" : "") + (e.Shift ? "Shift+" : "") +
                (k >= Keys.F1 && k <= Keys.F12 ? k.ToString() : k == Keys.Space ? "Space" : ((char)k).ToString());
            var c = Combo.Parse(typed);
            // Parse gives null when there is no usable key or fewer than two of Ctrl, Alt and
            // Shift, and the previous chord is kept.
            if (c == null)
            {
                countLbl.Text = "Ctrl・Alt・Shift のうち2つと、文字か F キーを一緒に押してください";
                countLbl.ForeColor = RED;
                return;
            }
            unlock = c;
            keyBox.Text = c.ToString();
            countLbl.ForeColor = GRAY;
            Save();
        }

        // ---------- ロック ----------
        void SetLock(bool on, bool byPaw)
        {
            // Makes repeated requests harmless: several SetLock(true, true) calls posted by
            // KeyHook before the first one runs all do nothing after the first, so pawCount rises
            // once.
            if (locked == on) return;
            locked = on;
            // Keys held when the state changes are forgotten, and modifier tracking restarts from
            // all released.
            paw.Reset();
            ctrl = alt = shift = false;

            // マウスは、設定がオンならロック中だけ止める
            mouseToo = on && (set.Mouse || cleanUntil > DateTime.Now);
            if (mouseToo && mHook == IntPtr.Zero)
                mHook = SetWindowsHookEx(WH_MOUSE_LL, mProc, GetModuleHandle(null), 0);
            if (!mouseToo && mHook != IntPtr.Zero)
            {
                UnhookWindowsHookEx(mHook); mHook = IntPtr.Zero;
            }

            // Unlocking ends cleaning mode and leaves the timer running only for the idle lock;
            // locking always starts it for the 60-minute release.
            if (!on) { cleanUntil = DateTime.MinValue; tick.Enabled = set.IdleMin > 0; }
            else { lockedAt = DateTime.Now; tick.Enabled = true; }

            if (byPaw)
            {
                pawCount++;
                tray.ShowBalloonTip(4000, "🐾 猫が踏んだのでロックしました",
                    "解除: " + unlock + (mouseToo ? "" : "（または画面の札を押す）"),
                    ToolTipIcon.Info);
            }
            if (set.Sound) (on ? SystemSounds.Hand : SystemSounds.Asterisk).Play();

            // Banner headline: paw lock first, then cleaning mode if cleanUntil is still ahead,
            // else a plain lock.
            if (on) banner.ShowFor(byPaw ? "🐾 猫が踏んだのでロック中"
                : cleanUntil > DateTime.Now ? "🧽 掃除モード" : "🔒 キーボードをロック中",
                "解除: " + unlock + (mouseToo ? "" : "\u3000またはここを押す"));
            else banner.Hide();

            ShowState();
        }

        void Clean()
        {
            // It unlocks first because SetLock ignores a call that asks for the current state.
            // Unlocking clears cleanUntil, so it is set after, and relocking recomputes the mouse
            // blocking and banner text with cleanUntil now set.
            if (locked) SetLock(false, false);
            // Set after the unlock above, which would otherwise clear it.
            cleanUntil = DateTime.Now.AddSeconds(30);
            tick.Enabled = true;
            SetLock(true, false);
        }

        void Tick(object s, EventArgs e)
        {
            // Cleaning mode takes precedence, so the 60-minute and idle checks are skipped while
            // it runs. Example: 12.3 s left rounds up to 13 in the countdown text.
            if (cleanUntil > DateTime.MinValue)
            {
                int left = (int)Math.Ceiling((cleanUntil - DateTime.Now).TotalSeconds);
                if (left <= 0) { SetLock(false, false); return; }
                banner.Sub("あと " + left + " 秒で戻ります\u3000すぐ戻す: " + unlock);
                return;
            }
            // Any lock, manual or by paw, is released after 60 minutes measured from lockedAt.
            if (locked && (DateTime.Now - lockedAt).TotalMinutes >= 60)
            {
                SetLock(false, false);
                tray.ShowBalloonTip(4000, "ネコキーロック", "60分たったので、念のため解除しました", ToolTipIcon.Info);
                return;
            }
            // IdleMs counts from the last input of any kind reported by GetLastInputInfo. Example:
            // IdleMin 5 locks once 300000 ms pass without input.
            if (set.IdleMin > 0 && !locked && IdleMs() >= set.IdleMin * 60000L)
                SetLock(true, false);
        }

        void ShowState()
        {
            stateLbl.Text = locked ? "🔒 ロック中（解除: " + unlock + "）"
                : set.Auto ? "🐱 見張り中 — 猫が踏んだら止めます" : "🔓 ふつうに使えます";
            stateLbl.ForeColor = locked ? RED : Color.FromArgb(46, 125, 79);
            lockBtn.Text = locked ? "🔓 解除する" : "🔒 今すぐロック";
            countLbl.Text = pawCount > 0 ? "今日、猫が踏んで止めた回数: " + pawCount : "";
            tray.Text = locked ? "ネコキーロック（ロック中）" : "ネコキーロック（見張り中）";
        }

        // ---------- フック中身 ----------
        const int WH_KEYBOARD_LL = 13;
        const int WH_MOUSE_LL = 14;
        /// <summary>
        /// WM_SYSKEYDOWN arrives instead of WM_KEYDOWN while Alt is held, so both count as presses.
        /// </summary>
        const int KEYDOWN = 0x0100, SYSKEYDOWN = 0x0104;

        IntPtr KeyHook(int code, IntPtr w, IntPtr l)
        {
            if (code >= 0)
            {
                // Reads vkCode at offset 0 and flags at offset 8 of KBDLLHOOKSTRUCT.
                int vk = Marshal.ReadInt32(l);
                int msg = w.ToInt32();
                bool isDown = msg == KEYDOWN || msg == SYSKEYDOWN;
                int flags = Marshal.ReadInt32(l, 8);
                bool injected = (flags & 0x10) != 0;   // 送り込まれた打鍵は数えない

                // Injected keys skip all tracking and go straight to CallNextHookEx, so they pass
                // even while locked.
                if (!injected)
                {
                    // 今の押下状態を追いかける
                    if (vk == 162 || vk == 163 || vk == 17) ctrl = isDown;
                    else if (vk == 164 || vk == 165 || vk == 18) alt = isDown;
                    else if (vk == 160 || vk == 161 || vk == 16) shift = isDown;

                    // ロック中は、解除の組み合わせだけを受け取る（音量などは通す）
                    if (locked && (vk < 0xAD || vk > 0xB3))
                    {
                        // SetLock is posted to the message loop so the hook returns at once; the
                        // unlock key itself is swallowed as well.
                        if (isDown && unlock.Match(ctrl, alt, shift, vk))
                            BeginInvoke(new Action(() => SetLock(false, false)));
                        return (IntPtr)1;   // ほかはすべて捨てる
                    }

                    // Paw detection runs only while unlocked and only with auto-lock on; the key
                    // that triggers it never reaches the foreground window.
                    if (set.Auto && paw.Feed(vk, isDown, Environment.TickCount))
                    {
                        BeginInvoke(new Action(() => SetLock(true, true)));
                        return (IntPtr)1;   // 猫の打鍵も受け取らない
                    }
                }
            }
            // Negative codes must be passed on untouched, as must every key not swallowed above.
            return CallNextHookEx(kHook, code, w, l);
        }

        IntPtr MouseHook(int code, IntPtr w, IntPtr l)
        {
            if (code >= 0 && locked && mouseToo)
            {
                // Flags sit at offset 12 of MSLLHOOKSTRUCT, after the point and mouseData.
                int flags = Marshal.ReadInt32(l, 12);
                if ((flags & 1) == 0) return (IntPtr)1;     // 送り込まれたクリックは通す
            }
            return CallNextHookEx(mHook, code, w, l);
        }

        static long IdleMs()
        {
            var i = new LASTINPUTINFO { cbSize = 8 };
            // The int subtraction wraps and the uint cast restores the elapsed time. Example:
            // TickCount 100 and dwTime 4294967000, which is -296 as int, give 100 - (-296) = 396
            // ms.
            return (uint)(GetLastInputInfo(ref i) ? Environment.TickCount - (int)i.dwTime : 0);
        }

        static void Trim()
        {
            try
            {
                // Collects first, then passes -1 for both sizes, which asks Windows to trim the
                // working set; any failure is ignored.
                GC.Collect();
                SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle,
                    new IntPtr(-1), new IntPtr(-1));
            }
            catch { }
        }

        [STAThread]
        static void Main(string[] args)
        {
            bool created;
            // A named mutex allows one instance per session; the using keeps it owned until
            // Application.Run returns.
            using (new Mutex(true, "NekoKeyLock_one", out created))
            {
                if (!created)
                {
                    MessageBox.Show("ネコキーロックはもう動いています。右下のネコを押してください",
                        "ネコキーロック");
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // /tray starts hidden and /lock locks on first show; either may appear anywhere in
                // the arguments.
                Application.Run(new App(Array.IndexOf(args, "/tray") >= 0,
                                         Array.IndexOf(args, "/lock") >= 0));
            }
        }
    }

    // ロック中であることを知らせる大きな札（画面下いっぱいの帯は作らない）
    class Banner : Form
    {
        Label main, sub;
        /// <summary>
        /// A small borderless always-on-top panel, shown centered near the bottom of the primary
        /// screen's work area.
        /// </summary>
        public Banner()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(0x33, 0x33, 0x33);
            Opacity = 0.92;
            Size = new Size(460, 64);
            Cursor = Cursors.Hand;

            main = new Label { Left = 16, Top = 8, Width = 430, Height = 26,
                ForeColor = Color.White, Font = new Font("Yu Gothic UI", 12F, FontStyle.Bold) };
            sub = new Label { Left = 16, Top = 36, Width = 430, Height = 20,
                ForeColor = Color.FromArgb(0xfc, 0xd3, 0x4d), Font = new Font("Yu Gothic UI", 9.5F) };
            Controls.Add(main);
            Controls.Add(sub);
            // Clicks on the labels are forwarded to the form's own Click, so App's banner handler
            // fires wherever the panel is clicked.
            main.Click += (s, e) => OnClick(e);
            sub.Click += (s, e) => OnClick(e);
        }

        /// <summary>
        /// Showing the banner does not take focus from the active window.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get
            {
                var p = base.CreateParams;
                p.ExStyle |= 0x08000000 | 0x00000080;   // アクティブにしない＋タスクに出さない
                return p;
            }
        }

        public void ShowFor(string mainText, string subText)
        {
            main.Text = mainText; sub.Text = subText;
            var area = Screen.PrimaryScreen.WorkingArea;
            // Example: a work area 1920 wide at Left 0 gives x = (1920 - 460) / 2 = 730, and the
            // panel sits 24 px above the work area's bottom.
            Location = new Point(area.Left + (area.Width - Width) / 2, area.Bottom - Height - 24);
            // TopMost is set again after Show to keep the panel above windows opened since it was
            // created.
            Show(); TopMost = true;
        }
        /// <summary>
        /// Tick uses this to update the cleaning countdown without moving or re-showing the panel.
        /// </summary>
        public void Sub(string subText) { sub.Text = subText; }
    }

    /// <summary>猫の足かどうかを見分ける</summary>
    public class PawDetector
    {
        /// <summary>
        /// Thresholds: 4 keys down at once, 7 distinct keys within 250 ms, or one non-HoldOk key
        /// held 2000 ms.
        /// </summary>
        public int Together = 4;
        public int BurstKeys = 7;
        public int BurstMs = 250;
        public int HoldMs = 2000;

        /// <summary>
        /// Time each non-modifier key went down, removed on key-up; its count is how many keys are
        /// held right now.
        /// </summary>
        readonly Dictionary<int, long> down = new Dictionary<int, long>();
        readonly Dictionary<int, long> last = new Dictionary<int, long>();   // 各キーの最後の押下
        /// <summary>
        /// Fresh presses as (time, vk), pruned to the last BurstMs on every press.
        /// </summary>
        readonly List<KeyValuePair<long, int>> recent = new List<KeyValuePair<long, int>>();

        // 修飾キー・変換キーは数えない（Ctrl+C などを誤検出しない）
        public static bool IsModifier(int vk)
        {
            // Shift, Ctrl and Alt in generic and left/right forms, both Windows keys and Caps
            // Lock.
            return (vk >= 160 && vk <= 165) || vk == 16 || vk == 17 || vk == 18
                || vk == 91 || vk == 92 || vk == 20;
        }

        // 押しっぱなしが正しい動作のキー。これらだけは時間で切らない
        public static bool HoldOk(int vk)
        {
            // Backspace, Tab, Enter, Space, Page Up/Down, End, Home, the arrows and Delete.
            return vk == 8 || vk == 9 || vk == 13 || vk == 32 || (vk >= 33 && vk <= 40) || vk == 46;
        }

        /// <returns>猫と判定したら true</returns>
        public bool Feed(int vk, bool isDown, long ms)
        {
            // Modifiers never count, so holding Ctrl+Alt+Shift alone can never trigger a lock.
            if (IsModifier(vk)) return false;
            if (!isDown) { down.Remove(vk); return false; }

            long since, prev;
            // A repeated key-down without a key-up, less than HoldMs after the previous one, is
            // auto-repeat. It triggers only once the key has been held HoldMs or longer, for
            // example 'A' held 2000 ms, and never for a HoldOk key. A longer gap is a new press
            // whose key-up was missed (e.g. across a secure desktop switch).
            bool repeat = last.TryGetValue(vk, out prev) && ms - prev < HoldMs;
            last[vk] = ms;
            // A quick re-press after a key-up is not in down, so it is treated below as a fresh
            // press.
            if (repeat && down.TryGetValue(vk, out since))
                return !HoldOk(vk) && ms - since >= HoldMs;
            down[vk] = ms;

            // Example: a paw resting on A, S and D that then presses F makes four held keys and
            // triggers.
            if (down.Count >= Together) return true;

            recent.Add(new KeyValuePair<long, int>(ms, vk));
            // Only repeats and held keys bypass this window; each fresh press lands here.
            recent.RemoveAll(r => ms - r.Key > BurstMs);
            // Distinct counts a key pressed twice once. Example: seven different keys 30 ms apart
            // all fit within 250 ms and trigger; typing at 100 ms per key keeps at most three
            // presses in the window.
            return recent.Select(r => r.Value).Distinct().Count() >= BurstKeys;
        }

        /// <summary>
        /// last is kept, so a key still held across a lock change is judged against its earlier
        /// repeat time.
        /// </summary>
        public void Reset() { down.Clear(); recent.Clear(); }
    }

    /// <summary>ロックを解く組み合わせ</summary>
    public class Combo
    {
        public bool Ctrl, Alt, Shift;
        public int Key;     // Windows の打鍵コード（VK_*）

        /// <summary>
        /// Named keys accepted from the settings text in addition to letters, digits and F1–F12.
        /// </summary>
        static readonly Dictionary<string, int> NAMES = new Dictionary<string, int> {
            { "SPACE", 0x20 }, { "ENTER", 0x0D }, { "ESC", 0x1B }, { "PAUSE", 0x13 }, { "SCROLLLOCK", 0x91 }
        };

        /// <summary>
        /// Example: "ctrl+alt+f5" uppercases to CTRL, ALT, F5 and gives Ctrl, Alt and Key 116.
        /// Unknown parts are ignored, and a later key part overwrites an earlier one.
        /// </summary>
        public static Combo Parse(string s)
        {
            var c = new Combo();
            foreach (string raw in (s ?? "").ToUpperInvariant().Split('+'))
            {
                string p = raw.Trim();
                if (p == "CTRL") c.Ctrl = true;
                else if (p == "ALT") c.Alt = true;
                else if (p == "SHIFT") c.Shift = true;
                else if (p.Length == 1 && char.IsLetterOrDigit(p[0])) c.Key = p[0];
                else if (p.Length >= 2 && p[0] == 'F')
                {
                    // F1 maps to 112 and F12 to 123, the same range ToString turns back into
                    // names.
                    int n; if (int.TryParse(p.Substring(1), out n) && n >= 1 && n <= 12) c.Key = 111 + n;
                }
                else if (NAMES.ContainsKey(p)) c.Key = NAMES[p];
            }
            // キーが無い・修飾キーが足りない組み合わせは作らない
            if (c.Key == 0 || (c.Ctrl ? 1 : 0) + (c.Alt ? 1 : 0) + (c.Shift ? 1 : 0) < 2)
                return null;
            return c;
        }

        public override string ToString()
        {
            // Inverse of Parse, so ToString followed by Parse gives back the same chord.
            string k = (Key >= 0x70 && Key <= 0x7B) ? "F" + (Key - 111)
                : Key == 0x20 ? "Space" : Key == 0x0D ? "Enter" : Key == 0x1B ? "Esc"
                : Key == 0x13 ? "Pause" : Key == 0x91 ? "ScrollLock" : ((char)Key).ToString();
            return (Ctrl ? "Ctrl+" : "") + (Alt ? "Alt+" : "") + (Shift ? "Shift+" : "") + k;
        }

        public bool Match(bool ctrl, bool alt, bool shift, int vk)
        {
            // Modifiers must match exactly: Ctrl+Alt+Shift+U does not unlock a Ctrl+Alt+U chord.
            return vk == Key && ctrl == Ctrl && alt == Alt && shift == Shift;
        }
    }
}
