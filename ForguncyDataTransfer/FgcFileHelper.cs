/*
 * Keeps the login settings shared with the UI in static properties and runs one background loop
 * that empties TransferList. A folder taken from the queue is expanded into one queued entry per
 * file under it, subfolders included. Each file is uploaded through
 * FgcHttpHelper.TransferUploadFiles, and its Status is set from the result. A failure is appended
 * to the log file, and then FileTransferEvent is raised. ServerUrl, UserName, LoginToken,
 * IsOverWriteFile and LogFileName are read when each file is sent, not when it is queued.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace ForguncyDataTransfer
{
    /// <summary>
    /// 上传队列及其后台传输，和界面共用的登录信息。
    /// </summary>
    public static class FgcFileHelper
    {
        public static string ServerUrl { get; set; }
        public static string UserName { get; set; }
        public static string LoginToken { get; set; }
        public static bool IsWindows { get; set; }
        public static bool IsOverWriteFile { get; set; }
        public static string LogFileName { get; set; }

        //待传输的队列，界面线程放入，后台线程取出
        public static ConcurrentQueue<FgcFileModel> TransferList { get; } = new ConcurrentQueue<FgcFileModel>();

        //每个文件传输结束后触发
        public static event Action<FgcFileModel> FileTransferEvent;

        /// <summary>
        /// Returns the 16-byte MD5 digest of data. The tests turn it into the login token with
        /// BitConverter.ToString, which gives uppercase hex pairs separated by hyphens.
        /// </summary>
        public static byte[] MD5Hash(byte[] data)
        {
            using (var md5 = MD5.Create())
            {
                return md5.ComputeHash(data);
            }
        }

        /// <summary>
        /// 启动后台线程，依次传输队列中的文件和文件夹。
        /// </summary>
        public static void DoTransferFiles()
        {
            // Each call starts another polling thread over the same shared queue.
            var thread = new Thread(() =>
            {
                while (true)
                {
                    FgcFileModel model;
                    if (TransferList.TryDequeue(out model))
                    {
                        Transfer(model);
                    }
                    else
                    {
                        // An empty queue is polled again after 100 ms, so a newly queued item
                        // waits about that long at most.
                        Thread.Sleep(100);
                    }
                }
            });
            // A background thread does not keep the process alive, so this endless loop ends with
            // the application or test host.
            thread.IsBackground = true;
            thread.Start();
        }

        private static void Transfer(FgcFileModel model)
        {
            string result;
            try
            {
                // Only the exact text "File Folder" is expanded. Any other FileType is uploaded as
                // a single file.
                if (model.FileType == "File Folder")
                {
                    //文件夹展开为其下的每个文件，放回队列
                    foreach (string file in Directory.GetFiles(model.FullName, "*", SearchOption.AllDirectories))
                    {
                        // Example: SourceRoot "C:\data", file "C:\data\sub\b.txt" and DesRoot
                        // "/opt/x" give "/opt/x" + "/sub/b.txt". This holds only when SourceRoot
                        // is a prefix of the file path with no trailing separator. Direction is
                        // copied but not read here.
                        TransferList.Enqueue(new FgcFileModel
                        {
                            FileType = "File",
                            FullName = file,
                            FileGuid = Guid.NewGuid().ToString("N"),
                            DesPath = model.DesRoot + file.Substring(model.SourceRoot.Length).Replace('\\', '/'),
                            DesRoot = model.DesRoot,
                            SourceRoot = model.SourceRoot,
                            Status = "Ready",
                            Direction = model.Direction
                        });
                    }
                    // The folder itself gets no status and no event, only its files do. An empty
                    // folder queues nothing and raises nothing.
                    return;
                }

                model.Status = "传输中";
                result = FgcHttpHelper.TransferUploadFiles(ServerUrl, model, UserName);
            }
            catch (Exception ex)
            {
                // Any exception, such as a missing file or a bad URL, becomes the result text and
                // counts as a failure.
                result = ex.Message;
            }

            // Only the exact text "200" counts as success. A status code such as "409" or an
            // exception message marks the file 失败.
            model.Status = result == "200" ? "传输成功" : "失败";
            if (result != "200")
            {
                // One line per failure: timestamp, source -> target, then the reason. The file is
                // created on the first failure.
                File.AppendAllText(LogFileName, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} -> {2} 失败：{3}{4}", DateTime.Now, model.FullName, model.DesPath, result, Environment.NewLine));
            }
            // Raised after Status is final. Handlers run on the background thread, not the UI
            // thread.
            FileTransferEvent?.Invoke(model);
        }
    }
}
