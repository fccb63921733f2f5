/*
 * These tests compile one shared drawing script, run it through the Cli helpers and check what it
 * prints and the pixels of the preview image whose path Preview reads from stdout. Several tests
 * compare raw preview bytes between two runs or two package profiles to show the frame is
 * deterministic. Others check how the u8 overflow message depends on the execution lane, check how
 * a missing model file fails, run the compiled app with a real window, and time the intro form
 * closing by itself.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

public class NativeUiTests
{
    /// <summary>
    /// Runs at most 30 frames of fixed shapes on a 0x000040 background. The final println is
    /// expected to read "false 0 false" in a dry run, where no key is pressed and the mouse sits at
    /// x 0.
    /// </summary>
    private const string Scene = "init_window(160, 120, \"Scene\")\n" +
        "for (i32 frame = 0; frame < 30 && !should_close(); frame++) {\n" +
        "    handle_events()\n" +
        "    clear(0x000040)\n" +
        "    draw_rect(10, 10, 40, 30, 0xFF0000)\n" +
        "    draw_line(0, 100, 159, 100, 0x00FF00, 3)\n" +
        "    draw_circle(100, 20, 40, 0x0000FF)\n" +
        "    draw_text(4, 104, \"Hi\", 0xFFFFFF, 12)\n" +
        "    CB-Render.starfield(20, frame, 0xFFFF00)\n" +
        "    swap_buffers()\n" +
        "}\n" +
        "println(is_key_down(\"Space\") + \" \" + mouse_x() + \" \" + CB-Render.gpu_available())\n";

    /// <summary>
    /// The path is everything after "Preview: " (9 characters), with whitespace trimmed, so the
    /// marker must be the last thing on stdout. If it is missing, the assertion message carries
    /// both stdout and stderr.
    /// </summary>
    private static string Preview(Cli.Result run)
    {
        var at = run.Out.IndexOf("Preview: ", StringComparison.Ordinal);
        Assert.True(at >= 0, run.Out + run.Err);
        return run.Out.Substring(at + 9).Trim();
    }

    [Fact]
    public void DryRunDrawsTheFrameOffScreenIntoAPreview()
    {
        var dir = Cli.TempDir();
        var run = Cli.CompileAndRun(dir, Scene, "");
        Assert.Equal(0, run.Exit);
        Assert.Contains("false 0 false\nRalnoTor Runtime verified the native app UI.", run.Out);
        Assert.Contains("Window: Scene", run.Out);
        using (var frame = new Bitmap(Preview(run)))
        {
            // (30, 25) lies inside the rectangle spanning 10..49 by 10..39 and is too far from the
            // circle, so it is red. (120, 40) is about 28 from the circle's centre (100, 20), so
            // it is blue. (80, 100) is on the 3-pixel green line. (150, 60) touches no shape, so
            // it keeps the clear colour 0x000040, which is (0, 0, 64).
            Assert.Equal(Color.FromArgb(255, 255, 0, 0), frame.GetPixel(30, 25));
            Assert.Equal(Color.FromArgb(255, 0, 0, 255), frame.GetPixel(120, 40));
            Assert.Equal(Color.FromArgb(255, 0, 255, 0), frame.GetPixel(80, 100));
            Assert.Equal(Color.FromArgb(255, 0, 0, 64), frame.GetPixel(150, 60));
        }
    }

    [Fact]
    public void FpsPackageTakesThePreparedFrameLoopAndDrawsTheSameFrame()
    {
        var dir = Cli.TempDir();
        // The same source is built once as a general package and once with the "fps" argument. The
        // two previews must match byte for byte.
        var general = File.ReadAllBytes(Preview(Cli.CompileAndRun(dir, Scene, "")));
        var fps = File.ReadAllBytes(Preview(Cli.CompileAndRun(dir, Scene, "", "fps")));
        Assert.Equal(general, fps);
        // Only the prepared plan runs a u8 counter in the native Int32 lane.
        var lane = "init_window(8, 8, \"t\")\nu8 c = 254\ntry { for (i32 f = 0; f < 5; f++) { c++; swap_buffers() } } catch (e) { println(e) }\n";
        // c starts at 254, so the first increment reaches 255 and the second overflows. The FPS
        // profile reports the Int32 lane message, while the default run reports the 0..255 range.
        // The third case uses the lane message with no profile flag, only because the script calls
        // time.nowUs.
        Assert.Equal("u8 overflow: value is outside the FPS Runtime Int32 lane.\n", Cli.Execute(lane, "", new CbVmExecutionProfile { Flags = CbVmProfileFlags.Fps }));
        Assert.Equal("u8 overflow: value is outside 0..255.\n", Cli.Execute(lane));
        Assert.Equal("u8 overflow: value is outside the FPS Runtime Int32 lane.\n", Cli.Execute("var t = time.nowUs()\n" + lane));
    }

    [Fact]
    public void ProceduralDrawsAndModelWireGiveTheSamePictureEveryRun()
    {
        var dir = Cli.TempDir();
        // A one-face square model with four vertices at unit coordinates. model_wire scales and
        // places it around (150, 75).
        File.WriteAllText(Path.Combine(dir, "box.obj"), "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nf 1 2 3 4\n");
        var source = "init_window(200, 150, \"Batch\")\nclear(0)\nCB-Render.particles(30, 7, 0xFF00FF, 0x00FFFF)\nCB-Render.cube_field(5, 7, 0xFFFFFF)\nCB-Physics.swarm(10, 7, 0x00FF00)\n" +
            "CB-Render.tilemap(0, 0, 4, 2, 10, 10, 0xFF0000, 0x0000FF)\nCB-Render.bar(0, 140, 100, 10, 5, 10, 0x00FF00, 0x404040)\nCB-Render.model_wire(\"box.obj\", 150, 75, 60, 0, 0, 0xFFFF00, 2)\n" +
            "println(CB-Render.queued_commands() > 0)\nCB-Render.flush()\nprintln(CB-Render.queued_commands())\nswap_buffers()\n";
        var first = Cli.CompileAndRun(dir, source, "");
        // Draw calls are queued until flush, so the count is positive before flush and 0 after it.
        Assert.Contains("true\n0\n", first.Out);
        var firstFrame = File.ReadAllBytes(Preview(first));
        // A second, separate run must give an identical preview file.
        Assert.Equal(firstFrame, File.ReadAllBytes(Preview(Cli.CompileAndRun(dir, source, ""))));
        // The bitmap is read from the bytes already loaded, so the preview file is not opened a
        // second time.
        using (var frame = new Bitmap(new MemoryStream(firstFrame)))
        {
            // (5, 5) and (15, 5) fall in the first two tilemap cells, which use the tilemap's two
            // colours, red then blue. (25, 145) and (75, 145) sit either side of the bar's fill,
            // green then 0x404040. (150, 45) is checked for the model's yellow wire.
            Assert.Equal(Color.FromArgb(255, 255, 0, 0), frame.GetPixel(5, 5));
            Assert.Equal(Color.FromArgb(255, 0, 0, 255), frame.GetPixel(15, 5));
            Assert.Equal(Color.FromArgb(255, 0, 255, 0), frame.GetPixel(25, 145));
            Assert.Equal(Color.FromArgb(255, 64, 64, 64), frame.GetPixel(75, 145));
            Assert.Equal(Color.FromArgb(255, 255, 255, 0), frame.GetPixel(150, 45));
        }
        // Backslashes are turned into forward slashes so the Windows path holds no backslash
        // inside the script's string literal.
        var missing = Assert.Throws<CbVmRuntimeException>(() => Cli.Execute("init_window(8, 8, \"t\")\nCB-Render.model_wire(\"" + Path.Combine(dir, "none.obj").Replace("\\", "/") + "\", 4, 4, 4, 0, 0, 0, 1)\nswap_buffers()\n"));
        Assert.StartsWith("CB-Render.model_wire could not read", missing.Message);
    }

    [Fact]
    public void WindowOpensAndClosesUnderADisplay()
    {
        // This test compiles to app.cba and runs the runtime without the dry-run argument, so a
        // real window opens and then closes after the frame loop. The output must not include the
        // intro banner.
        var dir = Cli.TempDir();
        File.WriteAllText(Path.Combine(dir, "app.cbp"), Scene);
        Assert.Equal(0, Cli.Compile(dir, "app.cbp", "app.cba").Exit);
        var run = Cli.Run(dir, Cli.Runtime, "", "app.cba");
        Assert.Equal(0, run.Exit);
        Assert.Contains("RalnoTor Runtime closed the native app UI.\nFile: app.cba\nWindow: Scene\n", run.Out);
        Assert.DoesNotContain("RALNOTOR INTRO", run.Out);
    }

    [Fact]
    public void IntroScreenClosesByItself()
    {
        // ShowDialog blocks until the form closes itself. The elapsed time must be between 1 and
        // 10 seconds, showing the form closes on a timer rather than at once or never.
        var clock = Stopwatch.StartNew();
        using (var form = new RalnoTorIntroForm(null))
        {
            form.ShowDialog();
            Assert.Equal("RalnoTor Runtime", form.Controls[0].Text);
        }
        Assert.InRange(clock.ElapsedMilliseconds, 1000, 10000);
    }
}
