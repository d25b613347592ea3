/*
 * Loads the window icon from the file forguncy_CN.ico through a relative URI.
 */
using System;
using System.Windows.Media.Imaging;

namespace ForguncyFileTransferTool
{
    public class IconHelper
    {
        public static BitmapFrame GetForguncyServerIcon()
        {
            return BitmapFrame.Create(new Uri(@"forguncy_CN.ico", UriKind.Relative));
        }
    }
}
