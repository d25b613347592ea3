/*
 * Starts the stub server as a separate dotnet process on a free loopback port, with its own
 * temporary root. It waits until login succeeds, then starts the background transfer loop once for
 * the test class. Each test's constructor sets the static login state in FgcFileHelper the same
 * way. The tests cover URL normalization, login replies, folder upload through the queue with and
 * without overwrite, and a direct upload followed by a download. FgcFileHelper is static, so its
 * queue, event and settings are shared by every test in the class.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ForguncyDataTransfer;
using Xunit;

namespace ForguncyDataTransfer.Tests
{
    /// <summary>
    /// 启动替身服务器（stubs/TransferServer），并像 DeploySettingDialog 那样登录、开启后台传输。
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        /// <summary>
        /// The non-ASCII name checks that the user name is escaped in both form fields and query
        /// strings.
        /// </summary>
        public const string User = "管理员";
        public const string Password = "p@ss";
        /// <summary>
        /// The server stores files under Root/server and the tests' local files sit beside it, so
        /// Dispose removes both.
        /// </summary>
        public string Root { get; } = Directory.CreateTempSubdirectory().FullName;
        public string Host { get; } = "127.0.0.1:" + FreePort();
        private readonly Process _server;

        public ServerFixture()
        {
            // Paths are quoted so a temp folder containing spaces still parses as one argument.
            _server = Process.Start("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "TransferServer.dll")}\" --urls http://{Host} --root \"{Path.Combine(Root, "server")}\" --user {User} --password {Password}");
            var watch = Stopwatch.StartNew();
            // Tries a login every 200 ms for up to 60 s until the reply starts with "200". If the
            // server never answers, the tests fail on their own asserts.
            while (!FgcHttpHelper.GetLoginTokenRequest(FgcHttpHelper.GetServerUrl(Host), User, Password).StartsWith("200") && watch.Elapsed.TotalSeconds < 60)
            {
                Thread.Sleep(200);
            }
            // The loop is started once per fixture and runs until the test host exits.
            FgcFileHelper.DoTransferFiles();
        }

        public static int FreePort()
        {
            // Port 0 makes the OS choose an unused port, which is read and then released for the
            // server to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Waiting for the exit lets the server release its files before the recursive delete.
            _server.Kill();
            _server.WaitForExit();
            Directory.Delete(Root, true);
        }
    }

    public class TransferTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture _fixture;

        public TransferTests(ServerFixture fixture)
        {
            _fixture = fixture;
            //同 InitLoginToken
            FgcFileHelper.ServerUrl = FgcHttpHelper.GetServerUrl(fixture.Host);
            // The stub builds the same hex MD5 of "user,password", so its Authorized check matches
            // this token.
            FgcFileHelper.LoginToken = BitConverter.ToString(FgcFileHelper.MD5Hash(Encoding.UTF8.GetBytes($"{ServerFixture.User},{ServerFixture.Password}")));
            FgcFileHelper.UserName = ServerFixture.User;
        }

        [Fact]
        public void GetServerUrl_AcceptsTheFormsUsersType()
        {
            Assert.Equal("http://127.0.0.1:8080", FgcHttpHelper.GetServerUrl("127.0.0.1:8080"));
            Assert.Equal("http://host:8080", FgcHttpHelper.GetServerUrl(" http://host:8080/ "));
            Assert.Equal("https://host", FgcHttpHelper.GetServerUrl("https://host/"));
        }

        [Fact]
        public void Login_AcceptsTheUserAndRefusesOthers()
        {
            // The expected "False" is the stub's OperatingSystem.IsWindows(), so this assumes the
            // stub is not running on Windows.
            Assert.Equal("200,False", FgcHttpHelper.GetLoginTokenRequest(FgcFileHelper.ServerUrl, ServerFixture.User, ServerFixture.Password));
            Assert.Equal("401", FgcHttpHelper.GetLoginTokenRequest(FgcFileHelper.ServerUrl, ServerFixture.User, "wrong"));
            // Nothing listens on a fresh free port, so Send returns the exception message. The
            // text before its first comma must not look like a status code.
            string unreachable = FgcHttpHelper.GetLoginTokenRequest(FgcHttpHelper.GetServerUrl("127.0.0.1:" + ServerFixture.FreePort()), ServerFixture.User, ServerFixture.Password);
            Assert.DoesNotContain(unreachable.Split(',')[0], new[] { "200", "401", "404" });
        }

        [Fact]
        public void FolderUpload_SendsEveryFileAndKeepsExistingOnesWithoutOverwrite()
        {
            string local = Path.Combine(_fixture.Root, "local");
            Directory.CreateDirectory(Path.Combine(local, "sub"));
            File.WriteAllText(Path.Combine(local, "a.txt"), "A");
            File.WriteAllText(Path.Combine(local, "sub", "b.txt"), "B");
            string logFile = Path.Combine(_fixture.Root, "upload.log");

            //每个文件一个事件，最后一个文件的事件触发时队列已空
            Assert.Equal(new[] { "传输成功,1", "传输成功,0" }, UploadFolder(local, "\\目标/子\\", true, logFile));
            // The stub maps the server path /opt/ForguncyAttach/目标/子 to
            // Root/server/opt/ForguncyAttach/目标/子.
            string target = Path.Combine(_fixture.Root, "server", "opt", "ForguncyAttach", "目标", "子");
            Assert.Equal("A", File.ReadAllText(Path.Combine(target, "a.txt")));
            Assert.Equal("B", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
            // With no failures, Transfer never creates the log file.
            Assert.False(File.Exists(logFile));

            File.WriteAllText(Path.Combine(local, "a.txt"), "changed");
            // Both files already exist and overwrite is false, so the stub answers 409 and each
            // file is marked 失败.
            Assert.Equal(new[] { "失败,1", "失败,0" }, UploadFolder(local, "目标/子", false, logFile));
            Assert.Equal("A", File.ReadAllText(Path.Combine(target, "a.txt")));
            // One log line is written per failed file.
            Assert.Equal(2, File.ReadAllLines(logFile).Length);
        }

        [Fact]
        public void GlobalConfig_UploadsAndDownloadsBack()
        {
            string local = Path.Combine(_fixture.Root, "config");
            Directory.CreateDirectory(local);
            string config = Path.Combine(local, "GlobalConfig.xml");
            File.WriteAllText(config, "<GlobalConfig>配置</GlobalConfig>");
            // TransferUploadFiles reads this static setting directly, and the queue is bypassed.
            FgcFileHelper.IsOverWriteFile = true;
            var upload = new FgcFileModel
            {
                FileType = "File",
                FullName = config,
                DesPath = "/opt/ForguncySites/ForguncyServer/GlobalConfig.xml",
                DesRoot = "/opt/ForguncySites/ForguncyServer",
                SourceRoot = local,
                Direction = "Left Rignt"
            };
            Assert.Equal("200", FgcHttpHelper.TransferUploadFiles(FgcHttpHelper.GetServerUrl(_fixture.Host), upload, ServerFixture.User));

            var download = new FgcFileModel
            {
                FileType = "File",
                FullName = "/opt/ForguncySites/ForguncyServer/GlobalConfig.xml",
                DesPath = Path.Combine(local, "downloaded.xml"),
                DesRoot = local,
                SourceRoot = "/opt/ForguncySites/ForguncyServer",
                Direction = "Rignt Left"
            };
            Assert.Equal("200", FgcHttpHelper.DownloadFile(FgcHttpHelper.GetServerUrl(_fixture.Host), download, ServerFixture.User));
            // The downloaded copy must match the uploaded text byte for byte after the round trip.
            Assert.Equal(File.ReadAllText(config), File.ReadAllText(download.DesPath));

            //服务器上没有的文件：返回状态码，不写本地文件
            download.FullName = "/opt/ForguncySites/ForguncyServer/Missing.xml";
            download.DesPath = Path.Combine(local, "missing.xml");
            Assert.Equal("404", FgcHttpHelper.DownloadFile(FgcHttpHelper.GetServerUrl(_fixture.Host), download, ServerFixture.User));
            Assert.False(File.Exists(download.DesPath));
        }

        //同 OKButton_Click：把文件夹放入队列，等每个文件的 FileTransferEvent，返回各事件时的状态和队列长度
        private static string[] UploadFolder(string folder, string desFolderPath, bool overwrite, string logFile)
        {
            var statuses = new ConcurrentQueue<string>();
            Action<FgcFileModel> handler = model => statuses.Enqueue(model.Status + "," + FgcFileHelper.TransferList.Count);
            // Example: "\目标/子\" becomes "/目标/子/", then "目标/子", giving "/opt/ForguncyAttach/目标/子".
            string desRoot = "/opt/ForguncyAttach/" + desFolderPath.Trim().Replace("\\", "/").TrimStart('/').TrimEnd('/');
            FgcFileHelper.IsOverWriteFile = overwrite;
            FgcFileHelper.LogFileName = logFile;
            // The handler is attached before the folder is queued so no event is missed. It is
            // detached at the end so later calls do not count the same events twice.
            FgcFileHelper.FileTransferEvent += handler;
            FgcFileHelper.TransferList.Enqueue(new FgcFileModel
            {
                FileType = "File Folder",
                FullName = folder,
                FileGuid = Guid.NewGuid().ToString("N"),
                DesPath = desRoot,
                DesRoot = desRoot,
                SourceRoot = folder.Trim().TrimEnd('\\').TrimEnd('/'),
                Status = "Ready",
                Direction = "Left Rignt"
            });
            // Waits up to 30 s for the two events this folder's two files produce.
            var watch = Stopwatch.StartNew();
            while (statuses.Count < 2 && watch.Elapsed.TotalSeconds < 30)
            {
                Thread.Sleep(50);
            }
            // The extra pause lets any unexpected extra event show up in the result before the
            // handler is removed.
            Thread.Sleep(200);
            FgcFileHelper.FileTransferEvent -= handler;
            return statuses.ToArray();
        }
    }
}
