using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class OptimizerTests
{
    [Fact]
    public void ProofPassesEveryCheck()
    {
        string home = Host.Sandbox(), proof = Path.Combine(home, "proof.json");
        Host.Run("secondary-optimizer.exe", "--proof=" + proof, home);
        string text = File.ReadAllText(proof);
        Assert.Contains("\"ok\":true", text);
        Assert.Contains("unwritable report location prevents system changes", text);
    }

    [Fact]
    public void RenderWritesThePicture()
    {
        string home = Host.Sandbox(), picture = Path.Combine(home, "window.png");
        Host.Run("secondary-optimizer.exe", "--render=" + picture, home);
        using (var image = Image.FromFile(picture)) Assert.True(image.Width >= 480 && image.Height >= 285);
    }

    [Fact]
    public void BenchRunsFromTheButtonAndClosingMidTaskSavesTheResult()
    {
        using (var engine = new XgtEngine(Path.Combine(Host.Sandbox(), "data")))
        using (var form = new OneButtonForm(engine, new[] { "--task=bench" }))
        {
            form.Show();
            var button = form.Controls.OfType<Button>().Single();
            var stage = form.Controls.OfType<Label>().First(l => l.Text == "准备就绪");
            button.PerformClick();
            Host.Until(() => stage.Text == "体检完成", 60);
            Assert.Equal("再次执行", button.Text);
            string last = Path.Combine(engine.Data, "last-run.json");
            File.Delete(last);
            button.PerformClick();
            Host.Until(() => engine.Busy, 30);
            form.Close();
            Assert.True(form.Visible);
            Host.Until(() => form.IsDisposed || !form.Visible, 60);
            Assert.Contains("\"state\":\"cancelled\"", File.ReadAllText(last));
        }
    }
}
