/*
 * Minimal INotifyPropertyChanged base that raises PropertyChanged with the given name and does
 * nothing when no handler is attached; EditorBrowsable hides its members from IntelliSense.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ForguncyFileTransferTool
{
    [EditorBrowsable(EditorBrowsableState.Never)] 
    public class PropertyChangedObjectBase : INotifyPropertyChanged
    {
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
