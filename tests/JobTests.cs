/*
 * Drives the real App form end to end, each test on its own STA thread through Run. Run prepares
 * or deletes the settings file, shows the form, pumps messages, runs the body, and then unlocks
 * and exits. Test bodies press buttons, click tray items, invoke protected handlers by reflection
 * and feed key and mouse events through Hand. They then read labels, hooks, the settings file and
 * the Run registry value. Controls are found by index, so the tests depend on the order App adds
 * them, and parallel runs are off because all tests share one settings file, one registry key and
 * the hooks.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using NekoKeyLock;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each job of shared/JOBS.md, through App as Main builds it, on a UI thread of its own.</summary>
public class JobTests
{
    /// <summary>
    /// Per-user settings path under roaming application data; Run rewrites or deletes it before
    /// every start, so no test sees values another test saved.
    /// </summary>
    static readonly string FILE = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NekoKeyLock", "settings.txt");
    /// <summary>
    /// Per-user Run key; Job08 reads and clears the app's value under it.
    /// </summary>
    const string RUN = @"Software\Microsoft\Windows\CurrentVersion\Run";

    // The stand-in's own event function, the one that reads standard input: 1 blocked, 0 passed.
    [DllImport("user32.dll")]
    static extern int HandInEvent(string line);

    /// <summary>
    /// Feeds the lines in order and returns only the last line's answer, so Hand("down 65", "down
    /// 66", "down 67") reports on 67 alone. The 100 ms pump afterwards lets label and banner
    /// updates run before the caller asserts.
    /// </summary>
    static int Hand(params string[] lines)
    {
        int r = 0;
        foreach (var l in lines) r = HandInEvent(l);
        Pump(100);
        return r;
    }

    /// <summary>
    /// Runs the message loop on the calling thread for about ms milliseconds of wall clock, in 10
    /// ms sleeps. The do-while always makes at least one DoEvents call, even for zero. Timers on
    /// this thread fire only during these pumps.
    /// </summary>
    static void Pump(int ms)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        do { Application.DoEvents(); Thread.Sleep(10); } while (DateTime.Now < end);
    }

    /// <summary>Starts the app as Main does (settings.txt as given), runs the body, then exits.</summary>
    static void Run(Action<App> body, bool hidden = false, bool lockNow = false, string settings = null)
    {
        // Filled on the UI thread and rethrown on the test thread after Join, since an exception
        // left on the worker thread would not fail the test.
        Exception error = null;
        var t = new Thread(() =>
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FILE));
                // A null settings argument removes the file, so App starts from its defaults; any
                // other text is written as given, CRLF included.
                if (settings == null) File.Delete(FILE); else File.WriteAllText(FILE, settings);
                var app = new App(hidden, lockNow);
                app.Show();
                // Gives the form, tray icon and hooks 300 ms of pumping to settle before the body
                // inspects them.
                Pump(300);
                try { body(app); }
                finally
                {
                    // Mono's Application.Exit raises no FormClosed, so an unlock first removes the mouse hook.
                    if (!app.IsDisposed && Locked(app)) LockButton(app).PerformClick();
                    // Exit is followed by a short pump so the closing messages are handled before
                    // the thread ends.
                    Application.Exit();
                    Pump(100);
                }
            }
            catch (Exception e) { error = e; }
        });
        // Windows Forms expects a single-threaded apartment; Join keeps the test blocked until the
        // form's thread has finished.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        if (error != null) throw new Exception("on the UI thread", error);
    }

    /// <summary>
    /// Reads a private instance field of App by name; a wrong name makes GetField return null and
    /// the call throw, and a wrong T throws InvalidCastException.
    /// </summary>
    static T Field<T>(App app, string name)
    {
        return (T)typeof(App).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
    }

    /// <summary>
    /// Writes a private field directly, used to move App's deadlines into the past instead of
    /// waiting minutes.
    /// </summary>
    static void SetField(App app, string name, object value)
    {
        typeof(App).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(app, value);
    }

    /// <summary>
    /// These indices assume App's control order: 0 the state label, 1 the lock button, 2 the
    /// cleaning button, 13 the label with the day's paw count. Adding or reordering controls in App
    /// shifts them.
    /// </summary>
    static Label State(App app) { return (Label)app.Controls[0]; }
    static Button LockButton(App app) { return (Button)app.Controls[1]; }
    static Button CleanButton(App app) { return (Button)app.Controls[2]; }
    static Label CountLabel(App app) { return (Label)app.Controls[13]; }
    /// <summary>
    /// Counts only CheckBoxes, in Controls order; the tests use 0 for the automatic paw lock, 1 for
    /// mouse blocking and 3 for starting with Windows.
    /// </summary>
    static CheckBox Box(App app, int i) { return app.Controls.OfType<CheckBox>().ElementAt(i); }
    /// <summary>
    /// Single throws unless exactly one Banner is among the open forms, so App keeps one banner
    /// form alive and only hides it while unlocked.
    /// </summary>
    static Banner Banner() { return Application.OpenForms.OfType<Banner>().Single(); }

    /// <summary>
    /// Clicks the tray menu item with exactly this text; Single throws when no item or more than
    /// one has it.
    /// </summary>
    static void Tray(App app, string item)
    {
        Field<NotifyIcon>(app, "tray").ContextMenuStrip.Items.Cast<ToolStripItem>()
            .Single(i => i.Text == item).PerformClick();
        Pump(100);
    }

    /// <summary>
    /// Compares only the prefix, because the full locked text also carries the unlock hint, as
    /// Job02 shows.
    /// </summary>
    static bool Locked(App app) { return State(app).Text.StartsWith("🔒 ロック中"); }

    [Fact]
    public void Job01_StartsInTheTrayOrLocked()
    {
        // Starting hidden leaves the form invisible while the tray icon shows and the keyboard
        // hook is set; a second start with lockNow comes up already locked.
        Run(app =>
        {
            Assert.False(app.Visible);
            Assert.True(Field<NotifyIcon>(app, "tray").Visible);
            Assert.NotEqual(IntPtr.Zero, Field<IntPtr>(app, "kHook"));
            Assert.Equal("🐱 見張り中 — 猫が踏んだら止めます", State(app).Text);
        }, hidden: true);
        Run(app => Assert.True(Locked(app)), lockNow: true);
    }

    [Fact]
    public void Job02_LockNowAndUnlock()
    {
        Run(app =>
        {
            // Locking from the button sets the red state text, flips the button caption and shows
            // the banner; the tray's lock/unlock item then reverses all three.
            LockButton(app).PerformClick();
            Assert.Equal("🔒 ロック中（解除: Ctrl+Alt+L）", State(app).Text);
            Assert.Equal(System.Drawing.Color.FromArgb(192, 57, 43), State(app).ForeColor);
            Assert.Equal("🔓 解除する", LockButton(app).Text);
            Assert.True(Banner().Visible);
            Assert.Equal("🔒 キーボードをロック中", Banner().Controls[0].Text);
            Tray(app, "今すぐロック／解除");
            Assert.False(Locked(app));
            Assert.Equal("🔒 今すぐロック", LockButton(app).Text);
            Assert.False(Banner().Visible);
        });
    }

    [Fact]
    public void Job03_OnlyTheCombinationUnlocks()
    {
        Run(app =>
        {
            LockButton(app).PerformClick();
            // While locked, an ordinary key (65) is blocked but 175 is passed on.
            Assert.Equal(1, Hand("down 65"));
            Assert.Equal(0, Hand("down 175"));
            // Injected Ctrl, Alt and L presses never count toward the combination.
            Hand("down 162 injected", "down 164 injected", "down 76 injected");
            Assert.True(Locked(app));
            // With Shift (160) also held the modifiers no longer match exactly, so L is blocked
            // and the lock stays.
            Assert.Equal(1, Hand("down 162", "down 164", "down 160", "down 76"));
            Assert.True(Locked(app));
            // Releasing Shift and pressing L again, with Ctrl and Alt still down from the line
            // above, completes the combination; its own key still returns 1.
            Assert.Equal(1, Hand("up 160", "down 76"));
            Assert.False(Locked(app));
        });
    }

    [Fact]
    public void Job04_PawLocks()
    {
        Run(app =>
        {
            // Three held letters pass; the fourth held key is the paw, its press is blocked, the
            // banner gives the paw reason and the day's count reaches 1.
            Assert.Equal(0, Hand("down 65", "down 66", "down 67"));
            Assert.Equal(1, Hand("down 68"));
            Assert.Equal("🐾 猫が踏んだのでロック中", Banner().Controls[0].Text);
            Assert.Equal("今日、猫が踏んで止めた回数: 1", CountLabel(app).Text);
            Assert.True(Locked(app));
        });
    }

    [Fact]
    public void Job04_NoPawLockForInjectedKeysModifiersOrWithTheBoxOff()
    {
        Run(app =>
        {
            // Injected keys never feed the paw check, and modifiers plus two letters leave only
            // two counted keys held.
            Assert.Equal(0, Hand("down 65 injected", "down 66 injected", "down 67 injected", "down 68 injected"));
            Assert.Equal(0, Hand("down 160", "down 162", "down 164", "down 91", "down 65", "down 66"));
            Assert.False(Locked(app));
            // Releasing A and B leaves no counted key held, so the next four presses would be a
            // paw if the box were still on.
            Hand("up 65", "up 66");
            Box(app, 0).Checked = false;
            Assert.Equal(0, Hand("down 65", "down 66", "down 67", "down 68"));
            Assert.False(Locked(app));
        });
    }

    [Fact]
    public void Job05_CleaningModeBlocksTheMouseAndEndsByItself()
    {
        Run(app =>
        {
            // Cleaning mode blocks the mouse even though the mouse box is off by default, and
            // after a second of pumping its banner shows a countdown.
            CleanButton(app).PerformClick();
            Assert.Equal("🧽 掃除モード", Banner().Controls[0].Text);
            Assert.Equal(1, Hand("mouse"));
            Pump(1200);
            Assert.StartsWith("あと ", Banner().Controls[1].Text);
            // Setting the end time to now lets cleaning end during the following 1.2 s pump, after
            // which the mouse passes again.
            SetField(app, "cleanUntil", DateTime.Now);
            Pump(1200);
            Assert.False(Locked(app));
            Assert.Equal(0, Hand("mouse"));

            // Started while already locked, from the tray, it is still cleaning mode.
            LockButton(app).PerformClick();
            Tray(app, "掃除モード（30秒）");
            Assert.Equal("🧽 掃除モード", Banner().Controls[0].Text);
            Assert.Equal(1, Hand("mouse"));
        });
    }

    [Fact]
    public void Job06_RecordsANewCombination()
    {
        Run(app =>
        {
            // OnKeyDown is protected, so reflection feeds key presses to the recorder box without
            // a real keyboard.
            var keyBox = app.Controls.OfType<TextBox>().Single();
            var onKeyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance);
            // Ctrl+K has one modifier and is refused: the text stays Ctrl+Alt+L and the count
            // label turns the same red as the locked state.
            onKeyDown.Invoke(keyBox, new object[] { new KeyEventArgs(Keys.K | Keys.Control) });
            Assert.Equal("Ctrl+Alt+L", keyBox.Text);
            Assert.Equal(System.Drawing.Color.FromArgb(192, 57, 43), CountLabel(app).ForeColor);

            // Ctrl+Shift+K is accepted, shown in canonical form and saved at once.
            onKeyDown.Invoke(keyBox, new object[] { new KeyEventArgs(Keys.K | Keys.Control | Keys.Shift) });
            Assert.Equal("Ctrl+Shift+K", keyBox.Text);
            Assert.Contains("unlock=Ctrl+Shift+K\n", File.ReadAllText(FILE));
            LockButton(app).PerformClick();
            // The old combination no longer unlocks; releasing Alt (up 164) while Ctrl stays held
            // lets Shift and K complete Ctrl+Shift+K.
            Hand("down 162", "down 164", "down 76", "up 164");
            Assert.True(Locked(app));
            Hand("down 160", "down 75");
            Assert.False(Locked(app));
        });
    }

    [Fact]
    public void Job07_SettingsAreReadAtStartAndSaved()
    {
        Run(app =>
        {
            // The file given below turns auto off and mouse on, clamps idle 500 to 240 and
            // reorders the unlock text; with auto off the state shows a different text from
            // Job01's.
            Assert.False(Box(app, 0).Checked);
            Assert.True(Box(app, 1).Checked);
            Assert.Equal(240, app.Controls.OfType<NumericUpDown>().Single().Value);
            Assert.Equal("Ctrl+Alt+F5", app.Controls.OfType<TextBox>().Single().Text);
            Assert.Equal("🔓 ふつうに使えます", State(app).Text);
            // The save after the change writes every key in a fixed order with LF endings,
            // whatever order and line endings the input had.
            Box(app, 2).Checked = false;
            Assert.Equal("unlock=Ctrl+Alt+F5\nauto=0\nmouse=1\nstartup=0\nsound=0\nidle=240\n", File.ReadAllText(FILE));
        }, settings: "auto=0\r\nmouse=1\r\nidle=500\r\nunlock=alt+ctrl+f5\r\n");
    }

    [Fact]
    public void Job08_StartWithWindowsWritesTheRunValue()
    {
        // Clears any value left from an earlier run; false makes a missing value no error.
        using (var k = Registry.CurrentUser.CreateSubKey(RUN)) k.DeleteValue("NekoKeyLock", false);
        Run(app =>
        {
            // Checking the box writes the quoted executable path followed by /tray; unchecking
            // deletes the value.
            Box(app, 3).Checked = true;
            using (var k = Registry.CurrentUser.OpenSubKey(RUN))
                Assert.Equal("\"" + Application.ExecutablePath + "\" /tray", k.GetValue("NekoKeyLock"));
            Box(app, 3).Checked = false;
            using (var k = Registry.CurrentUser.OpenSubKey(RUN))
                Assert.Null(k.GetValue("NekoKeyLock"));
        });
    }

    [Fact]
    public void Job09_IdleLocksAfterTheMinutesSet()
    {
        Run(app =>
        {
            // A key event comes right before one minute is set. At 55 s the lock must not have
            // fired, and the loop below waits up to 10 more seconds for it, so this test runs over
            // a minute.
            Hand("up 65");
            app.Controls.OfType<NumericUpDown>().Single().Value = 1;
            Pump(55000);
            Assert.False(Locked(app));
            var end = DateTime.Now.AddSeconds(10);
            while (!Locked(app) && DateTime.Now < end) Pump(200);
            Assert.True(Locked(app));
        });
    }

    [Fact]
    public void Job10_ALockOfSixtyMinutesIsReleased()
    {
        Run(app =>
        {
            // A fresh lock must survive 1.2 s of pumping; moving lockedAt an hour back must make
            // the next 1.2 s release it.
            LockButton(app).PerformClick();
            Pump(1200);
            Assert.True(Locked(app));
            SetField(app, "lockedAt", DateTime.Now.AddMinutes(-60));
            Pump(1200);
            Assert.False(Locked(app));
        });
    }

    [Fact]
    public void Job11_TheMouseIsBlockedWhileLockedWhenTheBoxIsOn()
    {
        Run(app =>
        {
            // With the mouse box off by default, locking leaves the mouse free.
            LockButton(app).PerformClick();
            Assert.Equal(0, Hand("mouse"));
            LockButton(app).PerformClick();
            Box(app, 1).Checked = true;
            LockButton(app).PerformClick();
            // With the box on, real mouse input is blocked and injected input passes.
            Assert.Equal(1, Hand("mouse"));
            Assert.Equal(0, Hand("mouse injected"));
            LockButton(app).PerformClick();
            // Unlocking removes the mouse hook, so mHook is back to zero.
            Assert.Equal(IntPtr.Zero, Field<IntPtr>(app, "mHook"));
            Assert.Equal(0, Hand("mouse"));
        });
    }

    [Fact]
    public void Job12_ABannerClickUnlocksOnlyWithTheMouseFree()
    {
        Run(app =>
        {
            // OnClick is protected, so reflection raises a banner click. While the mouse is
            // blocked the click must not unlock; with the mouse box off it must.
            var onClick = typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance);
            Box(app, 1).Checked = true;
            LockButton(app).PerformClick();
            onClick.Invoke(Banner(), new object[] { EventArgs.Empty });
            Assert.True(Locked(app));
            LockButton(app).PerformClick();
            Box(app, 1).Checked = false;
            LockButton(app).PerformClick();
            onClick.Invoke(Banner(), new object[] { EventArgs.Empty });
            Assert.False(Locked(app));
        });
    }

    [Fact]
    public void Job13_TheTrayKeepsItAliveUntilItEnds()
    {
        Run(app =>
        {
            // Closing only hides the window; the form lives on behind the tray until the tray's
            // exit item disposes it and hides the icon, even while locked.
            app.Close();
            Pump(100);
            Assert.False(app.Visible);
            Assert.False(app.IsDisposed);
            Tray(app, "開く");
            Assert.True(app.Visible);
            LockButton(app).PerformClick();
            Tray(app, "終わる");
            Assert.True(app.IsDisposed);
            Assert.False(Field<NotifyIcon>(app, "tray").Visible);
        });
    }
}
