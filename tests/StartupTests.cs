/*
 * Each test drives the startup window against five simulated instruments: two PWR-01 units at the
 * LAN and USB addresses, a TCPIP INSTR resource of another model, a TCPIP SOCKET resource and a
 * USB instrument with another vendor ID. The tests check which addresses each interface lists,
 * when Proceed is enabled, and which message Proceed or an empty list shows. One test runs the
 * program's real entry point to see Quit end it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using pxs_cal;
using Xunit;

// Jobs 1 to 5: the startup window.
public class StartupTests
{
	/// <summary>
	/// Another maker's model at a TCPIP INSTR address; its option and maxima are 0.
	/// </summary>
	const string Other = "TCPIP0::localhost::inst1::INSTR | ACME,LOAD-100,{0},2.10 | 0 | 0 | 0 | 0";

	public StartupTests()
	{
		Ui.List(Ui.Lan + Ui.PwrIsr, Ui.Usb + Ui.PwrNoIsr, Other,
			"TCPIP0::localhost::5025::SOCKET" + Ui.PwrIsr, "USB0::0x1234::0x0001::{0}::INSTR | ACME,METER-9,{0},1.0 | 0 | 0 | 0 | 0");
	}

	[Fact]
	public void StartShowsTheStartupWindowAndQuitEndsTheProgram()
	{
		// Program.Main runs on its own STA thread, as its [STAThread] asks, so this thread stays
		// free to wait for the window.
		Thread program = new Thread(() => typeof(FormConnect).Assembly.EntryPoint.Invoke(null, null));
		program.SetApartmentState(ApartmentState.STA);
		program.Start();
		FormConnect connect = null;
		// Polls up to 100 times at 100 ms, about 10 s, for the window to appear.
		for (int i = 0; i < 100 && connect == null; i++)
		{
			Thread.Sleep(100);
			connect = Application.OpenForms.OfType<FormConnect>().FirstOrDefault(form => form.Visible);
		}
		Assert.Equal("DORVATIX PWR-01 Calibration Startup", connect.Text);
		// The click is marshalled onto the program's thread, which owns the form.
		connect.Invoke((Action)(() => ((Button)Ui.Find(connect, "btnQuit")).PerformClick()));
		Assert.True(program.Join(10000));
	}

	[Fact]
	public void LanListsTheTcpipInstrumentsAndEnablesProceed()
	{
		FormConnect connect = Ui.Connect(Ui.Lan);
		ComboBox addresses = (ComboBox)Ui.Find(connect, "cboVisaAddress");
		// Only the two TCPIP INSTR resources are listed, not the SOCKET one.
		Assert.Equal(new object[] { Ui.Lan, "TCPIP0::localhost::inst1::INSTR" }, addresses.Items.Cast<object>());
		Assert.Equal(Ui.Lan, addresses.Text);
		Assert.True(Ui.Find(connect, "btnProceed").Enabled);

		Ui.List(Ui.Usb + Ui.PwrNoIsr);
		((RadioButton)Ui.Find(connect, "optLAN")).PerformClick();
		Assert.Empty(addresses.Items);
		Assert.False(Ui.Find(connect, "btnProceed").Enabled);
		connect.Close();
	}

	[Fact]
	public void UsbListsOnlyTheVendorsInstruments()
	{
		FormConnect connect = Ui.Connect(Ui.Usb);
		// The USB instrument with vendor ID 0x1234 is left out.
		Assert.Equal(new object[] { Ui.Usb }, ((ComboBox)Ui.Find(connect, "cboVisaAddress")).Items.Cast<object>());
		Assert.True(Ui.Find(connect, "btnProceed").Enabled);
		connect.Close();
	}

	[Fact]
	public void NoInstrumentAtAllShowsVisaNotFound()
	{
		// With an empty list, every resource search in the stub throws its not-found error.
		Ui.List();
		FormConnect connect = new FormConnect();
		connect.Show();
		var shown = Ui.Answer(() => ((RadioButton)Ui.Find(connect, "optUSB")).PerformClick(), DialogResult.OK);
		Assert.Equal(new[] { Ui.Texts.GetString("Msg_Err_VisaNotFound").Replace("\\n", "\r\n") }, shown);
		connect.Close();
	}

	[Fact]
	public void ProceedRefusesAnotherModel()
	{
		FormConnect connect = Ui.Connect("TCPIP0::localhost::inst1::INSTR");
		var shown = Ui.Answer(() => ((Button)Ui.Find(connect, "btnProceed")).PerformClick(), DialogResult.OK);
		Assert.Equal(new[] { "Please check a model of the control equipment." }, shown);
		Assert.Empty(Application.OpenForms.OfType<Form1>());
		Assert.True(connect.Visible);
		connect.Close();
	}

	[Fact]
	public void ProceedOnAnUnknownAddressFailsToConnect()
	{
		FormConnect connect = Ui.Connect(Ui.Lan);
		Ui.Find(connect, "cboVisaAddress").Text = "TCPIP0::localhost::inst9::INSTR";
		var shown = Ui.Answer(() => ((Button)Ui.Find(connect, "btnProceed")).PerformClick(), DialogResult.OK);
		Assert.Equal(new[] { "VISA: Failed to connect, Check interface settings." }, shown);
		Assert.Empty(Application.OpenForms.OfType<Form1>());
		connect.Close();
	}
}
