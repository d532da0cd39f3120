/*
 * Installs the app by copying embedded resources into a fresh temp folder, checking the package's
 * SHA-256 digest against a fixed value, and running an embedded PowerShell script that performs
 * the Windows installation. Main either installs at once when "/silent" is passed, or picks a
 * language and then shows a five-page wizard form. The wizard runs the install on a worker thread
 * and turns "PROGRESS|percent|message" lines from the script's output into progress bar updates on
 * the UI thread. All visible text goes through SetupLanguage.Text, so its static Thai flag must be
 * set before any form is built.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class SetupProgram
{
	internal const string PackageHash = "6CCDC9DEE3F65628803222998F575048D1BE696805EC93458D7FA65A2B3E249F";
	/// <summary>
	/// Per-user failure log; only Main's catch block writes to it, appending the exception text.
	/// </summary>
	internal static readonly string Log = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
		"CastScreen", "Setup.log");

	[STAThread]
	private static int Main(string[] args)
	{
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		try
		{
			// Silent mode skips the language choice, so Thai stays false and any message is
			// English; the desktop shortcut and startup options are both turned on.
			if (Array.IndexOf(args, "/silent") >= 0)
			{
				Install(true, true);
				return 0;
			}
			// Choose returns false when the language dialog ends without OK; that exits with code
			// 0 as a normal cancel.
			if (!SetupLanguage.Choose(args)) return 0;
			Application.Run(new Wizard(args));
			return 0;
		}
		catch (Exception ex)
		{
			// The log folder may not exist on a first run; CreateDirectory does nothing when it
			// already does. Exit code 1 reports failure, and silent mode shows no message box.
			Directory.CreateDirectory(Path.GetDirectoryName(Log));
			File.AppendAllText(Log, ex.ToString());
			if (Array.IndexOf(args, "/silent") < 0)
				MessageBox.Show(ex.Message, SetupLanguage.Text("CastScreen Setup",
					"ตัวติดตั้ง CastScreen"));
			return 1;
		}
	}

	/// <summary>
	/// The same string is both the manifest resource name and the output file name, so each
	/// resource must be embedded under exactly that logical name.
	/// </summary>
	private static void Extract(string name, string folder)
	{
		using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
		{
			if (stream == null)
				throw new Exception(SetupLanguage.Text(
					"Installer resource missing: ",
					"ไม่พบไฟล์ในตัวติดตั้ง: ") + name);
			using (FileStream target = File.Create(Path.Combine(folder, name)))
				stream.CopyTo(target);
		}
	}

	/// <summary>
	/// progress receives a percentage from 0 to 100 and an English message, and is called on the
	/// thread running Install and also on a background reader task, so UI callers must marshal.
	/// Throws on a missing resource, a digest mismatch or a nonzero script exit code; the finally
	/// block removes the temp folder in every case.
	/// </summary>
	internal static void Install(bool desktop, bool startup, Action<int, string> progress = null)
	{
		// A no-op delegate saves a null check at each report.
		if (progress == null) progress = delegate { };
		string tempRoot = Path.GetFullPath(Path.GetTempPath());
		// The GUID suffix ("N" format, 32 hex digits without dashes) gives each run its own
		// folder, so concurrent or leftover runs do not collide.
		string folder = Path.Combine(tempRoot, "CastScreen-Setup-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(folder);
		try
		{
			progress(0, "Extracting installation files...");
			foreach (string name in new[] { "CastScreen.msix", "CastScreen.cer",
				"Install-CastScreen.ps1", "Trust-Certificate.ps1" })
				Extract(name, folder);
			// The digest is taken from the extracted file, so the file handed to the script is the
			// one that was checked; the stream closes before the script starts.
			using (FileStream package = File.OpenRead(Path.Combine(folder, "CastScreen.msix")))
			using (SHA256 sha = SHA256.Create())
			{
				// BitConverter yields pairs like "AB-CD" in uppercase; removing the dashes leaves
				// 64 hex characters to match PackageHash.
				string hash = BitConverter.ToString(sha.ComputeHash(package)).Replace("-", "");
				if (hash != PackageHash)
					throw new Exception(SetupLanguage.Text(
						"The installer package is damaged. Please download it again.",
						"ไฟล์ติดตั้งเสียหาย กรุณาดาวน์โหลดใหม่"));
			}
			progress(15, "Preparing Windows installation...");
			// Full path to Windows PowerShell in the system folder, so another powershell.exe
			// earlier on PATH is not picked up.
			ProcessStartInfo info = new ProcessStartInfo(Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.System),
				"WindowsPowerShell", "v1.0", "powershell.exe"));
			// The script path is quoted because temp paths can contain spaces. Example: desktop
			// true and startup false give "-Desktop 1 -Startup 0".
			info.Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \""
				+ Path.Combine(folder, "Install-CastScreen.ps1") + "\" -Desktop "
				+ (desktop ? "1" : "0") + " -Startup " + (startup ? "1" : "0");
			// UseShellExecute must be false for output redirection and for the environment change
			// below to apply.
			info.UseShellExecute = false;
			info.CreateNoWindow = true;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			// Replaces the inherited module path with only the two Windows PowerShell module
			// folders, so modules listed in the parent's environment are not loaded.
			info.EnvironmentVariables["PSModulePath"] = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.System),
				"WindowsPowerShell", "v1.0", "Modules") + ";" + Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
				"WindowsPowerShell", "Modules");
			// The progress messages are later matched by exact string, so decoding must agree with
			// the UTF-8 the script is expected to write.
			info.StandardOutputEncoding = Encoding.UTF8;
			info.StandardErrorEncoding = Encoding.UTF8;
			using (Process process = Process.Start(info))
			{
				// Stdout is read line by line on its own task while stderr drains through
				// ReadToEndAsync; reading both at once keeps either pipe from filling and stalling
				// the script before WaitForExit returns.
				Task<string> output = Task.Run(delegate
				{
					StringBuilder captured = new StringBuilder();
					string line;
					while ((line = process.StandardOutput.ReadLine()) != null)
					{
						captured.AppendLine(line);
						// Split with a limit of 3 keeps any further '|' inside the message.
						// Example: "PROGRESS|150|Done" reports 100, and a non-numeric percent is
						// skipped; every line is still kept in captured for the error text.
						if (line.StartsWith("PROGRESS|", StringComparison.Ordinal))
						{
							string[] parts = line.Split(new[] { '|' }, 3);
							int value;
							if (parts.Length == 3 && int.TryParse(parts[1], out value))
								progress(Math.Max(0, Math.Min(100, value)), parts[2]);
						}
					}
					return captured.ToString();
				});
				Task<string> error = process.StandardError.ReadToEndAsync();
				process.WaitForExit();
				// Waiting on both readers ensures Result holds the complete output, not just what
				// had been read when the process ended.
				Task.WaitAll(output, error);
				// The failure message carries the log path plus the whole stdout and stderr text.
				if (process.ExitCode != 0)
					throw new Exception(SetupLanguage.Text(
						"Installation failed. See the log at:\n",
						"ติดตั้งไม่สำเร็จ กรุณาดูรายละเอียดที่\n") + Log +
						"\n\n" + output.Result + error.Result);
			}
		}
		finally
		{
			// The recursive delete runs only when the resolved path lies under the temp root and
			// its last segment has the setup prefix; any delete error is swallowed so cleanup
			// never replaces the install's result or exception.
			string source = Path.GetFullPath(folder);
			string sourceName = Path.GetFileName(source);
			// TrimEnd followed by one separator gives the same prefix whether or not GetTempPath
			// ended with a separator.
			if (source.StartsWith(tempRoot.TrimEnd(Path.DirectorySeparatorChar) +
				Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
				sourceName.StartsWith("CastScreen-Setup-", StringComparison.Ordinal) &&
				Directory.Exists(source))
				try { Directory.Delete(source, true); } catch { }
		}
	}

	/// <summary>
	/// Image.FromStream needs its stream kept open, so the image is copied into a new Bitmap before
	/// the stream and source are disposed.
	/// </summary>
	internal static Image Logo()
	{
		using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Logo.png"))
		using (Image source = Image.FromStream(stream))
			return new Bitmap(source);
	}
}

/// <summary>
/// Pages are 0 welcome, 1 options, 2 ready, 3 installing and 4 finished, held in page; ShowPage
/// rebuilds the content panel on every change while the footer buttons persist. The option
/// checkboxes are disposed on the next rebuild, so their states are copied into wantDesktop and
/// wantStartup when leaving page 1.
/// </summary>
internal sealed class Wizard : Form
{
	private readonly Panel content;
	private readonly Panel footer;
	private readonly Button next;
	private readonly Button back;
	private readonly Button cancel;
	/// <summary>
	/// Recreated by ShowPage for the page that uses them; after another page is shown these fields
	/// point at disposed controls.
	/// </summary>
	private CheckBox desktop, startup, launch;
	private Label status;
	private ProgressBar progress;
	/// <summary>
	/// busy is true while the install runs and makes FormClosing refuse to close.
	/// </summary>
	private bool busy, wantDesktop = true, wantStartup = true;
	private int page;
	/// <summary>
	/// Output image path from "/preview"; when set, the form renders the chosen page to that file
	/// and closes by itself.
	/// </summary>
	private string preview;

	private static string T(string en, string th)
	{
		return SetupLanguage.Text(en, th);
	}

	internal Wizard(string[] args)
	{
		Text = T("CastScreen 3.1.1 Setup", "ติดตั้ง CastScreen 3.1.1");
		ClientSize = new Size(500, 358);
		Font = new Font("Tahoma", 8.25f);
		// Scales from a 96 DPI design base, so every hardcoded bound below is in 96 DPI pixels.
		AutoScaleMode = AutoScaleMode.Dpi;
		AutoScaleDimensions = new SizeF(96, 96);
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = MinimizeBox = false;
		StartPosition = FormStartPosition.CenterScreen;
		Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("App.ico"));
		content = new Panel();
		content.Bounds = new Rectangle(0, 0, 500, 310);
		Controls.Add(content);
		footer = new Panel();
		footer.Bounds = new Rectangle(0, 310, 500, 48);
		footer.BackColor = SystemColors.Control;
		footer.Paint += delegate(object o, PaintEventArgs e)
		{
			e.Graphics.DrawLine(SystemPens.ControlDark, 0, 0, 500, 0);
		};
		Controls.Add(footer);
		AddLabel(footer, T("Version 3.1.1 (x64)", "เวอร์ชัน 3.1.1 (x64)"), 20, 18, 175, 16, false);
		back = new Button();
		back.Text = T("< Back", "< ย้อนกลับ");
		back.Bounds = new Rectangle(248, 14, 75, 23);
		back.Click += delegate
		{
			// Saves the checkbox states so they reappear when page 1 is rebuilt later.
			if (page == 1) { wantDesktop = desktop.Checked; wantStartup = startup.Checked; }
			// Back only acts on pages 1 and 2; on pages 0, 3 and 4 a click does nothing.
			if (page > 0 && page < 3) { page--; ShowPage(); }
		};
		footer.Controls.Add(back);
		next = new Button();
		next.Bounds = new Rectangle(328, 14, 75, 23);
		next.Click += Next;
		footer.Controls.Add(next);
		cancel = new Button();
		cancel.Text = T("Cancel", "ยกเลิก");
		cancel.Bounds = new Rectangle(408, 14, 75, 23);
		cancel.Click += delegate { Close(); };
		footer.Controls.Add(cancel);
		// Enter triggers Next and Escape triggers Cancel.
		AcceptButton = next;
		CancelButton = cancel;
		FormClosing += delegate(object sender, FormClosingEventArgs e)
		{
			// Refuses every close while busy, whether from the Cancel button, Escape or the title
			// bar.
			if (busy) e.Cancel = true;
		};
		// "/preview" needs a following path; without one preview stays null and the page flags are
		// ignored. The flags are checked in order, so the last match wins: "/ready /finish" opens
		// page 4.
		int index = Array.IndexOf(args, "/preview");
		if (index >= 0 && index + 1 < args.Length) preview = args[index + 1];
		if (preview != null)
		{
			if (Array.IndexOf(args, "/options") >= 0) page = 1;
			if (Array.IndexOf(args, "/ready") >= 0) page = 2;
			if (Array.IndexOf(args, "/progress") >= 0) page = 3;
			if (Array.IndexOf(args, "/finish") >= 0) page = 4;
		}
		ShowPage();
		// Rendering waits until the form is shown plus 300 ms so the controls have painted; the
		// timer stops and disposes itself first, so it fires only once.
		Shown += delegate
		{
			if (preview != null)
			{
				Timer render = new Timer();
				render.Interval = 300;
				render.Tick += delegate
				{
					render.Stop();
					render.Dispose();
					using (Bitmap image = new Bitmap(Width, Height))
					{
						DrawToBitmap(image, new Rectangle(Point.Empty, Size));
						image.Save(preview);
					}
					Close();
				};
				render.Start();
			}
		};
	}

	/// <summary>
	/// Transparent labels let the banner gradient and the page background show through.
	/// </summary>
	private static Label AddLabel(Control parent, string text, int x, int y, int width, int height, bool bold)
	{
		Label label = new Label();
		label.Text = text;
		label.Bounds = new Rectangle(x, y, width, height);
		label.BackColor = Color.Transparent;
		if (bold) label.Font = new Font("Tahoma", 8.25f, FontStyle.Bold);
		parent.Controls.Add(label);
		return label;
	}

	/// <summary>
	/// Left strip for the welcome and finish pages: a gradient fill with a translucent ring and
	/// diagonal stroke (alpha 24 of 255) drawn over it.
	/// </summary>
	private void Banner()
	{
		Panel banner = new Panel();
		banner.Bounds = new Rectangle(0, 0, 164, 310);
		banner.Paint += delegate(object sender, PaintEventArgs e)
		{
			using (LinearGradientBrush brush = new LinearGradientBrush(banner.ClientRectangle,
				Color.FromArgb(0, 112, 132), Color.FromArgb(0, 146, 154), 65))
				e.Graphics.FillRectangle(brush, banner.ClientRectangle);
			using (Pen pen = new Pen(Color.FromArgb(24, 255, 255, 255), 28))
			{
				e.Graphics.DrawEllipse(pen, -80, 110, 280, 280);
				e.Graphics.DrawLine(pen, -50, 270, 210, 20);
			}
		};
		content.Controls.Add(banner);
		PictureBox logo = new PictureBox();
		logo.Image = SetupProgram.Logo();
		logo.BackColor = Color.Transparent;
		logo.SizeMode = PictureBoxSizeMode.Zoom;
		logo.Bounds = new Rectangle(30, 104, 104, 104);
		banner.Controls.Add(logo);
		Label title = AddLabel(banner, "CastScreen", 12, 218, 140, 32, true);
		title.ForeColor = Color.White;
		title.Font = new Font("Tahoma", 15f, FontStyle.Bold);
		title.TextAlign = ContentAlignment.MiddleCenter;
		Label credit = AddLabel(banner, "Powered by Sample Studio", 8, 283, 150, 16, false);
		credit.ForeColor = Color.FromArgb(218, 244, 246);
		credit.Font = new Font("Tahoma", 7f);
		credit.TextAlign = ContentAlignment.MiddleCenter;
	}

	private void Header(string title, string subtitle)
	{
		Panel header = new Panel();
		header.Bounds = new Rectangle(0, 0, 500, 63);
		header.BackColor = Color.White;
		header.Paint += delegate(object sender, PaintEventArgs e)
		{
			e.Graphics.DrawLine(SystemPens.ControlDark, 0, 62, 500, 62);
		};
		content.Controls.Add(header);
		AddLabel(header, title, 20, 13, 460, 18, true);
		// Pages with an empty subtitle get only the title line.
		if (subtitle.Length > 0)
			AddLabel(header, subtitle, 20, 34, 460, 18, false);
	}

	/// <summary>
	/// Disposing the first child also removes it from the collection, so the loop ends when no
	/// children remain; Controls.Clear alone would not dispose them.
	/// </summary>
	private void ShowPage()
	{
		while (content.Controls.Count > 0) content.Controls[0].Dispose();
		content.BackColor = page == 0 || page == 4 ? Color.White : SystemColors.Control;
		// Back is hidden on the welcome page and disabled while installing and on the finish page;
		// Next is disabled only while installing; Cancel is disabled while installing and on the
		// finish page.
		back.Visible = page != 0;
		back.Enabled = page == 1 || page == 2;
		next.Enabled = page != 3;
		cancel.Enabled = page != 3 && page != 4;
		next.Text = page == 2 ? T("Install", "ติดตั้ง") : (page == 4 ? T("Finish", "เสร็จสิ้น") : T("Next >", "ถัดไป >"));
		if (page == 0)
		{
			Banner();
			Label title = AddLabel(content, T("Welcome to the CastScreen", "ยินดีต้อนรับสู่ตัวติดตั้ง") + "\r\n" +
				T("3.1.1 Setup Wizard", "CastScreen 3.1.1"), 181, 26, 300, 58, true);
			title.Font = new Font("Tahoma", 11f, FontStyle.Bold);
			AddLabel(content, T("This wizard will install CastScreen on your computer.", "ตัวช่วยนี้จะติดตั้ง CastScreen ลงในคอมพิวเตอร์ของคุณ") +
				"\r\n\r\n" + T("Click Next to continue or Cancel to exit Setup.", "คลิก ถัดไป เพื่อดำเนินการ หรือ ยกเลิก เพื่อออก"),
				181, 107, 295, 82, false);
			AddLabel(content, T("Display images and videos on your second screen.", "แสดงรูปและวิดีโอบนจอเสริม") +
				"\r\n\r\n" + T("Existing settings will be kept when upgrading.", "เมื่ออัปเดต โปรแกรมจะเก็บค่าการใช้งานเดิมไว้"),
				181, 221, 295, 65, false);
		}
		else if (page == 1)
		{
			Header(T("Custom Setup", "ตัวเลือกการติดตั้ง"), T("Select the options you want to use.", "เลือกตัวเลือกที่ต้องการใช้งาน"));
			AddLabel(content, T("Choose additional options:", "เลือกตัวเลือกเพิ่มเติม:"), 42, 94, 420, 20, false);
			desktop = new CheckBox();
			desktop.Text = T("Create a desktop shortcut", "สร้างทางลัดบน Desktop");
			desktop.Checked = wantDesktop;
			desktop.Bounds = new Rectangle(42, 129, 420, 22);
			content.Controls.Add(desktop);
			startup = new CheckBox();
			startup.Text = T("Start CastScreen with Windows", "เริ่ม CastScreen พร้อม Windows");
			startup.Checked = wantStartup;
			startup.Bounds = new Rectangle(42, 160, 420, 22);
			content.Controls.Add(startup);
			AddLabel(content, T("A Start menu shortcut is included.", "มีทางลัดในเมนู Start ให้อัตโนมัติ") +
				"\r\n\r\n" + T("CastScreen runs in the background without a tray icon.", "CastScreen ทำงานเบื้องหลังโดยไม่มีไอคอนในถาดระบบ") +
				"\r\n" + T("The controller appears when you send media to a display.", "แผงควบคุมจะแสดงเมื่อคุณส่งสื่อขึ้นจอเสริม"), 42, 211, 423, 80, false);
		}
		else if (page == 2)
		{
			Header(T("Ready to Install", "พร้อมติดตั้ง"), "");
			AddLabel(content, T("Click Install to begin the installation.", "คลิก ติดตั้ง เพื่อเริ่มการติดตั้ง") +
				"\r\n" + T("Click Back to review or change your settings.", "คลิก ย้อนกลับ เพื่อตรวจสอบหรือเปลี่ยนตัวเลือก"), 42, 94, 420, 45, false);
			AddLabel(content, T("Application: CastScreen 3.1.1", "โปรแกรม: CastScreen 3.1.1") + "\r\n\r\n" +
				T("Desktop shortcut: ", "สร้างทางลัดบน Desktop: ") + (wantDesktop ? T("Yes", "ใช่") : T("No", "ไม่")) +
				T("\r\nStart with Windows: ", "\r\nเริ่มพร้อม Windows: ") + (wantStartup ? T("Yes", "ใช่") : T("No", "ไม่")),
				42, 158, 420, 80, false);
			AddLabel(content, T("Any media currently playing will close during the update.", "สื่อที่กำลังเล่นอยู่จะปิดชั่วคราวระหว่างอัปเดต"), 42, 270, 420, 24, false);
		}
		else if (page == 3)
		{
			Header(T("Installing CastScreen", "กำลังติดตั้ง CastScreen"), "");
			AddLabel(content, T("Please wait while Setup installs CastScreen.", "โปรดรอสักครู่ขณะกำลังติดตั้ง CastScreen"), 42, 94, 420, 30, false);
			status = AddLabel(content, T("Status: Preparing installation...", "สถานะ: กำลังเตรียมการติดตั้ง..."), 42, 157, 420, 30, false);
			progress = new ProgressBar();
			progress.Bounds = new Rectangle(42, 192, 416, 13);
			progress.Minimum = 0;
			progress.Maximum = 100;
			// Preview renders show a fixed 40% and the installing status as sample content.
			progress.Value = preview == null ? 0 : 40;
			progress.Style = ProgressBarStyle.Continuous;
			content.Controls.Add(progress);
			if (preview != null) status.Text = T("Status: Installing CastScreen...", "สถานะ: กำลังติดตั้ง CastScreen...");
		}
		else
		{
			Banner();
			Label title = AddLabel(content, T("CastScreen 3.1.1 has been", "ติดตั้ง CastScreen 3.1.1") + "\r\n" +
				T("installed.", "เรียบร้อยแล้ว"), 181, 28, 300, 60, true);
			title.Font = new Font("Tahoma", 11f, FontStyle.Bold);
			AddLabel(content, T("Right-click an image or video and choose", "คลิกขวาที่รูปหรือวิดีโอ แล้วเลือก") +
				"\r\n“แสดงในจอเสริม” " +
				T("to send it to your second screen.", "เพื่อส่งสื่อขึ้นจอเสริม") + "\r\n\r\n" +
				T("Click Finish to exit Setup.", "คลิก เสร็จสิ้น เพื่อปิดตัวติดตั้ง"), 181, 110, 296, 100, false);
			launch = new CheckBox();
			launch.Text = T("Start CastScreen in the background", "เริ่ม CastScreen เบื้องหลัง");
			launch.Checked = true;
			launch.Bounds = new Rectangle(181, 234, 302, 27);
			launch.BackColor = SystemColors.Control;
			content.Controls.Add(launch);
		}
	}

	/// <summary>
	/// Called from the install thread and the script reader task; BeginInvoke posts the update to
	/// the UI thread without waiting. The inner checks drop updates that arrive after the page
	/// changed or the bar was disposed.
	/// </summary>
	private void UpdateProgress(int value, string text)
	{
		if (IsDisposed) return;
		BeginInvoke((Action)delegate
		{
			if (page == 3 && progress != null && !progress.IsDisposed)
			{
				progress.Value = value;
				status.Text = T("Status: ", "สถานะ: ") + SetupLanguage.Progress(text);
			}
		});
	}

	/// <summary>
	/// Pages 0, 1 and 4 are handled at once; page 2 shows page 3 first, then runs Install on a pool
	/// thread so the form keeps repainting while the await is pending.
	/// </summary>
	private async void Next(object sender, EventArgs e)
	{
		if (page == 0) { page = 1; ShowPage(); return; }
		if (page == 1) { wantDesktop = desktop.Checked; wantStartup = startup.Checked; page = 2; ShowPage(); return; }
		if (page == 4)
		{
			// Starts the installed app through Explorer's shell:AppsFolder application ID rather
			// than a file path.
			if (launch.Checked)
				Process.Start("explorer.exe",
					"shell:AppsFolder\\SampleStudio.SecondScreen_0000000000000!SecondScreen");
			Close();
			return;
		}
		// Next is disabled on page 3, so this only stops any other value from reaching the install
		// path.
		if (page != 2) return;
		busy = true;
		page = 3;
		ShowPage();
		try
		{
			await Task.Run(delegate { SetupProgram.Install(wantDesktop, wantStartup, UpdateProgress); });
			busy = false;
			page = 4;
			ShowPage();
		}
		catch (Exception ex)
		{
			// busy is cleared before the message so the form can close again; returning to page 2
			// lets the user retry with the same options.
			busy = false;
			MessageBox.Show(this, ex.Message, T("CastScreen Setup", "ตัวติดตั้ง CastScreen"), MessageBoxButtons.OK, MessageBoxIcon.Error);
			page = 2;
			ShowPage();
		}
	}
}

/// <summary>
/// Thai defaults to false, so text stays English until a language is chosen.
/// </summary>
internal static class SetupLanguage
{
	internal static bool Thai;

	internal static string Text(string en, string th)
	{
		return Thai ? th : en;
	}

	/// <summary>
	/// The first "/lang=th" or "/lang=en" argument wins, compared without case; any other value is
	/// ignored and null means none was given.
	/// </summary>
	internal static string Requested(string[] args)
	{
		foreach (string argument in args)
		{
			if (argument.Equals("/lang=th", StringComparison.OrdinalIgnoreCase)) return "th";
			if (argument.Equals("/lang=en", StringComparison.OrdinalIgnoreCase)) return "en";
		}
		return null;
	}

	/// <summary>
	/// An explicit language skips the dialog and always proceeds; otherwise the dialog's result
	/// decides whether setup continues.
	/// </summary>
	internal static bool Choose(string[] args)
	{
		string requested = Requested(args);
		if (requested != null)
		{
			Thai = requested == "th";
			return true;
		}
		using (LanguageDialog dialog = new LanguageDialog(args))
			return dialog.ShowDialog() == DialogResult.OK;
	}

	/// <summary>
	/// Translates the known English progress messages from the script; matching is exact, so any
	/// other wording passes through unchanged in both languages.
	/// </summary>
	internal static string Progress(string en)
	{
		switch (en)
		{
			case "Extracting installation files...":
				return Text(en, "กำลังแตกไฟล์ติดตั้ง...");
			case "Preparing Windows installation...":
				return Text(en, "กำลังเตรียมการติดตั้ง...");
			case "Verifying installation files...":
				return Text(en, "กำลังตรวจสอบไฟล์ติดตั้ง...");
			case "Closing the previous version...":
				return Text(en, "กำลังปิดโปรแกรมรุ่นเดิม...");
			case "Installing CastScreen...":
				return Text(en, "กำลังติดตั้ง CastScreen...");
			case "Registering the context menu...":
				return Text(en, "กำลังเพิ่มเมนูคลิกขวา...");
			case "Creating shortcuts...":
				return Text(en, "กำลังสร้างทางลัด...");
			case "Installation complete.":
				return Text(en, "ติดตั้งเสร็จสมบูรณ์");
			default:
				return en;
		}
	}
}
