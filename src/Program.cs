using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace QuataLix;

// The start of the program, as WinUI's XAML compiler would generate it from App.xaml
// (DISABLE_XAML_GENERATED_MAIN is set: that generated Main does not exist where the compiler cannot run).
public static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(p =>
        {
            var context = new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
            SynchronizationContext.SetSynchronizationContext(context);
            _ = new App();
        });
    }
}
