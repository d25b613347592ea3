namespace ForguncyDataTransfer
{
    /// <summary>
    /// 一个待传输的文件或文件夹。
    /// </summary>
    public class FgcFileModel
    {
        /// <summary>
        /// Transfer compares this with "File Folder" exactly. Any other value is uploaded as a
        /// single file.
        /// </summary>
        public string FileType { get; set; }        //"File" 或 "File Folder"
        public string FullName { get; set; }        //文件资源路径
        public string FileGuid { get; set; }
        public string DesPath { get; set; }         //目标路径
        public string DesRoot { get; set; }         //目标根路径
        public string SourceRoot { get; set; }      //文件资源根路径
        public string Status { get; set; }          //Ready；传输中；传输成功；失败
        public string Direction { get; set; }       //传输方向 "Left Rignt" 上传，"Rignt Left" 下载
    }
}
