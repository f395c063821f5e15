/*
 * Runs a device-code sign-in dialog. On load it requests a code, shows it, opens the verification
 * page in the default browser, then waits for the login to finish and reports progress in the
 * status text. One cancellation source links the steps: closing the window or pressing Cancel
 * cancels the pending requests, and the _closed flag keeps late continuations from touching the
 * UI. On success Account is set and DialogResult becomes true; on failure the error is shown and
 * the window stays open.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media;
using MCLauncher.Core;

namespace MCLauncher;

public partial class MicrosoftLoginWindow : Window
{
    public MsaAccount? Account { get; private set; }

    private readonly CancellationTokenSource _cts = new();
    private bool _closed;
    /// <summary>
    /// The default page until the device-code response supplies its own URI, e.g. if the open
    /// button is clicked before the request completes.
    /// </summary>
    private string _verificationUri = "https://www.microsoft.com/link";

    public MicrosoftLoginWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        // Cancelling on close makes the awaits in OnLoaded throw OperationCanceledException, which
        // is swallowed there.
        Closed += (_, _) => { _closed = true; _cts.Cancel(); };
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var deviceCode = await MicrosoftAuth.RequestDeviceCodeAsync(_cts.Token);
            // The window may have closed during the await; returning here avoids updating a closed
            // dialog.
            if (_closed) return;

            TxtCode.Text = deviceCode.UserCode;
            _verificationUri = deviceCode.VerificationUri;
            OpenBrowser();
            TxtStatus.Text = "已在浏览器中打开登录页，请输入上面的代码并完成微软账号登录…";

            // A Progress created on the UI thread posts its callbacks back to that thread, so the
            // text can be set directly.
            var progress = new Progress<string>(message =>
            {
                if (!_closed) TxtStatus.Text = message;
            });

            Account = await MicrosoftAuth.WaitForLoginAsync(deviceCode, progress, _cts.Token);
            if (_closed) return;

            AuthProgress.Visibility = Visibility.Collapsed;
            TxtStatus.Text = "登录成功：" + (Account?.Name ?? "未知用户");
            // Setting DialogResult closes the dialog, which raises Closed and cancels _cts.
            DialogResult = true;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors that arrive after the window has closed are ignored; otherwise the cancel
            // button is relabelled as a close button.
            if (_closed) return;
            AuthProgress.Visibility = Visibility.Collapsed;
            TxtStatus.Text = ex.Message;
            TxtStatus.Foreground = System.Windows.Media.Brushes.Crimson;
            BtnCancel.Content = "关闭";
        }
    }

    private void OnCopyCode(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Windows.Clipboard.SetText(TxtCode.Text);
            TxtHint.Text = "已复制";
            // Clears the hint after 1.5 seconds without blocking the click handler.
            Dispatcher.InvokeAsync(async () =>
            {
                await Task.Delay(1500);
                if (!_closed) TxtHint.Text = "";
            });
        }
        catch
        {
            TxtHint.Text = "复制失败，请手动输入";
        }
    }

    private void OnOpenBrowser(object sender, RoutedEventArgs e) => OpenBrowser();

    private void OpenBrowser()
    {
        try
        {
            // UseShellExecute lets the system open the URI in the default browser; failures are
            // ignored because the code can still be typed by hand.
            Process.Start(new ProcessStartInfo(_verificationUri) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // Cancelling first stops the pending requests before DialogResult closes the window.
        _cts.Cancel();
        DialogResult = false;
    }
}
