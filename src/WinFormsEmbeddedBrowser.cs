using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using IdentityModel.OidcClient.Browser;

namespace BCSyncUnlock
{
	// The sign-in window: a WebBrowser that opens the start URL and hands back the URL
	// that reaches the end URL; closing the window cancels the sign-in.
	public class WinFormsEmbeddedBrowser : IBrowser
	{
		readonly string title;
		readonly int width;
		readonly int height;

		public WinFormsEmbeddedBrowser(string title, int width, int height)
		{
			this.title = title;
			this.width = width;
			this.height = height;
		}

		public Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default(CancellationToken))
		{
			var tcs = new TaskCompletionSource<BrowserResult>();
			var form = new Form { Text = title, Width = width, Height = height };
			var browser = new WebBrowser { Dock = DockStyle.Fill };

			browser.Navigating += (s, e) => {
				if (e.Url.AbsoluteUri.StartsWith(options.EndUrl, StringComparison.OrdinalIgnoreCase)) {
					e.Cancel = true;
					tcs.TrySetResult(new BrowserResult { ResultType = BrowserResultType.Success, Response = e.Url.AbsoluteUri });
					form.Close();
				}
			};
			form.FormClosed += (s, e) => tcs.TrySetResult(new BrowserResult { ResultType = BrowserResultType.UserCancel });

			form.Controls.Add(browser);
			form.Show();
			browser.Navigate(options.StartUrl);
			return tcs.Task;
		}
	}
}
