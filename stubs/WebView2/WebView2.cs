// Stand-in for the WebView2 control (the Edge renderer), which needs WebView2Loader.dll and does not
// run under Mono. It holds only the members that the agent calls: a page given to NavigateToString
// is kept as it is, and PrintAsync hands it to CUPS with `lp` on the chosen printer, copies and page
// size, where CUPS prints it as text. It renders nothing.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public Task EnsureCoreWebView2Async()
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2();
            return Task.FromResult(0);
        }

        public void NavigateToString(string htmlContent)
        {
            CoreWebView2.Html = htmlContent;
            // NavigationCompleted fires synchronously inside this call, always with success and
            // without rendering anything; the real WebView2 raises it later, once the page has
            // loaded.
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true));
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PrintMediaSize { Default, Custom }

    public enum CoreWebView2PrintStatus { Succeeded, PrinterUnavailable, OtherError }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) { IsSuccess = isSuccess; }

        public bool IsSuccess { get; }
    }

    public class CoreWebView2Environment
    {
        public CoreWebView2PrintSettings CreatePrintSettings() { return new CoreWebView2PrintSettings(); }
    }

    /// <summary>
    /// Every setting here starts at zero or false, unlike WebView2, whose print settings start at
    /// one copy on an 8.5 by 11 inch page.
    /// </summary>
    public class CoreWebView2PrintSettings
    {
        public string PrinterName { get; set; }
        public int Copies { get; set; }
        public bool ShouldPrintBackgrounds { get; set; }
        public bool ShouldPrintHeaderAndFooter { get; set; }
        public CoreWebView2PrintMediaSize MediaSize { get; set; }
        public double MarginTop { get; set; }
        public double MarginBottom { get; set; }
        public double MarginLeft { get; set; }
        public double MarginRight { get; set; }
        public double PageWidth { get; set; }
        public double PageHeight { get; set; }
    }

    public class CoreWebView2
    {
        internal string Html = "";

        public CoreWebView2Environment Environment { get; } = new CoreWebView2Environment();

        public Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings printSettings)
        {
            string html = Html;
            return Task.Run(delegate
            {
                // Only printer name, copies and page size reach lp; margins, backgrounds, header
                // and footer and MediaSize are ignored, unlike WebView2.
                ProcessStartInfo start = new ProcessStartInfo("lp", string.Format(CultureInfo.InvariantCulture,
                    "-d \"{0}\" -n {1} -o media=Custom.{2}x{3}in", printSettings.PrinterName.Replace("\"", ""), printSettings.Copies, printSettings.PageWidth, printSettings.PageHeight))
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true
                };
                try
                {
                    using (Process lp = Process.Start(start))
                    {
                        lp.StandardInput.Write(html);
                        lp.StandardInput.Close();
                        lp.WaitForExit();
                        return lp.ExitCode == 0 ? CoreWebView2PrintStatus.Succeeded : CoreWebView2PrintStatus.PrinterUnavailable;
                    }
                }
                catch (System.ComponentModel.Win32Exception) { return CoreWebView2PrintStatus.OtherError; }
            });
        }
    }
}
