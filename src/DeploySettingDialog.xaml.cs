/*
 * Code-behind for the deployment window. It validates the form and logs in to the server. It then
 * either queues a local folder for upload to a directory under /opt/ForguncyAttach/, or moves the
 * server's GlobalConfig.xml up or down directly. Login results are kept as static state on
 * FgcFileHelper: server URL, token, user name and platform flag. Each action checks that token
 * before going on, so InitLoginToken has to run first. Queued transfers report back through
 * FgcFileHelper.FileTransferEvent, whose handler is run on the UI thread and turned into status
 * text on the bound view model.
 */
using ForguncyDataTransfer;
using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Text;
using System.Diagnostics;

namespace ForguncyFileTransferTool
{
    /// <summary>
    /// Interaction logic for DeploySettingDialog.xaml
    /// </summary>
    public partial class DeploySettingDialog
    {
        //输出进度的委托
        private delegate void outputDelegate(FgcFileModel model);
        public DeploySettingDialog()
        {
            InitializeComponent();
            this.Icon = IconHelper.GetForguncyServerIcon();
            // Program.Main sets WindowStartupLocation again after construction, so that later
            // value is the one used when the window is shown from there.
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // Must be set before any handler runs, since every handler reads the form through the
            // ViewModel property, which casts DataContext and would yield null otherwise.
            this.DataContext = new DeploySettingDialogViewModel();//绑定ViewModel
            // The helper is started before the handler below is attached, so an event raised in
            // between reaches no handler in this window.
            FgcFileHelper.DoTransferFiles();
            FgcFileHelper.FileTransferEvent += FgcFileHelper_FileTransferEvent;
        }

        /// <summary>
        /// Dispatcher.Invoke runs UpdateLogAction on the window's thread and blocks the caller
        /// until it finishes, so the view model is updated on the UI thread whichever thread raised
        /// the event.
        /// </summary>
        private void FgcFileHelper_FileTransferEvent(FgcFileModel model)
        {
            //主UI线程可见
            this.Dispatcher.Invoke(new outputDelegate(UpdateLogAction), model);
        }

        private void UpdateLogAction(FgcFileModel model)
        {
            // Builds the per-file message from the model's name and status, e.g. "C:\data Ready
            // 传输完成。"; ShowLog decides whether it is shown.
            ShowLog(model.FullName + " " + model.Status + " 传输完成。");
        }

        /// <summary>
        /// Returns null if DataContext holds another type, and the handlers that read it then
        /// throw.
        /// </summary>
        private DeploySettingDialogViewModel ViewModel
        {
            get
            {
                return this.DataContext as DeploySettingDialogViewModel;
            }
        }

