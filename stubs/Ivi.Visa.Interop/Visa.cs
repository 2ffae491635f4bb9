// Stand-in for the VISA COM library Ivi.Visa.Interop and the instruments behind it. The instruments
// are simulated: they are listed in instruments.txt beside this assembly, or in the file that the
// environment variable VISA_INSTRUMENTS names, and execute the SCPI messages that the program sends.
// When VISA_TRACE names a file, every message written and every reply read is appended to it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Ivi.Visa.Interop
{
	public enum AccessMode { LOAD_CONFIG }

	public enum IEEEASCIIType { ASCIIType_I4, ASCIIType_R8, ASCIIType_BSTR }

	public interface IResourceManager3
	{
		string[] FindRsrc(string expr);
		IMessage Open(string resourceName, AccessMode mode, int openTimeout, string optionString);
	}

	public interface IMessage
	{
		void Clear();
		void WriteString(string data);
		string ReadString(int count);
		void Close();
	}

	public interface IFormattedIO488
	{
		IMessage IO { get; set; }
		void WriteString(string data, bool flushAndEND = true);
		void WriteNumber(object data, IEEEASCIIType type, bool flushAndEND);
		string ReadString();
		object ReadNumber(IEEEASCIIType type, bool flushToEND);
		object ReadList(IEEEASCIIType type, string listSeparator);
	}

	public class ResourceManager : IResourceManager3
	{
		internal const int ErrorNotFound = unchecked((int)0xBFFF0011);

		// Keyed by the instrument's whole line, so each instrument keeps its state for the process.
		private static readonly Dictionary<string, Instrument> _instruments = new Dictionary<string, Instrument>();

		private static List<Instrument> Listed()
		{
			string file = Environment.GetEnvironmentVariable("VISA_INSTRUMENTS");
			if (string.IsNullOrEmpty(file))
			{
				file = Path.Combine(Path.GetDirectoryName(typeof(ResourceManager).Assembly.Location), "instruments.txt");
			}
			List<Instrument> listed = new List<Instrument>();
			lock (_instruments)
			{
				foreach (string line in File.ReadAllLines(file))
				{
					if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
					Instrument inst;
					if (!_instruments.TryGetValue(line, out inst))
					{
						inst = new Instrument(line.Split('|'));
						_instruments[line] = inst;
					}
					listed.Add(inst);
				}
			}
			return listed;
		}

		/// <summary>
		/// Only ? and * keep their VISA meaning in this stub; brackets, + and the other VISA
		/// pattern operators are escaped and match as literal text, where the VISA library treats
		/// them as operators.
		/// </summary>
		public string[] FindRsrc(string expr)
		{
			// VISA's pattern: '?' is any one character, '*' repeats the one before it.
			Regex pattern = new Regex("^" + Regex.Escape(expr).Replace("\\?", ".").Replace("\\*", "*") + "$", RegexOptions.IgnoreCase);
			List<string> found = new List<string>();
			foreach (Instrument inst in Listed())
			{
				if (pattern.IsMatch(inst.Name)) found.Add(inst.Name);
			}
			if (found.Count == 0) throw new COMException("VISA: no resource found", ErrorNotFound);
			return found.ToArray();
		}

		public IMessage Open(string resourceName, AccessMode mode, int openTimeout, string optionString)
		{
			foreach (Instrument inst in Listed())
			{
				if (string.Equals(inst.Name, resourceName, StringComparison.OrdinalIgnoreCase)) return new Session(inst);
			}
			throw new COMException("VISA: resource not found: " + resourceName, ErrorNotFound);
		}
	}

	class Instrument
	{
		public readonly string Name;
		private readonly string _idn;
		private readonly string _opt;
		private readonly Dictionary<string, string> _max = new Dictionary<string, string>();
		private readonly Dictionary<string, string> _settings = new Dictionary<string, string>();
		private readonly Dictionary<string, string> _cal = new Dictionary<string, string>();
		private string _output = "";

		private static readonly string[] SettingHeaders = { "VOLT", "CURR", "RES", "OUTP", "OUTP:EXT", "CURR:EXT:SOUR", "VOLT:EXT:SOUR", "SYST:CONF:BLE" };

		public Instrument(string[] fields)
		{
			Name = fields[0].Trim();
			_idn = fields[1].Trim();
			_opt = fields[2].Trim();
			_max["VOLT"] = fields[3].Trim();
			_max["CURR"] = fields[4].Trim();
			_max["RES"] = fields[5].Trim();
			foreach (string dev in new[] { "DAC:VOLT", "DAC:CURR", "DAC:ISR", "ADC:VOLT", "ADC:CURR" })
			{
				_cal["CAL:" + dev + ":GAIN"] = "0";
				_cal["CAL:" + dev + ":OFFS"] = "0";
			}
			Reset();
		}

		private void Reset()
		{
			foreach (string header in SettingHeaders) _settings[header] = "0";
		}

		public void Clear()
		{
			lock (this) _output = "";
		}

		public void Execute(string message)
		{
			lock (this)
			{
				List<string> replies = new List<string>();
				foreach (string part in message.TrimEnd('\r', '\n').Split(';'))
				{
					string command = part.Trim();
					int space = command.IndexOf(' ');
					string header = (space < 0 ? command : command.Substring(0, space)).TrimStart(':').ToUpperInvariant();
					string argument = space < 0 ? "" : command.Substring(space + 1).Trim();
					if (header == "*IDN?") replies.Add(_idn);
					else if (header == "*OPT?") replies.Add(_opt);
					else if (header == "*RST") Reset();
					else if (header.EndsWith("?"))
					{
						string key = header.TrimEnd('?');
						string value;
						// A maximum left empty in the list is a query that the instrument does not answer.
						if (argument.ToUpperInvariant() == "MAX" && _max.TryGetValue(key, out value)) { if (value.Length > 0) replies.Add(value); }
						else if (_settings.TryGetValue(key, out value) || _cal.TryGetValue(key, out value)) replies.Add(value);
					}
					else if (_settings.ContainsKey(header)) _settings[header] = argument;
					else if (_cal.ContainsKey(header)) _cal[header] = Convert.ToInt32(argument, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
					// CAL:SAVE keeps the values, which last for the process here; other headers are ignored.
				}
				if (replies.Count > 0) _output = string.Join(";", replies.ToArray()) + "\n";
			}
		}

		/// <summary>
		/// With nothing buffered the stub throws the timeout error at once, where a real VISA read
		/// first waits out the session's timeout.
		/// </summary>
		public string Read(int count)
		{
			lock (this)
			{
				// A read with nothing to read times out, as on a real instrument.
				if (_output.Length == 0) throw new COMException("VISA: timeout expired before operation completed", unchecked((int)0xBFFF0015));
				string reply = _output.Substring(0, Math.Min(count, _output.Length));
				_output = _output.Substring(reply.Length);
				return reply;
			}
		}
	}

	class Session : IMessage
	{
		private Instrument _instrument;

		public Session(Instrument instrument)
		{
			_instrument = instrument;
		}

		private Instrument Open()
		{
			if (_instrument == null) throw new COMException("VISA: session closed", unchecked((int)0xBFFF000E));
			return _instrument;
		}

		private void Trace(string line)
		{
			string file = Environment.GetEnvironmentVariable("VISA_TRACE");
			if (!string.IsNullOrEmpty(file)) File.AppendAllText(file, _instrument.Name + " " + line.TrimEnd('\r', '\n') + Environment.NewLine);
		}

		public void Clear()
		{
			Open().Clear();
		}

		public void WriteString(string data)
		{
			Open().Execute(data);
			Trace("> " + data);
		}

		public string ReadString(int count)
		{
			string reply = Open().Read(count);
			Trace("< " + reply);
			return reply;
		}

		public void Close()
		{
			_instrument = null;
		}
	}

	public class FormattedIO488 : IFormattedIO488
	{
		private string _pending = "";

		public IMessage IO { get; set; }

		public void WriteString(string data, bool flushAndEND = true)
		{
			_pending += data;
			if (flushAndEND)
			{
				string message = _pending;
				_pending = "";
				IO.WriteString(message);
			}
		}

		public void WriteNumber(object data, IEEEASCIIType type, bool flushAndEND)
		{
			string number = type == IEEEASCIIType.ASCIIType_I4
				? Convert.ToInt32(data, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)
				: Convert.ToDouble(data, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture);
			WriteString(number, flushAndEND);
		}

		public string ReadString()
		{
			return IO.ReadString(int.MaxValue);
		}

		/// <summary>
		/// flushToEND is ignored: the whole reply is always read and all but the first field
		/// dropped, which the library does only when flushToEND is true.
		/// </summary>
		public object ReadNumber(IEEEASCIIType type, bool flushToEND)
		{
			string field = ReadString().Split(',', ';', '\n')[0].Trim();
			double number = double.Parse(field, NumberStyles.Float, CultureInfo.InvariantCulture);
			if (type == IEEEASCIIType.ASCIIType_I4) return Convert.ToInt32(number);
			return number;
		}

		/// <summary>
		/// Returns the fields as strings whatever type is asked, where the library's ReadList
		/// converts them to that type, such as doubles for ASCIIType_R8.
		/// </summary>
		public object ReadList(IEEEASCIIType type, string listSeparator)
		{
			return ReadString().TrimEnd('\r', '\n').Split(new[] { listSeparator }, StringSplitOptions.None);
		}
	}
}
