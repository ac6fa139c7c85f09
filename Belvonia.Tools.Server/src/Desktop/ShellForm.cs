/*
 * Shows the local web interface in a maximized WebView2 window with a dark DWM frame. The
 * constructor stores the address, feed and token and hooks Load, and OnHandleCreated colors the
 * frame. OnLoad configures the browser, injects a script that stamps the token on API requests,
 * and navigates, then starts the update offer when a feed exists. Any load failure shows a message
 * and closes the window.
 */
using System.Net.Http;
using System.Runtime.InteropServices;

using Microsoft.Extensions.Configuration;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

#pragma warning disable SYSLIB1054
namespace Belvonia.Tools.Server.Desktop;

internal sealed class ShellForm : Form
{
	private const int DwmwaUseImmersiveDarkMode = 20;
	private const int DwmwaUseImmersiveDarkModeBefore20H1 = 19;
	private const int DwmwaBorderColor = 34;
	private const int DwmwaCaptionColor = 35;
	private const int DwmwaTextColor = 36;
	/// <summary>
	/// These are COLORREF values, laid out as 0x00BBGGRR.
	/// </summary>
	private const int Caption = 0x000F_0C0B;
	private const int CaptionText = 0x00F5_F3F2;
	private const int Frame = 0x0038_2E2A;

	private readonly WebView2 _view = new() { Dock = DockStyle.Fill };
	private readonly string _url;
	private readonly string? _feed;
	private readonly string _gate;

	public ShellForm(string title, string url, string? feed, string iconPath, string gate)
	{
		_url = url;
		// A whitespace feed becomes null, which OnLoad reads as no update check.
		_feed = string.IsNullOrWhiteSpace(feed) ? null : feed;
		_gate = gate;
		Text = title;
		StartPosition = FormStartPosition.CenterScreen;
		Size = new Size(1440, 900);
		MinimumSize = new Size(1100, 720);
		WindowState = FormWindowState.Maximized;
		BackColor = Color.FromArgb(5, 5, 6);
		Font = new Font("Segoe UI", 9f);
		Controls.Add(_view);
		var icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
		// The executable's icon wins, and iconPath is used only when none is found and the file
		// exists.
		if (icon != null)
			Icon = icon;
		else if (File.Exists(iconPath))
			using (var bitmap = new Bitmap(iconPath)) Icon = Icon.FromHandle(bitmap.GetHicon());
		Load += OnLoad;
	}

	protected override void OnHandleCreated(EventArgs e)
	{
		base.OnHandleCreated(e);
		// This runs on every handle creation, so a rebuilt handle stays dark. Return codes are
		// ignored, so a build that rejects one dark mode id still takes the other.
		int enabled = 1;
		DwmSetWindowAttribute(Handle, DwmwaUseImmersiveDarkModeBefore20H1, ref enabled, sizeof(int));
		DwmSetWindowAttribute(Handle, DwmwaUseImmersiveDarkMode, ref enabled, sizeof(int));
		int caption = Caption;
		int captionText = CaptionText;
		int frame = Frame;
		DwmSetWindowAttribute(Handle, DwmwaCaptionColor, ref caption, sizeof(int));
		DwmSetWindowAttribute(Handle, DwmwaTextColor, ref captionText, sizeof(int));
		DwmSetWindowAttribute(Handle, DwmwaBorderColor, ref frame, sizeof(int));
	}

	[DllImport("dwmapi.dll")]
	private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

	private async void OnLoad(object? sender, EventArgs e)
	{
		try
		{
			string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belvonia Tools", "WebView2");
			Directory.CreateDirectory(folder);
			var options = new CoreWebView2EnvironmentOptions(GraphicsChoice.BrowserArguments(null));
			CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, folder, options);
			await _view.EnsureCoreWebView2Async(environment);
			CoreWebView2Settings s = _view.CoreWebView2.Settings;
			s.IsStatusBarEnabled = false;
			s.AreBrowserAcceleratorKeysEnabled = false;
			s.AreDefaultContextMenusEnabled = false;
			s.AreDevToolsEnabled = false;
			s.IsZoomControlEnabled = false;
			s.IsSwipeNavigationEnabled = false;
			s.IsPinchZoomEnabled = false;
			s.IsGeneralAutofillEnabled = false;
			s.IsPasswordAutosaveEnabled = false;
			string origin = new Uri(_url).GetLeftPart(UriPartial.Authority);
			// A failed profile grant is ignored, and the handler below still allows each
			// ClipboardRead request, whatever its origin.
			try { await _view.CoreWebView2.Profile.SetPermissionStateAsync(CoreWebView2PermissionKind.ClipboardRead, origin, CoreWebView2PermissionState.Allow); }
			catch { }
			_view.CoreWebView2.PermissionRequested += (_, args) =>
			{
				if (args.PermissionKind == CoreWebView2PermissionKind.ClipboardRead)
					args.State = CoreWebView2PermissionState.Allow;
			};
			_view.CoreWebView2.DocumentTitleChanged += (_, _) => Text = "Belvonia Tools";
			// Popups with a real address are marked handled and never open, while empty and
			// about:blank ones keep default handling.
			_view.CoreWebView2.NewWindowRequested += (_, args) =>
			{
				string url = args.Uri ?? "";
				if (string.IsNullOrEmpty(url) || url.StartsWith("about:blank", StringComparison.OrdinalIgnoreCase))
					return;
				args.Handled = true;
			};
			// Serializing gives a quoted, escaped JavaScript string literal.
			string gateLiteral = System.Text.Json.JsonSerializer.Serialize(_gate);
			string originLiteral = System.Text.Json.JsonSerializer.Serialize(origin);
			// Only URLs on the app's origin containing /api/, fetched from a page on that origin,
			// get a copied init with the gate header and no-store caching. Their errors are retried
			// only when the message matches the network-drop pattern, after 300, 600, then 1200 ms,
			// so a fourth failure reaches the caller, and other errors rethrow at once.
			await _view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync($$"""
(()=>{const t={{gateLiteral}};const o=new URL({{originLiteral}}).origin;const f=window.fetch;const drop=/Failed to fetch|NetworkError|Load failed|network connection was lost/i;window.fetch=function(i,n){const u=typeof i==='string'?i:(i&&i.url)||'';let api=false;try{api=location.origin===o&&new URL(u,location.href).origin===o&&u.indexOf('/api/')>=0;}catch(x){}const go=(init)=>{if(api){init=Object.assign({},init||{});const h=new Headers(init.headers||{});h.set('X-Belvonia-Gate',t);init.headers=h;init.cache='no-store';}return f.call(this,i,init);};if(!api)return go(n);let p=go(n),d=300;const again=(e)=>{const m=String(e&&e.message||e);if(!drop.test(m))throw e;return new Promise(r=>setTimeout(r,d)).then(()=>{d*=2;return go(n);});};return p.catch(again).catch(again).catch(again);};})();
""");
			_view.DefaultBackgroundColor = Color.FromArgb(5, 5, 6);
			_view.Source = new Uri(_url);
			// The task is discarded, so loading does not wait for the update offer.
			if (_feed != null)
				_ = UpdateCheck.OfferAsync(this, _feed);
		}
		catch (WebView2RuntimeNotFoundException)
		{
			MessageBox.Show(this, "Belvonia Tools needs the Microsoft Edge WebView2 Runtime.\nInstall it, then open the app again.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			Close();
		}
		catch (Exception ex)
		{
			MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			Close();
		}
	}
}