        /// <summary>
        /// Sends nothing itself: after validation and login it only enqueues one folder model,
        /// leaving the transfer to the code that reads FgcFileHelper.TransferList.
        /// </summary>
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            if (ValidateInput())
            {
                try
                {
                    ViewModel.TransferNoticeInfo = "开始登陆......";
                    // InitLoginToken shows its own message on failure and clears the token, so an
                    // empty token here means the user has already been told and the method just
                    // stops.
                    InitLoginToken();
                    if (string.IsNullOrEmpty(FgcFileHelper.LoginToken))
                    {
                        return;
                    }

                    string sourcePath = ViewModel.UpLoadFilePath;//传输文件路径
                    // Example: a destination of "\a\b\" becomes "/a/b/", then "a/b" after both
                    // trims, giving "/opt/ForguncyAttach/a/b"; an empty destination gives
                    // "/opt/ForguncyAttach/".
                    string desRoot = "/opt/ForguncyAttach/" + ViewModel.DesFolderPath.Trim().Replace("\\", "/").TrimStart('/').TrimEnd('/');//安装包目标地址 /opt/ForguncyAttach/路径1/路径2

                    FgcFileModel folderModel = new FgcFileModel();
                    folderModel.FileType = "File Folder";                                  //类型是文件或者文件夹
                    folderModel.FullName = sourcePath;                                     //文件资源路径
                    folderModel.FileGuid = Guid.NewGuid().ToString("N");                   //自动生成Guid
                    // DesPath and DesRoot start equal because the selected folder itself maps onto
                    // the destination root.
                    folderModel.DesPath = desRoot;       //要替换linux路径上的根目录
                    folderModel.DesRoot = desRoot;
                    // Trailing separators are dropped, e.g. "C:\data\" becomes "C:\data".
                    folderModel.SourceRoot = sourcePath.Trim().TrimEnd('\\').TrimEnd('/');                                   //文件资源根路径
                    folderModel.Status = "Ready";                                 //状态参数 传输中；传输成功；失败
                    folderModel.Direction = "Left Rignt";                         //传输方向 Left Rignt

                    //保存用户选择
                    FgcFileHelper.IsOverWriteFile = ViewModel.IsOverWriteFile;
                    //初始化日志文件
                    FgcFileHelper.LogFileName = string.Format("{0}\\log_{1:yyyy-MM-dd HHmmss}.log", Environment.CurrentDirectory, DateTime.Now);
                    //文件放入队列
                    FgcFileHelper.TransferList.Enqueue(folderModel);

                    // The overwrite choice and a fresh log name (current directory plus
                    // log_yyyy-MM-dd HHmmss.log) are stored on the shared helper before the
                    // enqueue above, so the queued folder is handled with them.
                    ViewModel.TransferNoticeInfo = "开始上传......";
                }
                catch (Exception ex)
                {
                    // Login and model-building errors end here as a message box; an exception
                    // before the enqueue leaves nothing queued.
                    ShowMessageBox(ex.Message);
                }
            }
        }

        /// <summary>
        /// The log text is used only while the queue still holds items; once it is empty, the
        /// outcome depends on whether the log file exists, which the branch texts treat as the sign
        /// of errors.
        /// </summary>
        private void ShowLog(string log)
        {
            if (FgcFileHelper.TransferList.Count == 0)//如果队列全部传完的情况下
            {
                //如果存在错误日志文件
                if (File.Exists(FgcFileHelper.LogFileName))
                {
                    string noticeInfo = "传输完成，存在错误，日志文件：" + FgcFileHelper.LogFileName;
                    //确保只有第一次完成的时候才打开、如果传完还增加文件到队列，则建立新的日志文件
                    if (ViewModel.TransferNoticeInfo != noticeInfo)
                    {
                        // Comparing with the current notice opens Explorer once per log file:
                        // later events with an empty queue produce the same text and skip this,
                        // while a new run has a new log name and so a new text.
                        ViewModel.TransferNoticeInfo = noticeInfo;
                        // Opens the working directory, where the log file is placed.
                        Process.Start("explorer.exe", Environment.CurrentDirectory);
                    }
                }
                else //如果不存在日志文件
                {
                    ViewModel.TransferNoticeInfo = "全部传输成功。";
                }
            }
            else//如果队列没有传完（传输中）
            {
                ViewModel.TransferNoticeInfo = log;
            }
        }

