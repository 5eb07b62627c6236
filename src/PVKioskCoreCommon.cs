using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using System.IO;


namespace pvkioskcore
{
    /**
     *  PVKioskCore共通モジュールクラス
     */
    static class PVKioskCoreCommon
    {
        /// <summary>
        /// WebView2を初期化
        /// </summary>
        /// <param name="webView">WebView2コントロール</param>
        /// <returns>Task</returns>
        public static async Task TriggerInitializeWebView2(Microsoft.Web.WebView2.Wpf.WebView2 webView)
        {
            // ユーザーフォルダ下にランタイム展開先フォルダを作成
            string userDataFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ralleria\\PVKiosk\\WebView2\\Microsoft.WebView2.FixedVersionRuntime.126.0.2592.113.x64");

            // WebView2環境生成
            var environment = await CoreWebView2Environment.CreateAsync(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Microsoft.WebView2.FixedVersionRuntime.126.0.2592.113.x64"), userDataFolder);

            // WebView2コントロール初期化
            await webView.EnsureCoreWebView2Async(environment);
        }
    }
}
