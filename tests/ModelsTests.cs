/*
 * Checks the file-list walker and its per-set counts on a small temporary tree, the command
 * history's navigation, and the HTTP POST helper against a one-shot loopback server. Each test
 * gets its own tree in a uniquely named folder under the shared data path. The constructor builds
 * it and Dispose deletes it with its contents. The tree holds a.txt (3 bytes), sub\b.txt (5
 * bytes), an empty sub\c.txt and an empty folder sub\empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ObbeZa.Common;
using ObbeZa.Constants;
using Xunit;

namespace ObbeZa.Tests
{
    public class ModelsTests : IDisposable
    {
        private readonly string root;

        public ModelsTests()
        {
            TestData.Use();
            root = TestData.DataPath + "walk" + Guid.NewGuid().ToString("N") + "\\";
            Directory.CreateDirectory(root + "sub\\empty");
            File.WriteAllText(root + "a.txt", "abc");
            File.WriteAllText(root + "sub\\b.txt", "hello");
            File.WriteAllText(root + "sub\\c.txt", "");
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// The selection ends with gone.txt, which does not exist; the walk skips it rather than
        /// reporting it.
        /// </summary>
        private CArchiveList Selection()
        {
            CArchiveList list = new CArchiveList();
            list.add(root + "sub\\");
            list.add(root + "a.txt");
            list.add(root + "gone.txt");
            return list;
        }

        [Fact]
        public void WalkGivesFoldersBeforeTheirContentInSetsAndEnds()
        {
            CArchiveList input = Selection();
            CFileListEnumerator walk = new CFileListEnumerator();
            walk.Init_input_list(ref input);
            List<string> set = new List<string>();
            List<List<string>> sets = new List<List<string>>();
            // GetNextSet refills the same list and returns its count, so each set is copied before
            // the next call. With a limit of 2 the five entries come back as 2, 2 and 1, and then
            // the call returns 0.
            while (walk.GetNextSet(ref set, 2) > 0)
            {
                sets.Add(new List<string>(set));
            }

            // A folder, with its trailing backslash, comes before its own contents, and all of
            // them come before the next selected item.
            Assert.Equal(new[] { root + "sub\\", root + "sub\\b.txt" }, sets[0]);
            Assert.Equal(new[] { root + "sub\\c.txt", root + "sub\\empty\\" }, sets[1]);
            Assert.Equal(new[] { root + "a.txt" }, sets[2]);
            Assert.Equal(3, sets.Count);
        }

        [Fact]
        public void SetInfoCountsFilesAndBytesNotFolders()
        {
            CArchiveList input = Selection();
            CFileListEnumerator walk = new CFileListEnumerator(ref input);
            CProgressInfo totals = new CProgressInfo();
            long files = 0, size = 0;
            int sets = 0;
            // With a limit of 3 the first set is {sub\, b.txt, c.txt}, with 2 files and 5 bytes.
            // The second is {sub\empty\, a.txt}, with 1 file and 3 bytes. Folders count toward the
            // limit but not toward the totals.
            while (walk.GetNextSetInfo(ref files, ref size, 3) > 0)
            {
                totals.inc_total_files(files);
                totals.add_to_total_size(size);
                sets++;
            }

            Assert.Equal(2, sets);
            // The final call, which returns 0, also zeroes the count it was given, so the totals
            // have to be summed inside the loop.
            Assert.Equal(0, files);
            Assert.Equal(3, totals.get_total_files());
            Assert.Equal(8, totals.get_total_size());
        }

        [Fact]
        public void FileThatVanishesAfterItsFolderWasListedIsLeftOut()
        {
            CArchiveList input = Selection();
            CFileListEnumerator walk = new CFileListEnumerator(ref input);
            List<string> set = new List<string>();
            Assert.Equal(1, walk.GetNextSet(ref set, 1));
            File.Delete(root + "sub\\b.txt");

            walk.GetNextSet(ref set, 10);

            Assert.Equal(new[] { root + "sub\\c.txt", root + "sub\\empty\\", root + "a.txt" }, set);
        }

        [Fact]
        public void HistoryStopsAtTheOldestAndReturnsToAnEmptyLineAfterTheNewest()
        {
            CommandHistory history = new CommandHistory();
            Assert.Equal(string.Empty, history.GetPrevious());
            history.AddCommandHistory("dir");
            history.AddCommandHistory("cd x");
            // The repeated "cd x" and the blank entry are not kept, so two steps back already
            // reach "dir", where GetPrevious stops.
            history.AddCommandHistory("cd x");
            history.AddCommandHistory(" ");

            Assert.Equal("cd x", history.GetPrevious());
            Assert.Equal("dir", history.GetPrevious());
            Assert.Equal("dir", history.GetPrevious());
            Assert.Equal("cd x", history.GetNext());
            // One step past the newest entry gives the empty line and CurrentIndex -1. GetNext
            // stays there, and GetPrevious starts again from the newest entry.
            Assert.Equal(string.Empty, history.GetNext());
            Assert.Equal(-1, history.CurrentIndex);
            Assert.Equal(string.Empty, history.GetNext());
            Assert.Equal("cd x", history.GetPrevious());
        }

        /// <summary>
        /// Answers one request on a free loopback port with the given status and reply, after
        /// passing the request and its UTF-8 body to check. An Assert that fails inside check
        /// faults the server task, and the final IsFaulted check turns that into a test failure.
        /// The 10-second wait keeps a request that never comes from hanging the run.
        /// </summary>
        private static void Serve(int status, string reply, Action<HttpListenerRequest, string> check, Action<string> call)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                Task server = Task.Run(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    check(context.Request, body);
                    byte[] bytes = Encoding.UTF8.GetBytes(reply);
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                });
                call("http://127.0.0.1:" + port + "/api/");
                server.Wait(10000);
                Assert.True(server.IsCompleted && !server.IsFaulted);
            }
        }

        [Fact]
        public void PostSendsTheBodyAndGivesTheReply()
        {
            string result = null, code = null, error = null;
            bool ok = false;
            Serve(200, "{\"status\":\"OK\",\"code\":200,\"message\":{\"log_session_id\":\"s1\"}}", (request, body) =>
            {
                Assert.Equal("POST", request.HttpMethod);
                Assert.Equal("application/x-www-form-urlencoded", request.ContentType);
                // The trailing "?" adds only an empty query, and the already encoded body arrives
                // unchanged.
                Assert.Equal("/api/updateStartTime", request.Url.AbsolutePath);
                Assert.Equal("a=1&b=%C3%A9", body);
            }, url => ok = new WEBAPICALL(5000).ExecutePostURL(url + "updateStartTime?", "a=1&b=%C3%A9", "application/x-www-form-urlencoded", ref result, ref code, ref error));

            Assert.True(ok);
            Assert.Equal("200", code);
            StartTimeAPIV4 reply = JsonConvert.DeserializeObject<StartTimeAPIV4>(result);
            Assert.Equal("s1", reply.message.log_session_id);
        }

        [Fact]
        public void PostFailsWithTheStatusAndTheBodyOfAnErrorReply()
        {
            string result = null, code = null, error = null;
            bool ok = true;
            Serve(503, "busy", (request, body) => Assert.Equal("[{\"file_name\":\"a\"}]", body),
                url => ok = new WEBAPICALL(5000).ExecutePostURL(url + "logs", "[{\"file_name\":\"a\"}]", "application/json", ref result, ref code, ref error));

            // A 503 returns false, with the status in code and the reply body in error, and leaves
            // result null.
            Assert.False(ok);
            Assert.Equal("503", code);
            Assert.Equal("busy", error);
            Assert.Null(result);
        }
    }
}
