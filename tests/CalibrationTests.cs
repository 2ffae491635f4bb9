/*
 * Each test opens the calibration window through Ui.Open, which clicks Proceed on a new startup
 * window for a listed simulated instrument, then drives the window's list, buttons, check boxes
 * and menus. Results are checked two ways: by asking the instrument through a separate session
 * with Ui.Query, which reaches the same simulated instrument, and by reading back from the trace
 * file the messages the window wrote. The constructor lists fresh instruments and points
 * VISA_TRACE at this test's own file; Dispose clears it and closes any calibration window still
 * open.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using Ivi.Visa.Interop;
using pxs_cal;
using Xunit;

// Jobs 6 to 16: the calibration window, as Proceed opens it on a stand-in instrument.
public class CalibrationTests : IDisposable
{
	/// <summary>
	/// A second instrument with the ISR option, used as a target that a backup is sent to.
	/// </summary>
	const string Lan2 = "TCPIP0::localhost::inst2::INSTR";
	/// <summary>
	/// GetTempFileName creates the file empty, so Sent can read it before anything is written.
	/// </summary>
	readonly string _trace = Path.GetTempFileName();

	public CalibrationTests()
	{
		// Ui.List gives each line a new serial, and the stub keys its instruments by the whole
		// line, so every test starts with settings and constants at zero.
		Ui.List(Ui.Lan + Ui.PwrIsr, Ui.Usb + Ui.PwrNoIsr, Lan2 + Ui.PwrIsr);
		Environment.SetEnvironmentVariable("VISA_TRACE", _trace);
	}

	public void Dispose()
	{
		Environment.SetEnvironmentVariable("VISA_TRACE", null);
		// Copied first, since each closed form leaves OpenForms while the loop runs.
		foreach (Form1 form in Application.OpenForms.OfType<Form1>().ToList())
		{
			// Answers No to any message box that closing shows, such as the prompt to commit
			// changes.
			Ui.Answer(form.Close, DialogResult.No);
		}
	}

	/// <summary>
	/// Each written message is traced as the instrument name, " &gt; " and the message, including
	/// those that Ui.Query sends; replies are traced with " &lt; " and are skipped here.
	/// </summary>
	string[] Sent()
	{
		return File.ReadAllLines(_trace).Where(line => line.Contains(" > ")).Select(line => line.Substring(line.IndexOf(" > ") + 3)).ToArray();
	}

	/// <summary>
	/// Resource strings hold line breaks as a backslash and n, which are turned into CRLF to match
	/// the text boxes; for example, Text("dd5", 2.0) formats 2 into the dd5 string.
	/// </summary>
	static string Text(string name, double value)
	{
		return string.Format(Ui.Texts.GetString(name), value).Replace("\\n", "\r\n");
	}

	[Fact]
	public void OpeningShowsTheInstrumentAndItsItems()
	{
		Form1 form = Ui.Open(Ui.Lan);
		// The 60.00V and 20.00A come from the listed maxima 63 and 21, each divided by the 1.05
		// overscan; the serial is S plus the number that Ui.List gave.
		Assert.Matches(@"^DORVATIX PWR-01 Calibration - PWR-01-60 \[60\.00V, 20\.00A\] - S\d+$", form.Text);
		Assert.Equal(8, ((ListBox)Ui.Find(form, "lstDaItems")).Items.Count);
		// The startup window stays open but hidden while the calibration window is up.
		Assert.False(Application.OpenForms.OfType<FormConnect>().Last().Visible);
		// A child process started with the command line dev reaches the same ISR instrument,
		// because it inherits VISA_INSTRUMENTS, and shows 10 items, two more than here.
		Assert.StartsWith("10\n", Ui.Run("dev"));
	}

	[Fact]
	public void ChoosingAnItemSetsItUpAndShowsItsValueRangeAndTexts()
	{
		Form1 form = Ui.Open(Ui.Lan);
		// Ends with a query because the stub has a reply to read only after a query; reading after
		// a bare set would time out.
		Ui.Query(Ui.Lan, ":CAL:DAC:CURR:OFFS 123;:CAL:DAC:CURR:OFFS?");
		CheckBox output = (CheckBox)Ui.Find(form, "chkOutput");
		output.Checked = true;
		((ListBox)Ui.Find(form, "lstDaItems")).SelectedIndex = 5;
		// These are the last two messages written: choosing item 5 turns the output off, sets 2 A,
		// 6 V and resistance 0 and reads the constant in one message, then OUTP 0 follows.
		Assert.Equal(new[] { ":OUTP 0;:CURR 2.000;:VOLT 6.00;:RES 0;:CAL:DAC:CURR:OFFS?", "OUTP 0" }, Sent().Skip(Sent().Length - 2));
		Assert.Equal("123", Ui.Find(form, "txtCalVal").Text);
		Assert.Equal("Valid Range : 0 ~ 65535", Ui.Find(form, "lblRangeHelp").Text);
		Assert.Equal(Text("dd5", 2.0), Ui.Find(form, "txtDescription").Text);
		Assert.Equal(Text("ii5", 2.0), Ui.Find(form, "txtInstruction").Text);
		Assert.Contains("2.00 A", Ui.Find(form, "txtInstruction").Text);
		Assert.False(output.Checked);
	}

	[Fact]
	public void SetSendsTheTypedValueClampedIntoTheRange()
	{
		Form1 form = Ui.Open(Ui.Lan);
		((ListBox)Ui.Find(form, "lstDaItems")).SelectedIndex = 2;
		// Item 2 is the ADC voltage gain, whose range is -32767 to 32767; 40000 is above it, so
		// 32767 is sent.
		Ui.Find(form, "txtCalVal").Text = "40000";
		((Button)Ui.Find(form, "btnSet")).PerformClick();
		Assert.Equal("32767", Ui.Query(Ui.Lan, ":CAL:ADC:VOLT:GAIN?"));
		Ui.Find(form, "txtCalVal").Text = "-40000";
		((Button)Ui.Find(form, "btnSet")).PerformClick();
		Assert.Equal("-32767", Ui.Query(Ui.Lan, ":CAL:ADC:VOLT:GAIN?"));
		Assert.Equal("-32767", Ui.Find(form, "txtCalVal").Text);
		Ui.Find(form, "txtCalVal").Text = "abc";
		// Text that is not a number shows the range and sends nothing, so the constant stays at
		// -32767.
		Assert.Equal(new[] { "Valid Range : -32767 ~ 32767" }, Ui.Answer(() => ((Button)Ui.Find(form, "btnSet")).PerformClick(), DialogResult.OK));
		Assert.Equal("-32767", Ui.Query(Ui.Lan, ":CAL:ADC:VOLT:GAIN?"));
	}

	[Fact]
	public void UpAndDownStepCoarseOrFineWithinTheRange()
	{
		Form1 form = Ui.Open(Ui.Lan);
		((ListBox)Ui.Find(form, "lstDaItems")).SelectedIndex = 0;
		// Item 0 is the DAC voltage gain, which starts at the stub's 0.
		Button up = (Button)Ui.Find(form, "btnUp"), down = (Button)Ui.Find(form, "btnDown");
		up.PerformClick();
		// A coarse step is 10, so 0 becomes 10.
		Assert.Equal("10", Ui.Query(Ui.Lan, ":CAL:DAC:VOLT:GAIN?"));
		((CheckBox)Ui.Find(form, "chkFineAdj")).Checked = true;
		down.PerformClick();
		// A fine step is 1, so 10 becomes 9.
		Assert.Equal("9", Ui.Query(Ui.Lan, ":CAL:DAC:VOLT:GAIN?"));
		((CheckBox)Ui.Find(form, "chkFineAdj")).Checked = false;
		down.PerformClick();
		// A coarse step down from 9 stops at the lower end of the range, 0, not -1.
		Assert.Equal("0", Ui.Query(Ui.Lan, ":CAL:DAC:VOLT:GAIN?"));
		Ui.Find(form, "txtCalVal").Text = "65530";
		((Button)Ui.Find(form, "btnSet")).PerformClick();
		up.PerformClick();
		// Likewise, 65530 plus a coarse step of 10 stops at 65535.
		Assert.Equal("65535", Ui.Query(Ui.Lan, ":CAL:DAC:VOLT:GAIN?"));
	}

	[Fact]
	public void GenerateOutputTurnsTheOutputOnAndOff()
	{
		Form1 form = Ui.Open(Ui.Lan);
		CheckBox output = (CheckBox)Ui.Find(form, "chkOutput");
		output.Checked = true;
		// This is read through a separate session, which sees the same simulated instrument.
		Assert.Equal("1", Ui.Query(Ui.Lan, "OUTP?"));
		output.Checked = false;
		Assert.Equal("0", Ui.Query(Ui.Lan, "OUTP?"));
	}

	[Fact]
	public void CommitEepromSendsCalSaveAndConfirms()
	{
		Form1 form = Ui.Open(Ui.Lan);
		var shown = Ui.Answer(() => Ui.Menu(form, "commitToolStripMenuItem"), DialogResult.OK);
		Assert.Equal("CAL:SAVE", Sent().Last());
		Assert.Equal(new[] { Ui.Texts.GetString("Msg_Eeprom_Committed").Replace("\\n", "\r\n") }, shown);
	}

	[Fact]
	public void BackupWritesTheValuesAndSendSetsThemOnAnotherInstrument()
	{
		string[] cal = { "DAC:VOLT:OFFS", "DAC:VOLT:GAIN", "DAC:CURR:OFFS", "DAC:CURR:GAIN", "DAC:ISR:OFFS", "DAC:ISR:GAIN", "ADC:VOLT:OFFS", "ADC:VOLT:GAIN", "ADC:CURR:OFFS", "ADC:CURR:GAIN" };
		// The XML paths are in the same order as cal, so index i pairs a constant with its node.
		string[] xml = { "DAC/VoltageOffset", "DAC/VoltageGain", "DAC/CurrentOffset", "DAC/CurrentGain", "DAC/IsrOffset", "DAC/IsrGain", "ADC/VoltageOffset", "ADC/VoltageGain", "ADC/CurrentOffset", "ADC/CurrentGain" };
		// Sets the ten constants to -300, -200 and so on up to 600 (i * 100 - 300); each set ends
		// with a query so that Ui.Query has a reply to read.
		for (int i = 0; i < cal.Length; i++) Ui.Query(Ui.Lan, ":CAL:" + cal[i] + " " + (i * 100 - 300) + ";:CAL:" + cal[i] + "?");
		string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");

		Form1 form = Ui.Open(Ui.Lan);
		// The file name answers the save dialog, and no message box follows.
		Assert.Empty(Ui.Answer(() => Ui.Menu(form, "saveAsToolStripMenuItem"), file));
		form.Close();
		XmlDocument doc = new XmlDocument();
		doc.Load(file);
		Assert.Equal("PWX", doc.SelectSingleNode("/PxsCalData/Signature").InnerText);
		for (int i = 0; i < cal.Length; i++) Assert.Equal(Ui.Query(Ui.Lan, ":CAL:" + cal[i] + "?"), doc.SelectSingleNode("/PxsCalData/" + xml[i]).InnerText);

		foreach (string address in new[] { Ui.Usb, Lan2 })
		{
			// The USB instrument lacks the ISR option; Lan2 has it.
			form = Ui.Open(address);
			// The answers are the file name for the open dialog, then Yes to the prompt to send.
			var shown = Ui.Answer(() => Ui.Menu(form, "openToolStripMenuItem"), file, DialogResult.Yes);
			Assert.Equal(new[] { Ui.Texts.GetString("Msg_Wish_To_Send").Replace("\\n", "\r\n") }, shown);
			Ui.Answer(form.Close, DialogResult.No);
			// The ISR pair goes only to the instrument with the ISR option.
			for (int i = 0; i < cal.Length; i++) Assert.Equal(cal[i].Contains("ISR") && address == Ui.Usb ? "0" : (i * 100 - 300).ToString(), Ui.Query(address, ":CAL:" + cal[i] + "?"));
		}
	}

	[Fact]
	public void SendRefusesAFileWithoutTheSignatureOrNotWellFormed()
	{
		string bad = Ui.Texts.GetString("Msg_Err_Xml_BadFormat").Replace("\\n", "\r\n");
		Form1 form = Ui.Open(Ui.Lan);
		int sent = Sent().Length;
		// The first file has the wrong signature; the second lacks its closing root tag, so it is
		// not well formed.
		foreach (string content in new[] {
			"<PxsCalData><Signature>PWZ</Signature><DAC><VoltageGain>5</VoltageGain></DAC></PxsCalData>",
			"<PxsCalData><Signature>PWX</Signature><DAC><VoltageGain>5</VoltageGain></DAC>" })
		{
			string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
			File.WriteAllText(file, content);
			// The answers are the file name, then OK to the format error, then No to any further
			// box.
			Assert.Equal(new[] { bad }, Ui.Answer(() => Ui.Menu(form, "openToolStripMenuItem"), file, DialogResult.OK, DialogResult.No));
		}
		// Neither attempt wrote anything to the instrument.
		Assert.Equal(sent, Sent().Length);
	}

	[Fact]
	public void InstrumentErrorsAreShownAndABackupIsNotWrittenWithoutTheValues()
	{
		// This instrument does not answer :VOLT? MAX while the window opens.
		Ui.List(Ui.Lan + Ui.PwrIsr, "TCPIP0::localhost::inst3::INSTR | DORVATIX,PWR-01-60,{0},1.00 | ISR |  | 21 | 10.5");
		// The empty maximum leaves the stub with no reply, so the read while the window opens
		// fails with the timeout error, which is shown in a message box.
		Assert.Contains("timeout", Ui.Answer(() => Ui.Open("TCPIP0::localhost::inst3::INSTR"), DialogResult.OK).Single());

		Form1 form = Ui.Open(Ui.Lan);
		// The instrument is lost: its session ends.
		((IFormattedIO488)Ui.Field(form, "_fmt488")).IO.Close();
		string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
		Assert.Contains("session closed", Ui.Answer(() => Ui.Menu(form, "saveAsToolStripMenuItem"), file, DialogResult.OK).Single());
		// The failed read of the constants leaves no file behind.
		Assert.False(File.Exists(file));
		File.WriteAllText(file, "<PxsCalData><Signature>PWX</Signature><DAC><VoltageGain>5</VoltageGain></DAC></PxsCalData>");
		var shown = Ui.Answer(() => Ui.Menu(form, "openToolStripMenuItem"), file, DialogResult.Yes, DialogResult.OK);
		Assert.Equal(2, shown.Count);
		Assert.Contains("session closed", shown[1]);
	}

	[Fact]
	public void ClosingWithChangesAsksToCommit()
	{
		Form1 form = Ui.Open(Ui.Lan);
		// Taken before closing, because a disposed form leaves OpenForms.
		FormConnect connect = Application.OpenForms.OfType<FormConnect>().Last();
		((ListBox)Ui.Find(form, "lstDaItems")).SelectedIndex = 0;
		((Button)Ui.Find(form, "btnUp")).PerformClick();
		string ask = Ui.Texts.GetString("Msg_Wish_To_Save_Eeprom").Replace("\\n", "\r\n");

		// The coarse step above changed a constant, so Exit asks to commit; Cancel keeps the
		// window open and sends nothing.
		Assert.Equal(new[] { ask }, Ui.Answer(() => Ui.Menu(form, "exitToolStripMenuItem"), DialogResult.Cancel));
		Assert.False(form.IsDisposed);
		Assert.NotEqual("CAL:SAVE", Sent().Last());

		// Yes commits with CAL:SAVE and OK answers the confirmation; closing the calibration
		// window also disposes the startup window.
		Assert.Equal(ask, Ui.Answer(form.Close, DialogResult.Yes, DialogResult.OK).First());
		Assert.Equal("CAL:SAVE", Sent().Last());
		Assert.True(form.IsDisposed);
		Assert.True(connect.IsDisposed);
	}

	[Fact]
	public void AboutShowsTheNameAndVersion()
	{
		Form1 form = Ui.Open(Ui.Lan);
		var shown = Ui.Answer(() => Ui.Menu(form, "aboutToolStripMenuItem"), DialogResult.OK);
		Assert.StartsWith("DORVATIX PWR-01 Calibration " + Application.ProductVersion, shown.Single());
	}

	[Fact]
	public void ManualItemsAskTheSystemToOpenTheManualOfTheirLanguage()
	{
		// Mono logs each file that it is asked to start; Debian's Mono hands no document to a
		// viewer, so the window then shows the exception's message.
		string output = Ui.Run("manual", "MONO_LOG_LEVEL=debug", "MONO_LOG_MASK=io-layer-process");
		// These are the paths of the started files, in the order the manual items were clicked,
		// English first.
		string[] files = Regex.Matches(output, @"Exec prog \[(.*?)\]").Cast<Match>().Select(match => match.Groups[1].Value).ToArray();
		Assert.Equal(new[] { "manual_en.txt", "manual_ja.txt" }, files.Select(Path.GetFileName));
		// The logged paths point at real files, which are checked by their contents.
		Assert.Contains("Manual", File.ReadAllText(files[0]));
		Assert.Contains("取扱説明書", File.ReadAllText(files[1]));
	}
}
