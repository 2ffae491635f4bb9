using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Ivi.Visa.Interop;
using pxs_cal;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Drives the program's windows as a user does, under Mono's Windows Forms.
static class Ui
{
	public const string Lan = "TCPIP0::localhost::inst0::INSTR";
	public const string Usb = "USB0::0x0B3E::0x1049::B7654321::INSTR";
	// A PWR-01 of 60 V, 20 A and 10 ohm (5 % overscan) with the ISR option; {0} is its serial.
	public const string PwrIsr = " | DORVATIX,PWR-01-60,{0},1.00 | ISR | 63 | 21 | 10.5";
	public const string PwrNoIsr = " | DORVATIX,PWR-01-600,{0},1.00 | 0 | 630 | 2.1 | 0";

	static int _serial;
	public static readonly System.Resources.ResourceManager Texts = new System.Resources.ResourceManager("pxs_cal.pxs_cal", typeof(Form1).Assembly);

	// Lists the instruments for the VISA stand-in; each {0} becomes a new serial, so each test's
	// instruments start at their power-on state.
	public static void List(params string[] lines)
	{
		string file = Path.GetTempFileName();
		File.WriteAllLines(file, lines.Select(line => string.Format(line, "S" + ++_serial)));
		Environment.SetEnvironmentVariable("VISA_INSTRUMENTS", file);
	}

	public static Control Find(Form form, string name)
	{
		return form.Controls.Find(name, true).Single();
	}

	public static void Menu(Form form, string name)
	{
		form.MainMenuStrip.Items.Cast<ToolStripMenuItem>().Select(menu => menu.DropDownItems[name]).Single(item => item != null).PerformClick();
	}

	// Runs the action and answers the message boxes and file dialogs that it opens, in turn: a
	// DialogResult answers a message box, a string is typed into a file dialog as its file name.
	// Returns the messages shown.
	public static List<string> Answer(Action action, params object[] answers)
	{
		List<string> shown = new List<string>();
		Queue<object> queue = new Queue<object>(answers);
		Timer timer = new Timer();
		timer.Interval = 50;
		timer.Tick += delegate
		{
			foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
			{
				FileDialog dialog = Field(form, "owner") as FileDialog;
				if (form.GetType().Name != "MessageBoxForm" && dialog == null) continue;
				object next = queue.Count > 0 ? queue.Dequeue() : null;
				if (dialog == null)
				{
					shown.Add((string)Field(form, "msgbox_text"));
					form.DialogResult = next as DialogResult? ?? DialogResult.Cancel;
				}
				else if (next is string)
				{
					((ComboBox)Field(dialog, "fileNameComboBox")).Text = (string)next;
					((Button)Field(dialog, "openSaveButton")).PerformClick();
				}
				else form.DialogResult = DialogResult.Cancel;
				return;
			}
		};
		timer.Start();
		try { action(); }
		finally { timer.Dispose(); }
		return shown;
	}

	public static object Field(object target, string name)
	{
		for (Type type = target.GetType(); type != null; type = type.BaseType)
		{
			FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
			if (field != null) return field.GetValue(target);
		}
		return null;
	}

	// The startup window as Program creates it, with the interface of the address chosen.
	public static FormConnect Connect(string address)
	{
		FormConnect connect = new FormConnect();
		connect.Show();
		((RadioButton)Find(connect, address.StartsWith("USB") ? "optUSB" : "optLAN")).PerformClick();
		Find(connect, "cboVisaAddress").Text = address;
		return connect;
	}

	// Proceed on the address: the calibration window that it opens.
	public static Form1 Open(string address)
	{
		((Button)Find(Connect(address), "btnProceed")).PerformClick();
		return Application.OpenForms.OfType<Form1>().Last();
	}

	// Asks the instrument through the VISA stand-in, as another VISA program would.
	public static string Query(string address, string query)
	{
		IMessage io = new ResourceManager().Open(address, AccessMode.LOAD_CONFIG, 0, "");
		io.WriteString(query);
		string reply = io.ReadString(256).Trim();
		io.Close();
		return reply;
	}

	// Run by the tests as "mono tests.exe dev|manual", so that the program sees that command line
	// and its StartupPath is this folder: prints the calibration window's item count; "manual" also
	// clicks both manual items and prints any message shown.
	static void Main(string[] args)
	{
		Form1 form = Open(Lan);
		Console.WriteLine(((ListBox)Find(form, "lstDaItems")).Items.Count);
		if (args[0] == "manual")
		{
			Answer(() => Menu(form, "manualENGToolStripMenuItem"), DialogResult.OK).ForEach(Console.WriteLine);
			Answer(() => Menu(form, "manualJAPANESEToolStripMenuItem"), DialogResult.OK).ForEach(Console.WriteLine);
		}
	}

	// Runs "mono tests.exe argument" with the environment's variables given as name=value; returns
	// what it printed.
	public static string Run(string argument, params string[] environment)
	{
		ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + new Uri(typeof(Ui).Assembly.CodeBase).LocalPath + "\" " + argument);
		start.UseShellExecute = false;
		start.RedirectStandardOutput = true;
		start.RedirectStandardError = true;
		foreach (string variable in environment) start.EnvironmentVariables[variable.Split('=')[0]] = variable.Split('=')[1];
		using (Process child = Process.Start(start))
		{
			Assert.True(child.WaitForExit(60000));
			return child.StandardOutput.ReadToEnd() + child.StandardError.ReadToEnd();
		}
	}
}