        /// <summary>
        /// 验证服务器输入及登录。
        /// </summary>
        private void InitLoginToken()
        {
            string userName = ViewModel.UserName;
            string loginPassword = ViewModel.LoginPassword;
            // The URL stored here stays in FgcFileHelper; the GlobalConfig upload and download
            // compute it again from the host name.
            FgcFileHelper.ServerUrl = FgcHttpHelper.GetServerUrl(ViewModel.ServerHostName);
            var resultString = FgcHttpHelper.GetLoginTokenRequest(FgcFileHelper.ServerUrl, userName, loginPassword);
            // The reply is split on commas: the first field is a status code, and an optional
            // second field is a platform flag, e.g. "200,True".
            var returnValues = resultString.Split(',');

            switch (returnValues[0])
            {
                case "200":
                    //根据账号密码生成当前数据上传的token
                    FgcFileHelper.LoginToken = BitConverter.ToString(FgcFileHelper.MD5Hash(Encoding.UTF8.GetBytes($"{userName},{loginPassword}")));
                    if (returnValues.Length == 2)
                    {
                        bool result;
                        // TryParse leaves result false for text such as "yes", so an unreadable
                        // flag sets IsWindows to false; a reply of just "200" leaves IsWindows
                        // unchanged.
                        bool.TryParse(returnValues[1], out result);
                        FgcFileHelper.IsWindows = result;
                    }
                    FgcFileHelper.UserName = userName;
                    // Returning skips the reset below, which only the failure cases reach.
                    return;
                case "401":
                case "404":
                    ShowMessageBox("用户名或密码错误。");
                    break;
                default:
                    ShowMessageBox("连接服务器失败。");
                    break;
            }

            // Callers test this empty token to stop after a failed login.
            FgcFileHelper.LoginToken = "";
            FgcFileHelper.UserName = "";
        }

        /// <summary>
        /// Checks run in order (local folder, server fields, destination) and stop at the first
        /// failure, so only one message is shown.
        /// </summary>
        private bool ValidateInput()
        {
            if (!Directory.Exists(ViewModel.UpLoadFilePath))
            {
                ShowMessageBox("要上传的本地文件夹不存在");
                return false;
            }

            if (!ValidateServerInput())
            {
                return false;
            }

            if (string.IsNullOrEmpty(ViewModel.DesFolderPath))
            {
                // A null destination becomes empty so the Contains checks below and the Trim in
                // OKButton_Click do not fail.
                ViewModel.DesFolderPath = "";
            }

            //不允许出现 ./ 和 ../
            if (ViewModel.DesFolderPath.Contains("./") || ViewModel.DesFolderPath.Contains(".\\") || ViewModel.DesFolderPath.Contains("..") || ViewModel.DesFolderPath.Contains(@"~"))
            {
                // The test is on substrings, so "a/../b" and "~/x" are refused, and so is a name
                // such as "v1..2".
                ShowMessageBox("附件目标文件夹含有非法字符，请勿使用特殊字符！");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Shared by all three actions and checks only for empty values; the host is trimmed by the
        /// view model, but a user name or password made of spaces passes.
        /// </summary>
        private bool ValidateServerInput()
        {
            if (string.IsNullOrEmpty(ViewModel.ServerHostName))
            {
                ShowMessageBox("服务器地址不能为空");
                return false;
            }

            if (string.IsNullOrEmpty(ViewModel.UserName))
            {
                ShowMessageBox("用户名不能为空");
                return false;
            }
            if (string.IsNullOrEmpty(ViewModel.LoginPassword))
            {
                ShowMessageBox("密码不能为空");
                return false;
            }

            return true;
        }

        private void ShowMessageBox(string text)
        {
            // Uses the Windows Forms message box with the fixed caption 提示.
            System.Windows.Forms.MessageBox.Show(text, "提示");
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // PasswordBox.Password cannot be data-bound, so each edit is copied into the view
            // model by hand.
            if (sender is PasswordBox pwdBox)
                ViewModel.LoginPassword = pwdBox.Password;
        }

        private void PasswordBox_Loaded(object sender, RoutedEventArgs e)
        {
            // Restores the stored password when the box loads, keeping box and view model in step.
            if (sender is PasswordBox pwdBox)
                pwdBox.Password = ViewModel.LoginPassword;
        }

        /// <summary>
        /// The server fields are checked before the file picker opens, but the login request is
        /// sent only after a file is chosen, so cancelling the picker contacts no server.
        /// </summary>
        private void UpLoadGloableConfig_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateServerInput())
            {//验证服务器输入
                return;
            }
            try
            {
                OpenFileDialog open = new OpenFileDialog();
                open.Filter = "GlobalConfig|*.xml";
                open.InitialDirectory = Environment.CurrentDirectory;
                if (open.ShowDialog() == true)
                {
                    InitLoginToken();
                    if (string.IsNullOrEmpty(FgcFileHelper.LoginToken))
                    {
                        return;
                    }

                    string filepath = open.FileName;//获取文件路径
                    string directoryPath = Path.GetDirectoryName(filepath);//获得起始根路径
                    string destPath = "/opt/ForguncySites/ForguncyServer";//最终目标地址

                    var model = new FgcFileModel
                    {
                        FileType = "File",                                  //类型是文件或者文件夹
                        FullName = filepath,                                //文件资源路径
                        FileGuid = Guid.NewGuid().ToString("N"),            //自动生成Guid
                        DesPath = "/opt/ForguncySites/ForguncyServer/GlobalConfig.xml",
                        DesRoot = destPath,                                 //文件传出最终目标地址
                        SourceRoot = directoryPath.Trim().TrimEnd('\\').TrimEnd('/'),                      //文件资源根路径
                        Status = "Ready",                                   //状态参数 传输中；传输成功；失败
                        Direction = "Left Rignt"                            //传输方向 Left Rignt
                    };

                    // The shared overwrite flag stays true after this, until OKButton_Click copies
                    // the checkbox value into it again.
                    FgcFileHelper.IsOverWriteFile = true;
                    // Uploaded directly rather than through TransferList, so no queue status text
                    // follows; only a "200" result produces a message.
                    var result = FgcHttpHelper.TransferUploadFiles(FgcHttpHelper.GetServerUrl(ViewModel.ServerHostName), model, ViewModel.UserName);

                    if (result == "200")
                    {
                        ShowMessageBox("上传成功！");
                    }
                }
            }
            catch (Exception exc)
            {
                ShowMessageBox(exc.Message);
            }
        }

