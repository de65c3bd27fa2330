// Stand-in for SQL Server: command line of the stand-in server.
using System.Globalization;
using System.Runtime.InteropServices;

namespace SqlServerStandIn;

internal static class Program
{
	private const string Usage = "usage: SqlServerStandIn [--port 14330] --data <folder> [--language us_english] [--dateformat mdy]";

	private static int Main(string[] args)
	{
		int port = 14330;
		string? data = null;
		string language = "us_english";
		string dateFormat = "mdy";
		for (int i = 0; i < args.Length; i += 2)
		{
			string? value = i + 1 < args.Length ? args[i + 1] : null;
			switch (value is null ? null : args[i])
			{
				case "--port" when int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int p) && p <= 65535:
					port = p;
					break;
				case "--data":
					data = value;
					break;
				case "--language":
					language = value!;
					break;
				case "--dateformat":
					dateFormat = value!;
					break;
				default:
					Console.Error.WriteLine(Usage);
					return 2;
			}
		}

		if (string.IsNullOrEmpty(data))
		{
			Console.Error.WriteLine(Usage);
			return 2;
		}

		using StandInServer server = new(data, language, dateFormat);
		int bound = server.Start(port);
		Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{bound}");
		using ManualResetEventSlim stop = new();
		Console.CancelKeyPress += (_, e) =>
		{
			e.Cancel = true;
			stop.Set();
		};
		using PosixSignalRegistration term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c =>
		{
			c.Cancel = true;
			stop.Set();
		});
		stop.Wait();
		return 0;
	}
}
