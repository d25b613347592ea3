/*
 * Holds the dialog's form state and status text, and raises PropertyChanged through
 * PropertyChangedObjectBase so WPF bindings refresh. The host name and destination folder are
 * trimmed as they are set, and most setters skip the event when the value has not changed. The
 * code-behind reads these properties and writes TransferNoticeInfo back as progress text.
 */
using System.Runtime.CompilerServices;

namespace ForguncyFileTransferTool
{
    public class DeploySettingDialogViewModel : PropertyChangedObjectBase
    {
        /// <summary>
        /// Starts null, which ValidateInput reports as a missing local folder because
        /// Directory.Exists returns false for null.
        /// </summary>
        private string _uploadFilePath = null;
        /// <summary>
        /// Null until something is entered; ValidateInput turns null into an empty string.
        /// </summary>
        private string _desFolderPath = null;
        private string _serverHostName = null;
        private string _userName = "";
        private string _transferNoticeInfo = "";
        private bool _isOverWriteFile;
        private string _loginPassWord = "";

        public DeploySettingDialogViewModel()
        {
        }

        public string UpLoadFilePath
        {
            get
            {
                return _uploadFilePath;
            }
            set
            {
                _uploadFilePath = value;
                // Unlike the other setters, this one raises the event even when the value is
                // unchanged.
                OnPropertyChanged(nameof(UpLoadFilePath));
            }
        }

        public string DesFolderPath
        {
            get
            {
                return _desFolderPath;
            }
            set
            {
                // "  a/b  " is stored as "a/b", and the comparison uses the trimmed value, so
                // adding spaces alone raises no event.
                string val = value?.Trim();
                if (_desFolderPath != val)
                {
                    _desFolderPath = val;
                    OnPropertyChanged(nameof(DesFolderPath));
                }
            }
        }

        public string ServerHostName
        {
            get
            {
                return _serverHostName;
            }
            set
            {
                // A host made only of spaces becomes empty here and then fails
                // ValidateServerInput.
                string val = value?.Trim();
                if (_serverHostName != val)
                {
                    _serverHostName = val;
                    OnPropertyChanged(nameof(ServerHostName));
                }
            }
        }

        public string UserName
        {
            get
            {
                return _userName;
            }
            set
            {
                if (_userName != value)
                {
                    _userName = value;
                    OnPropertyChanged();
                }
            }
        }

        public string TransferNoticeInfo
        {
            get
            {
                return _transferNoticeInfo;
            }
            set
            {
                if (_transferNoticeInfo != value)
                {
                    _transferNoticeInfo = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsOverWriteFile
        {
            get
            {
                return _isOverWriteFile;
            }
            set
            {
                if (_isOverWriteFile != value)
                {
                    _isOverWriteFile = value;
                    OnPropertyChanged();
                }
            }
        }

        public string LoginPassword
        {
            get
            {
                // Filled by the PasswordBox handlers in the code-behind rather than by a binding.
                return _loginPassWord;
            }
            set
            {
                if (_loginPassWord != value)
                {
                    _loginPassWord = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Only forwards to the base; its CallerMemberName lets the setters above call it with no
        /// argument and still pass their own property name.
        /// </summary>
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
        }
    }
}
