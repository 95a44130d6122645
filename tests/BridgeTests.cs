// The chat panel's (QCAI) bridge client against the stand-in bridge server (stubs/BridgeServer,
// started here under mono on the client's own port 4017), and the action dispatcher on the host's
// active drawing. The panel itself is WPF and is not loaded here.
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Autodesk.AutoCAD;
using Autodesk.AutoCAD.DatabaseServices;
using AutoCadAgentPlugin;
using Xunit;

namespace AutoCadAgent.Tests
{
    public class BridgeTests
    {
        /// <summary>
        /// Collects what the host writes to the editor, so dispatcher tests can assert the exact
        /// text or that nothing was written.
        /// </summary>
        readonly StringWriter _output = new StringWriter();
        readonly string _path = Path.Combine(HostRun.TempDir(), "plan.dwg");

        // A fresh host session whose active drawing has a second layer and is saved to a file.
        public BridgeTests()
        {
            // xUnit builds a new instance for each test, so every test starts a fresh host session
            // and saves its own plan.dwg.
            var db = Host.Start(_output).Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                var walls = new LayerTableRecord { Name = "WALLS" };
                layers.Add(walls);
                tr.AddNewlyCreatedDBObject(walls, true);
                tr.Commit();
            }
            // Saving gives the drawing a path on disk, which the chat request is expected to
            // report.
            db.SaveAs(_path, DwgVersion.Current);
        }

        static Process StartServer()
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BridgeServer.exe");
            // The port argument matches the one BridgeClient connects to, so the client needs no
            // configuration.
            var server = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" 4017") { UseShellExecute = false, RedirectStandardOutput = true });
            // The server prints its first line once it listens.
            var line = server.StandardOutput.ReadLineAsync();
            // Waits up to 30 seconds for the first line and kills the process if it never says it
            // is listening, so a failed start cannot leave a server running.
            if (!line.Wait(TimeSpan.FromSeconds(30)) || line.Result?.Contains("listening") != true)
            {
                if (!server.HasExited) server.Kill();
                throw new Exception("BridgeServer did not start: " + (line.IsCompleted ? line.Result : "no output"));
            }
            // The rest of the server's output is drained so it never blocks writing to a full
            // pipe.
            server.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
            return server;
        }

        [Fact]
        public async Task SendChat_PostsTheActiveDrawingAndReusesTheSession()
        {
            var server = StartServer();
            try
            {
                var client = new BridgeClient();
                var first = await client.SendChatAsync("list the layers");
                var second = await client.SendChatAsync("again");

                var session = first.GetProperty("sessionId").GetString();
                Assert.False(string.IsNullOrEmpty(session));
                Assert.Equal("list the layers", first.GetProperty("text").GetString());
                // The server numbers messages within a session: the first reply carries 1, and the
                // second, sent on the same session, carries 2.
                Assert.Equal(1, first.GetProperty("message").GetInt32());
                var drawing = first.GetProperty("drawing");
                // The document's name stays Drawing1.dwg while its path is the file it was saved
                // to.
                Assert.Equal("Drawing1.dwg", drawing.GetProperty("name").GetString());
                Assert.Equal(_path, drawing.GetProperty("path").GetString());
                // Two layers: the default layer 0 and the WALLS layer the constructor added.
                Assert.Equal(2, drawing.GetProperty("layerCount").GetInt32());
                Assert.Equal(session, second.GetProperty("sessionId").GetString());
                Assert.Equal(2, second.GetProperty("message").GetInt32());
            }
            finally
            {
                server.Kill();
                server.WaitForExit();
            }
        }

        [Fact]
        public async Task SendChat_WithNoServer_FailsWithHttpRequestException()
        {
            // xUnit runs one class's tests one after another, so the server started above has
            // already been killed and nothing answers on the port.
            await Assert.ThrowsAsync<HttpRequestException>(() => new BridgeClient().SendChatAsync("hello"));
        }

        [Fact]
        public void Dispatch_RunLisp_QueuesTheTextOnTheCommandLine()
        {
            ActionDispatcher.Dispatch("RunLisp", "(princ \"ok\")");
            // The LISP text is queued with a trailing space, which ends the input on the command
            // line.
            Assert.Equal(new[] { "(princ \"ok\") " }, Host.QueuedText);
        }

        [Fact]
        public void Dispatch_ExportPdfCurrentLayout_WritesToTheEditor()
        {
            ActionDispatcher.Dispatch("ExportPdfCurrentLayout", null);
            Assert.Equal("\n[MVP] 这里预留 PDF 导出实现。\n", _output.ToString());
        }

        [Fact]
        public void Dispatch_GetDrawingInfo_OnlyReadsTheDrawing()
        {
            ActionDispatcher.Dispatch("GetDrawingInfo", null);
            // Reading drawing information writes nothing to the editor and queues no command text.
            Assert.Equal("", _output.ToString());
            Assert.Empty(Host.QueuedText);
        }

        [Fact]
        public void Dispatch_UnknownActionOrNonStringLisp_DoesNothing()
        {
            ActionDispatcher.Dispatch("DeleteEverything", "(command \"ERASE\" \"ALL\" \"\")");
            // A non-string argument to RunLisp is ignored in the same way as an unknown action
            // name.
            ActionDispatcher.Dispatch("RunLisp", 42);
            Assert.Equal("", _output.ToString());
            Assert.Empty(Host.QueuedText);
        }
    }
}