        /// <summary>
        /// The model mirrors the upload: the source fields point at the server path and the
        /// destination fields at the current directory.
        /// </summary>
        private void DownLoadGloableConfig_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateServerInput())
            {//验证服务器输入
                return;
            }

            try
            {
                InitLoginToken();
                if (string.IsNullOrEmpty(FgcFileHelper.LoginToken))
                {
                    return;
                }

                string serverUrl = FgcHttpHelper.GetServerUrl(ViewModel.ServerHostName);

                var fileModel = new FgcFileModel();
                fileModel.FileGuid = Guid.NewGuid().ToString("N");//Guid唯一区分
                fileModel.DesPath = Environment.CurrentDirectory + "\\GlobalConfig.xml";//绝对路径
                fileModel.DesRoot = Environment.CurrentDirectory;//将文件传出的地址
                fileModel.FileType = "File";//专文件还是文件夹
                fileModel.SourceRoot = "/opt/ForguncySites/ForguncyServer";
                fileModel.FullName = "/opt/ForguncySites/ForguncyServer/GlobalConfig.xml";//相对路径   linux下受保护的文件
                fileModel.Status = "Ready";
                // Direction is reversed compared with the upload models.
                fileModel.Direction = "Rignt Left";

                var result = FgcHttpHelper.DownloadFile(serverUrl, fileModel, ViewModel.UserName);
                if (result == "200")
                {
                    ShowMessageBox("下载成功！");
                    // Opens the working directory, where GlobalConfig.xml has just been written.
                    Process.Start("explorer.exe", Environment.CurrentDirectory);
                }
            }
            catch (Exception exc)
            {
                ShowMessageBox(exc.Message);
            }
        }

        private void UpLoadPathTextBox_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            // The browser starts in the working directory; cancelling leaves UpLoadFilePath
            // unchanged.
            dialog.SelectedPath = Environment.CurrentDirectory;
            if(dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                ViewModel.UpLoadFilePath = dialog.SelectedPath;
            }
        }
    }
}
