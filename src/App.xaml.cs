using System.Windows;

namespace pvkioskcore
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        //*************************************************************************
        protected override void OnStartup(StartupEventArgs e)
        {
            // In order to avoid WebView2.Core having a dependency
            // on the web browser installed on the machine,
            // use the FixedVersionRuntime in a 
            // subfolder of the application.
            base.OnStartup(e);
            // The runtime folder is resolved from the assembly's own folder, not the process
            // working directory, so it is found however the app is launched.
            string strPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            strPath = System.IO.Path.GetDirectoryName(strPath);

            // The WebView2 runtime is in the
            // FixedVersionRuntime subdirectory of the 
            // current directory.
            string strWebView2Folder = System.IO.Path.Combine(strPath, webView2Folder);

            // Specify the path for the WebView2 Runtime that will
            // be used by the instances of the control. If left as 
            // null (the default), then the path is not overwritten,
            // which means it will use the path specified in the
            // registry HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\EdgeUpdate\ClientState\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}
            // if installed.
            Microsoft.Web.WebView2.Wpf.CoreWebView2CreationProperties prop = 
                ((Microsoft.Web.WebView2.Wpf.CoreWebView2CreationProperties)System.Windows.Application.Current.Resources["FixedWebView2CreationProperties"]);
            // This must be set before any WebView2 control that uses this shared resource creates
            // its environment; a later change does not affect an environment already created.
            prop.BrowserExecutableFolder = strWebView2Folder;
        }

        /// <summary>
        /// Must match the bundled runtime folder name exactly; a new bundled runtime needs this
        /// name changed with it.
        /// </summary>
        const string webView2Folder = @"Microsoft.WebView2.FixedVersionRuntime.126.0.2592.113.x64";        
    }
}
