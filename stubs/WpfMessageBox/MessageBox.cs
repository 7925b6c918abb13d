// Stand-in for WPF's MessageBox (PresentationFramework), which does not exist under Mono: only the
// members that sybeTro calls. No window opens; the caption and text go to standard error.
namespace System.Windows
{
    public enum MessageBoxButton
    {
        OK,
    }

    public enum MessageBoxImage
    {
        Error,
    }

    public static class MessageBox
    {
        public static void Show(string messageBoxText)
        {
            Console.Error.WriteLine(messageBoxText);
        }

        public static void Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            Console.Error.WriteLine(caption + ": " + messageBoxText);
        }
    }
}
