/*
 * Plain data holders for a calibration process: CalItem describes one step with its commands,
 * texts and allowed range, while CalDataOnXml groups a device's identity strings with an offset
 * and gain pair for each DAC and ADC channel.
 */
using System.Windows.Forms;

class CalItem
{
    private int _myIndex;

    public string _title;
    public string _setup_cmd;
    public string _cal_cmd;
    /// <summary>
    /// The constructor does not set this, so it starts at 0.
    /// </summary>
    public int _calval;
    public int _minval;
    public int _maxval;
    public string _description;
    public string _instruction;

    public CalItem(int index, string title, string setup_cmd, string cal_cmd, string description, string instruction, int minval, int maxval)
    {
        _myIndex = index;
        _title = title;
        _setup_cmd = setup_cmd;
        _cal_cmd = cal_cmd;
        _description = description;
        _instruction = instruction;
        _minval = minval;
        _maxval = maxval;
    }
}

class OffsetGainPair
{
    public int _offset;
    public int _gain;

    public OffsetGainPair()
    {
    }
}

class CalDataOnXml
{
    public string _signature;
    public string _model;
    public string _serial;
    public string _date;
    public OffsetGainPair _dac_volt;
    public OffsetGainPair _dac_curr;
    public OffsetGainPair _dac_isr;
    public OffsetGainPair _adc_volt;
    public OffsetGainPair _adc_curr;

    public CalDataOnXml()
    {
        // Identity strings start empty rather than null; _signature is not set here and stays
        // null.
        _model = "";
        _serial = "";
        _date = "";
        // Each channel gets its own pair with both values at 0, so callers can assign _offset and
        // _gain directly without creating the pair first.
        _dac_volt = new OffsetGainPair();
        _dac_curr = new OffsetGainPair();
        _dac_isr = new OffsetGainPair();
        _adc_volt = new OffsetGainPair();
        _adc_curr = new OffsetGainPair();
    }
}
