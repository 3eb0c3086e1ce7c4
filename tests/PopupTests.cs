using System.Linq;
using System.Windows.Forms;
using ValdeLio;
using Xunit;

public class PopupTests {
    // A new-program pop-up whose finding already carries a finished report, as stubs/claude answers it.
    [Fact]
    public void ANewProgramPopUpShowsAFinishedReport() {
        var explain = J.N("status", "done", "ts", "2026-12-19T12:00:00", "name", "tool.exe", "what", "A tool.", "doing", "Not known.",
            "for_you", "Not known.", "positives", new object[] { "small", "signed" }, "negatives", new object[] { "new" }, "safe", "unknown",
            "needed", "optional", "if_stopped", "Not known.", "verdict", "allow", "why", "No research was done.", "sources", new object[] { "none" });
        var f = new ExplainForm(J.N("id", "1", "machine", "pc1", "exe", "tool.exe", "path", "C:\\tool.exe", "company", "Maker", "explain", explain), true);
        System.Exception thrown = null;
        System.Threading.ThreadExceptionEventHandler h = (s, e) => thrown = e.Exception;
        Application.ThreadException += h;
        try {
            f.Show(); Application.DoEvents();
            Assert.Null(thrown);
            var box = f.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<RichTextBox>()).Single();
            Assert.Contains("ValdeLio suggests: let it run", box.Text);
        } finally { f.Close(); Application.ThreadException -= h; }
    }
}
