// Stand-in for WPF's MessageBox, which Mono lacks: put beside Assistant.exe only, it prints the
// caption and the text to the console. Show returns MessageBoxResult, as the compiled call expects.
using System;

namespace System.Windows
{
    public enum MessageBoxButton { OK }

    public enum MessageBoxImage { Information = 64 }

    public enum MessageBoxResult { OK = 1 }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            Console.WriteLine($"{caption}: {messageBoxText}");
            return MessageBoxResult.OK;
        }
    }
}
