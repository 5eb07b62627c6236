using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using pvkioskcore;

namespace pvkioskcore
{
    /// <summary>
    /// PVWebViewerDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class PVWebViewerDialog : Window
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="owner">オーナーウィンドウ</param>
        /// <param name="address">アドレス</param>
        /// <param name="fullscreenState">フルスクリーンフラグ</param>
        public PVWebViewerDialog(Window owner, string address, bool fullscreenState)
        {
            InitializeComponent();

            this.Owner = owner;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // Failures inside the initialization are shown by its continuation; only the
            // synchronous start of the call and a malformed address land in this catch.
            try
            {

                // 本インスタンス生成時にWebView2の初期化実行
                var initializeTask = PVKioskCoreCommon.TriggerInitializeWebView2(webView);

                // 詳細パスのアドレス設定は、初期化の完了後に実施する
                // (先に設定すると既定の環境で初期化されてしまうため)
                var uri = new System.Uri(address);
                initializeTask.ContinueWith(task =>
                {
                    if (!task.IsFaulted)
                    {
                        webView.Source = uri;
                    }
                    // 既に閉じられている場合はエラーを表示しない
                    else if (IsVisible)
                    {
                        new ErrorDialog(this, Properties.Resources.ERROR_UNEXPECTED).ShowDialog();
                        Close();
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
            catch (Exception)
            {
                // The error dialog is modal, so it blocks until dismissed. The window is not shown
                // yet, so it closes once it has loaded, after the caller has shown it.
                new ErrorDialog(this, Properties.Resources.ERROR_UNEXPECTED).ShowDialog();
                Loaded += (s, e) => Close();
            }

            // フルスクリーン状態の場合
            if (fullscreenState == true)
            {
                // Style and state are applied after the first render, so the window is first shown
                // centered on its owner and only then maximized.
                ContentRendered += (s, e) => StartupProcess(WindowStyle.None);
            }
            // フルスクリーン状態でない場合
            else
            {
                ContentRendered += (s, e) => StartupProcess(WindowStyle.SingleBorderWindow);
            }

            // プログレスバーの初期化
            progressBar.IsIndeterminate = true;
            // The browser stays hidden behind the indeterminate progress bar until a navigation
            // succeeds.
            webView.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// 起動処理
        /// </summary>
        /// <param name="style">ウィンドウスタイル</param>
        private void StartupProcess(WindowStyle style)
        {
            WindowStyle = style;

            // Both modes maximize; full screen differs only in removing the border and title bar.
            WindowState = WindowState.Maximized;
            ResizeMode = ResizeMode.NoResize;
        }

        /// <summary>
        /// 閉じるボタンのクリックイベント
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">e</param>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // WebView2の破棄
            webView.Dispose();

            Close();
        }

        /// <summary>
        /// 閉じるボタンのエンターイベント
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">e</param>
        private void CloseButton_MouseEnter(object sender, MouseEventArgs e)
        {
            closeButton.Content = FindResource("closeBlackIcon");
        }

        /// <summary>
        /// 閉じるボタンのリーブイベント
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">e</param>
        private void CloseButton_MouseLeave(object sender, MouseEventArgs e)
        {
            closeButton.Content = FindResource("closeIcon");
        }

        /// <summary>
        /// WebView2ナビゲーション完了
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">e</param>
        private void WebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                // Any later successful navigation also reaches this branch and keeps the browser
                // visible.
                webView.Visibility = Visibility.Visible;
                progressBarUnit.Visibility = Visibility.Hidden;
            }
            else
            {
                // A failed navigation, including a later one inside the page, shows the error and
                // closes the whole dialog.
                new ErrorDialog(this, Properties.Resources.ERROR_UNEXPECTED).ShowDialog();
                Close();
            }
        }

        /// <summary>
        /// The CoreWebView2 settings exist only once initialization has completed, so they are set
        /// here rather than in the constructor.
        /// </summary>
        private void WebView_CoreWebView2InitializationCompleted(object? sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            // 初期化失敗時はCoreWebView2が存在しない (エラーは初期化タスク側で表示する)
            if (!e.IsSuccess)
            {
                return;
            }
            // ズームコントロールを無効化
            webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
            // デフォルトのコンテキストメニューを無効化
            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        }

        /// <summary>
        /// キー押下イベント
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">e</param>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // エスケープキー押下時はウィンドウを閉じる
            if (e.Key.Equals(Key.Escape))
            {
                // Escape closes without the explicit browser disposal done by the close button.
                Close();
            }
        }
    }
}
