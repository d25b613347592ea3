/*
 * Builds and sends the login, upload and download requests over one HttpClient and reduces each
 * reply to a string. A 2xx reply gives "200", or "200," plus the body for login. Any other reply
 * gives the numeric status code, and an HttpRequestException gives its message. The upload and
 * download URLs carry the path, the user name and FgcFileHelper.LoginToken as escaped query
 * values. Uploads also read FgcFileHelper.IsOverWriteFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;

namespace ForguncyDataTransfer
{
    /// <summary>
    /// 与服务器之间的 HTTP 请求。返回 HTTP 状态码的文本；连接失败时返回异常信息。
    /// </summary>
    public static class FgcHttpHelper
    {
        /// <summary>
        /// One client with the default 100-second timeout, used by both the login calls and the
        /// transfer thread.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// 由用户输入的地址（host:port，可带 http:// 或 https://，可带结尾的 /）得到服务器地址。
        /// </summary>
        public static string GetServerUrl(string hostName)
        {
            string url = hostName.Trim().TrimEnd('/');
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                url = "http://" + url;
            }
            return url;
        }

        /// <summary>
        /// 验证用户。成功时返回 "200,True" 或 "200,False"（服务器是否为 Windows）。
        /// </summary>
        public static string GetLoginTokenRequest(string serverUrl, string userName, string password)
        {
            var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "userName", userName },
                { "password", password }
            });
            // The body is appended unchanged, so a reply of "False" gives "200,False" and a
            // rejected login gives "401".
            return Send(new HttpRequestMessage(HttpMethod.Post, serverUrl + "/FileTransfer/Login") { Content = content }, response =>
                "200," + response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        }

        /// <summary>
        /// 把本地文件 model.FullName 上传到服务器路径 model.DesPath。
        /// </summary>
        public static string TransferUploadFiles(string serverUrl, FgcFileModel model, string userName)
        {
            // The file stays open until Send returns, because StreamContent reads it while the
            // body is sent. A missing file throws here, outside Send's catch.
            using (var stream = File.OpenRead(model.FullName))
            {
                // bool.ToString gives "True" or "False", for example &overwrite=False.
                string url = GetRequestUrl(serverUrl, "Upload", model.DesPath, userName) + "&overwrite=" + FgcFileHelper.IsOverWriteFile;
                // The response body is ignored on success.
                return Send(new HttpRequestMessage(HttpMethod.Post, url) { Content = new StreamContent(stream) }, response => "200");
            }
        }

        /// <summary>
        /// 把服务器文件 model.FullName 下载到本地路径 model.DesPath。
        /// </summary>
        public static string DownloadFile(string serverUrl, FgcFileModel model, string userName)
        {
            // Here FullName is the server path and DesPath the local target, the reverse of an
            // upload.
            string url = GetRequestUrl(serverUrl, "Download", model.FullName, userName);
            return Send(new HttpRequestMessage(HttpMethod.Get, url), response =>
            {
                // The local file is created, or truncated, only after a 2xx reply, so a 404 leaves
                // nothing on disk.
                using (var file = File.Create(model.DesPath))
                {
                    response.Content.CopyToAsync(file).GetAwaiter().GetResult();
                }
                return "200";
            });
        }

        private static string GetRequestUrl(string serverUrl, string action, string path, string userName)
        {
            return string.Format("{0}/FileTransfer/{1}?path={2}&userName={3}&token={4}", serverUrl, action,
                Uri.EscapeDataString(path), Uri.EscapeDataString(userName), Uri.EscapeDataString(FgcFileHelper.LoginToken ?? ""));
        }

        private static string Send(HttpRequestMessage request, Func<HttpResponseMessage, string> onSuccess)
        {
            try
            {
                // ResponseHeadersRead returns once the headers arrive, so a download is streamed
                // into the file rather than buffered. onSuccess runs before the response is
                // disposed, while the body can still be read.
                using (var response = Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                {
                    return response.IsSuccessStatusCode ? onSuccess(response) : ((int)response.StatusCode).ToString();
                }
            }
            catch (HttpRequestException ex)
            {
                // Only HttpRequestException, such as a refused connection, is turned into text. A
                // timeout's TaskCanceledException, or a file error inside onSuccess, reaches the
                // caller.
                return ex.Message;
            }
        }
    }
}
