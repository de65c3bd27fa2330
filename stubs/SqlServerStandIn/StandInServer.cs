// Stand-in for SQL Server: a TCP listener on 127.0.0.1 that speaks TDS 7.4 to Microsoft.Data.SqlClient.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace SqlServerStandIn;

/// <summary>Serves the SQL of an <see cref="Engine"/> to SqlClient; one thread per client connection.</summary>
public sealed class StandInServer(string dataFolder, string language = "us_english", string dateFormat = "mdy") : IDisposable
{
	private readonly Engine _engine = new(dataFolder, language, dateFormat);
	private readonly ConcurrentDictionary<TdsConnection, Thread> _connections = new();
	private TcpListener? _listener;
	private Thread? _acceptThread;
	private volatile bool _disposed;

	/// <summary>The port listened on (0 before Start).</summary>
	public int Port { get; private set; }

	/// <summary>Listens on 127.0.0.1 (port 0: any free port) and returns the bound port.</summary>
	public int Start(int port = 0)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (_listener is not null)
		{
			throw new InvalidOperationException("The stand-in server is already started.");
		}

		_listener = new TcpListener(IPAddress.Loopback, port);
		_listener.Start();
		Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
		_acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "SqlServerStandIn accept" };
		_acceptThread.Start();
		return Port;
	}

	private void AcceptLoop()
	{
		while (!_disposed)
		{
			TcpClient client;
			try
			{
				client = _listener!.AcceptTcpClient();
			}
			catch (Exception e) when (e is SocketException or ObjectDisposedException or InvalidOperationException)
			{
				if (_disposed)
				{
					return;
				}

				continue;
			}

			TdsConnection connection = new(_engine, client, language);
			Thread thread = new(() =>
			{
				try
				{
					connection.Run();
				}
				finally
				{
					_connections.TryRemove(connection, out _);
				}
			})
			{ IsBackground = true, Name = "SqlServerStandIn connection" };
			_connections[connection] = thread;
			thread.Start();
			if (_disposed)
			{
				connection.Close();
			}
		}
	}

	/// <summary>Stops listening and closes every open client connection.</summary>
	public void Dispose()
	{
		if (_disposed)
		{
			return;
		}

		_disposed = true;
		_listener?.Stop();
		foreach (TdsConnection connection in _connections.Keys)
		{
			connection.Close();
		}

		foreach (Thread thread in _connections.Values)
		{
			thread.Join(TimeSpan.FromSeconds(5));
		}

		_acceptThread?.Join(TimeSpan.FromSeconds(5));
	}
}
