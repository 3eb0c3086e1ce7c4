using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ValdeLio;
using Xunit;

// The stand-in phone (adb and the phone's control end) beside a running service.
public class WithPhone : Two {
    public readonly string Phone = Path.Combine(Path.GetTempPath(), "valdelio-test-phone-" + Guid.NewGuid().ToString("N"));
    readonly Process _end;
    public WithPhone() {
        int port = ApiPort[1] + 30;
        Environment.SetEnvironmentVariable("VALDELIO_PHONE", Phone);
        Environment.SetEnvironmentVariable("VALDELIO_PHONE_PORT", port.ToString());
        Environment.SetEnvironmentVariable("VALDELIO_DATA", Data[1]);
        _end = Start("python3", Path.Combine(Root, "stubs", "phone", "phone.py") + " " + port, null);
        Thread.Sleep(1500);
        Adb.Refresh();
    }
    public ADev Dev { get { return Adb.Devices.Single(); } }
    public override void Dispose() { try { _end.Kill(); } catch { } base.Dispose(); }
}

public class PhoneTests : IClassFixture<WithPhone> {
    readonly WithPhone _t;
    public PhoneTests(WithPhone t) { _t = t; }

    [Fact]
    public void AppsAndSettingsOfThePhoneOverAdb() {
        var d = _t.Dev;
        Assert.Equal("device", d.UsbState);
        Assert.Contains("package:com.example.notes", Adb.ShOn(d, "pm list packages -3").Out);
        string apk = Path.Combine(_t.Phone, "com.example.maps.apk"); File.WriteAllText(apk, "apk");
        Assert.Contains("Success", Adb.CmdOn(d, "install -r " + Adb.Q(apk)).Out);
        Assert.True(Adb.ShOn(d, "pm disable-user --user 0 com.example.maps").Ok);
        Assert.Contains("package:com.example.maps", Adb.ShOn(d, "pm list packages -d").Out);
        Assert.True(Adb.ShOn(d, "settings put system screen_brightness 42").Ok);
        Assert.Equal("bri=42", Adb.ShOn(d, "echo bri=$(settings get system screen_brightness)").Out.Trim());
        Assert.Equal(-3, Adb.ShOn(new ADev { Serial = "GONE" }, "true").Code);
        // a program the phone's shell leaves running holds the output open, but not the caller
        var sw = Stopwatch.StartNew();
        Adb.ShOn(d, "sleep 4 &", 1000);
        Assert.True(sw.Elapsed.TotalSeconds < 3.5);
    }

    [Fact]
    public void TouchKeysScrollAndClipboardReachThePhone() {
        var l = new PhoneLink();
        string got = null;
        l.OnClipboard = t => got = t;
        Assert.Null(l.Start(_t.Dev));
        Assert.Equal("STANDIN01", l.DevSerial);
        l.Touch(0, 10, 20, 1080, 2400, 1f, 1, 1); l.Touch(1, 10, 20, 1080, 2400, 0f, 1, 0);
        l.Key(0, AKeys.Map(0x41, false), AKeys.MetaBit(0xA0)); l.Scroll(5, 5, 1080, 2400, 0f, -1f, 0);
        l.SetClipboard("from the PC"); l.GetClipboard();
        Two.Until(() => got == "from the PC", 10, "the phone's clipboard back");
        var log = File.ReadAllLines(Path.Combine(_t.Phone, "control.log")).Select(J.Obj).ToList();
        Assert.Contains(log, m => J.S(m, "t") == "touch" && J.L(m, "action") == 0 && J.L(m, "x") == 10);
        Assert.Contains(log, m => J.S(m, "t") == "key" && J.L(m, "code") == 29 && J.L(m, "meta") == 0x41);
        Assert.Contains(log, m => J.S(m, "t") == "scroll");
        l.Dispose();
        Assert.Throws<IOException>(() => l.Key(0, 29, 0));
    }

    [Fact]
    public void RoamingMovesReachThePhoneAgainAfterItsLinkWasDown() {
        var d = new Roam.Dev { Id = "STANDIN01", Name = "Phone", Kind = "phone" };
        var link = new DroidLink(d);
        link.Ensure();
        Assert.True(d.Up, d.Info);
        d.Up = false; link.Move(11, 12); Thread.Sleep(1000);
        d.Up = true; link.Move(13, 14);
        Two.Until(() => File.ReadAllLines(Path.Combine(_t.Phone, "control.log")).Select(J.Obj).Any(m => J.S(m, "t") == "touch" && J.L(m, "x") == 13), 10, "the move on the phone");
        link.Drop();
    }

    [Fact]
    public void ThePhonesDataReachesTheWatchBoard() {
        WatchAndroid.Tick();
        var m = J.A(_t.Get(1, "/api/watch"), "machines").OfType<Dictionary<string, object>>().Single(x => J.S(x, "id") == "adb-STANDIN01");
        Assert.Equal("android", J.S(m, "os"));
        Assert.Contains(J.A(m, "procs").OfType<Dictionary<string, object>>(), p => J.S(p, "name") == "com.example.notes");
        // the tray's Watch tab lists a machine's programs that came without cpu and age
        Assert.True(J.B(_t.Post(1, "/api/watch/push", J.N("v", 1, "id", "feeder-1", "name", "Feeder", "procs", new object[] { J.N("pid", 7, "name", "feeder", "ws", 1000) })), "ok"));
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        using (var f = new Form()) {
            var w = new WatchTab(); f.Controls.Add(w); f.Show();
            var lists = w.Controls.OfType<SplitContainer>().SelectMany(x => x.Panel1.Controls.OfType<ListView>().Concat(x.Panel2.Controls.OfType<SplitContainer>().SelectMany(y => y.Panel1.Controls.OfType<ListView>()))).ToList();
            Two.Until(() => { Application.DoEvents(); return lists[0].Items.Cast<ListViewItem>().Any(i => (string)i.Tag == "feeder-1"); }, 20, "the board in the Watch tab");
            lists[0].Items.Cast<ListViewItem>().Single(i => (string)i.Tag == "feeder-1").Selected = true;
            Application.DoEvents();
            Assert.Equal("feeder", lists[1].Items[0].Text);
        }
    }
}
