/*
 * These tests run small scripts through Cli.Execute or CompileAndRun and compare stdout with exact
 * text. Their subjects are the language core, recursion, overflow fallback in fast loops,
 * top-level return and main ordering, runtime error messages, the loop safety budget, the package
 * reader rejecting damaged input, ui.html output, the built-in library families, and HTTP calls
 * against a local listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

public class RuntimeTests
{
    [Fact]
    public void ProgramReadsInputAndRunsTypedVariablesLoopsArraysAndSave()
    {
        var dir = Cli.TempDir();
        // The input "Cy\n7\n" gives name "Cy" and count 7. The for loop skips 2 and stops at 6, so
        // total is 0+1+3+4+5 = 13. The while loop adds 7 until w is past 20, giving 21. 250 + 7
        // overflows u8 and is caught. save prints 26.
        var source = string.Join("\n",
            "fn main() {",
            "    string name = input()",
            "    var count = input.number()",
            "    array items = [\"a\", \"b\"]",
            "    items.push(name)",
            "    println(items.join(\"-\") + \" \" + len(items) + \" \" + name.upper())",
            "    var total = 0",
            "    for (i32 i = 0; i < 10; i++) {",
            "        if (i == 2) { continue }",
            "        if (i == 6) { break }",
            "        total += i",
            "    }",
            "    var w = 0",
            "    while (true) { w += count; if (w > 20) { break } }",
            "    try { u8 small = 250; small = small + count } catch (error) { println(\"Recovered: \" + error) }",
            "    println(total + \" \" + w + \" \" + (count > 5 ? \"big\" : \"small\"))",
            "    save total * 2",
            "}");
        var run = Cli.CompileAndRun(dir, source, "Cy\n7\n");
        Assert.Equal(0, run.Exit);
        Assert.Contains("a-b-Cy 3 CY\nRecovered: u8 overflow: value is outside 0..255.\n13 21 big\nSaved: 26\n", run.Out);
    }

    [Fact]
    public void RecursiveCallsReadTheirOwnParameters()
    {
        // fib(20) = 6765 and fact(5) = 120. These come out right only if each recursive call reads
        // its own n rather than a shared slot.
        Assert.Equal("6765\n120\n", Cli.Execute("fn fib(n) { if (n < 2) { return n } return fib(n - 1) + fib(n - 2) }\nfn fact(i64 n) -> i64 { if (n <= 1) { return 1 } return n * fact(n - 1) }\nprintln(fib(20))\nprintln(fact(5))\n"));
    }

    [Fact]
    public void FrameLoopDoesNotChangeTheValueOfALiteral()
    {
        // run() is called twice under the FPS profile, adding 5 three times inside a frame loop.
        // The second 15 shows that the initializer 0 still reads as zero after the first call.
        var source = "init_window(32, 32, \"t\")\nfn run() { var x = 0\nfor (i32 f = 0; f < 3; f++) { x += 5; swap_buffers() }\nreturn x }\nprintln(run())\nprintln(run())\n";
        Assert.Equal("15\n15\n", Cli.Execute(source, "", new CbVmExecutionProfile { Flags = CbVmProfileFlags.Fps }));
    }

    [Fact]
    public void FastLoopsFallBackWhenAValueLeavesTheirRange()
    {
        var source = "var x = 1\nfor (var i = 0; i < 70; i++) { x = x * 2 }\nprintln(x)\nu64 n = 0\nfor (u64 j = 0; j < 100000; j++) { n += j }\nprintln(n)\n" +
            "try { u8 b = 0\nfor (var k = 0; k < 300; k++) { b += 1 } } catch (e) { println(e) }\n";
        // 2^70 exceeds 64 bits, so the doubling loop must leave any fixed-width fast path. The u64
        // sum of 0..99999 is 4999950000. The u8 counter overflows on its 256th increment.
        Assert.Equal("1180591620717411303424\n4999950000\nu8 overflow: value is outside 0..255.\n", Cli.Execute(source));
    }

    [Fact]
    public void ReturnOutsideAFunctionEndsTheProgramAndMainRunsLast()
    {
        // Top-level code runs first and main runs after it. A bare return at top level ends the
        // program before "b" is printed.
        Assert.Equal("top\nmain\n", Cli.Execute("fn main() { println(\"main\") }\nprintln(\"top\")\n"));
        Assert.Equal("a\n", Cli.Execute("println(\"a\")\nreturn\nprintln(\"b\")\n"));
    }

    [Fact]
    public void RuntimeErrorsStopTheProgram()
    {
        // Each of these faults throws CbVmRuntimeException with the exact message asserted.
        var error = Assert.Throws<CbVmRuntimeException>(() => Cli.Execute("var items = []\nitems.pop()\n"));
        Assert.Equal("Cannot pop an empty array.", error.Message);
        Assert.Equal("Division by zero.", Assert.Throws<CbVmRuntimeException>(() => Cli.Execute("println(1 / 0)")).Message);
        Assert.Equal("f expects 1 argument(s).", Assert.Throws<CbVmRuntimeException>(() => Cli.Execute("fn f(a) { return a }\nf()")).Message);
    }

    [Fact]
    public void LoopPastTheBudgetStopsWithTheLoopLimitMessage()
    {
        // The VM class is a non-public nested type, so it is built and driven by reflection. Its
        // constructor takes a profile, a reader, a writer and a flag. The default budget of
        // 10000000000 is checked first, then lowered to 1000 so the endless loop fails quickly.
        var vmType = typeof(RalnoTorVmRuntime).GetNestedType("CbVm", BindingFlags.NonPublic);
        var vm = Activator.CreateInstance(vmType, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { CbVmExecutionProfile.Default(), TextReader.Null, TextWriter.Null, true }, null);
        Assert.Equal(10000000000L, vmType.GetField("loopIterationLimit", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(vm));
        vmType.GetField("loopIterationLimit", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(vm, 1000L);
        CbVmExecutionProfile profile;
        // Compile, unpack, then ReadExecutable: this is the path that turns source into the
        // program object Run accepts.
        var program = RalnoTorVmRuntime.ReadExecutable(RalnoTorVmCompiler.UnpackBlob(RalnoTorVmCompiler.CompilePackage("var i = 0\nwhile (true) { i++ }\n")), out profile);
        // Because Run is called through MethodInfo.Invoke, the VM's exception comes back wrapped,
        // and the message is read from InnerException.
        var error = Assert.Throws<TargetInvocationException>(() => vmType.GetMethod("Run", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(vm, new object[] { program }));
        Assert.Equal("Loop limit exceeded the compiled Runtime safety budget of 1000 iterations.", error.InnerException.Message);
    }

    [Fact]
    public void DamagedPackagesAreRefusedByTheReader()
    {
        // The reader must reject the unpacked payload when it is 3 bytes short, 1 byte longer, or
        // has byte 4 changed. IsExecutable must also reject a short ASCII buffer.
        var payload = RalnoTorVmCompiler.UnpackBlob(RalnoTorVmCompiler.CompilePackage("println(\"x\")"));
        CbVmExecutionProfile profile;
        var truncated = new byte[payload.Length - 3];
        Array.Copy(payload, truncated, truncated.Length);
        Assert.Throws<CbVmRuntimeException>(() => RalnoTorVmRuntime.ReadExecutable(truncated, out profile));
        var longer = new byte[payload.Length + 1];
        Array.Copy(payload, longer, payload.Length);
        Assert.Throws<CbVmRuntimeException>(() => RalnoTorVmRuntime.ReadExecutable(longer, out profile));
        payload[4] = 3;
        Assert.Throws<CbVmRuntimeException>(() => RalnoTorVmRuntime.ReadExecutable(payload, out profile));
        Assert.False(RalnoTorVmRuntime.IsExecutable(Encoding.ASCII.GetBytes("CBLB\u0001....")));
    }

    [Fact]
    public void UiHtmlInADryRunWritesTheUiFile()
    {
        var dir = Cli.TempDir();
        var run = Cli.CompileAndRun(dir, "ui.html(\"<h1>Hi</h1>\")\n", "");
        Assert.Contains("RalnoTor Runtime detected the app UI.", run.Out);
        // The UI file path is the text after "UI: " (4 characters), trimmed.
        var path = run.Out.Substring(run.Out.IndexOf("UI: ", StringComparison.Ordinal) + 4).Trim();
        Assert.Equal("<h1>Hi</h1>", File.ReadAllText(path));
    }

    [Fact]
    public void BuiltInFamiliesReturnWhatTheyCompute()
    {
        // Forward slashes keep the directory path free of backslashes inside script string
        // literals.
        var dir = Cli.TempDir().Replace("\\", "/");
        var source = string.Join("\n",
            "CB-Storage.write_text(\"" + dir + "/s.cb\", \"kept\")",
            "println(CB-Storage.read_text(\"" + dir + "/s.cb\") + \" \" + CB-Storage.read_text_or(\"" + dir + "/none.cb\", \"fallback\"))",
            "file.writeText(\"" + dir + "/f.txt\", \"ab\")",
            "file.appendText(\"" + dir + "/f.txt\", \"c\")",
            "println(file.readText(\"" + dir + "/f.txt\") + \" \" + CB-AssetLoader.size_bytes(\"" + dir + "/f.txt\") + \" \" + CB-AssetLoader.kind(\"m.obj\") + \" \" + CB-AssetLoader.mime(\"a.woff2\"))",
            "println(CB-Physics.integrate(0, 1, 2, 3) + \" \" + CB-Physics.overlap_rect(0, 0, 2, 2, 1, 1, 2, 2) + \" \" + CB-Physics.distance(0, 0, 3, 4))",
            "println(CB-Generation.pick([\"x\", \"y\", \"z\"], 4) + \" \" + CB-Generation.range(9, 10, 20) + \" \" + CB-Generation.range(9, -2147483648, 2147483647))",
            "println(CB-Parsing.word_count(\"  one two  three \") + \" \" + CB-Parsing.normalize(\"  A  B \") + \" \" + CB-Understanding.score(\"aaa\", \"aa\"))",
            "println(CB-Bit.set(0, 4) + \" \" + CB-Bit.mask(8) + \" \" + CB-Data.byte4(1, 2, 3, 4) + \" \" + math.pow(2, 100))",
            "println(CB-Runtime.runtime_mode() + \" \" + CB-Runtime.resource_mode() + \" \" + CB-Runtime.loop_limit() + \" \" + CB-GPU.budget_mb())");
        // Results with plain traces: "abc" is 3 bytes; the point distance (0,0)-(3,4) is 5; bit 4
        // set on 0 is 16; an 8-bit mask is 255; bytes 1,2,3,4 pack to 0x01020304 = 16909060; 2^100
        // prints in full. The last line holds the default mode names, the loop limit of
        // 10000000000 and the GPU budget.
        Assert.Equal(string.Join("\n",
            "kept fallback",
            "abc 3 model font/woff2",
            "15 true 5",
            "z 13 1469057790",
            "3 a b 1",
            "16 255 16909060 1267650600228229401496703205376",
            "embedded-generic-plan guarded 10000000000 8192", ""), Cli.Execute(source));
    }

    [Fact]
    public void NetworkingTalksToALocalHttpListener()
    {
        // Binding to port 0 lets the OS choose a free port. That port number is then reused for
        // the HttpListener prefix once the probe is stopped.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var prefix = "http://127.0.0.1:" + port + "/";
        using (var listener = new HttpListener())
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            // The server thread answers exactly two requests with "METHOD:body". The third script
            // call targets port 1, fails, and get_or returns "offline". Join waits for both
            // answers, so it would block if fewer than two requests arrived.
            var server = new Thread(() =>
            {
                for (var i = 0; i < 2; i++)
                {
                    var context = listener.GetContext();
                    var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    var reply = Encoding.UTF8.GetBytes(context.Request.HttpMethod + ":" + body);
                    context.Response.OutputStream.Write(reply, 0, reply.Length);
                    context.Response.Close();
                }
            });
            server.Start();
            var output = Cli.Execute("println(CB-Networking.HTTP.get(\"" + prefix + "\"))\nprintln(CB-Networking.HTTP.post(\"" + prefix + "\", \"ping\"))\nprintln(CB-Networking.HTTP.get_or(\"http://127.0.0.1:1/\", \"offline\"))\n");
            server.Join();
            Assert.Equal("GET:\nPOST:ping\noffline\n", output);
        }
    }
}
