/*
 * Checks that SqlServerConnectionString builds, parses and masks connection strings from
 * SqlServerDBSettings, and that the SqlServerDBSettings copy constructor and its database-type
 * guard work. Most tests start from the fixed values that Settings() returns, so the expected
 * fragments in the assertions follow from those values. Built text is parsed again and must give
 * back the same text. That round trip fails whenever a key is written under one spelling but read
 * under another.
 */
using GallaTor.Data.Common;
using GallaTor.Data.SqlServer;

using Microsoft.Data.SqlClient;

namespace GallaTor.Data.SqlServer.Tests;

/// <summary>Connection strings and settings.</summary>
public class ConnectionStringTests
{
	/// <summary>
	/// Every value here differs from the builder defaults that the static-builder test shows: pool
	/// size 7 instead of 100, load balance 60 instead of 300, and Pooling and Encrypt false. A
	/// value dropped on the way would therefore show up. The password holds ';' and '=', so the
	/// builder has to quote it for the string to stay parseable.
	/// </summary>
	private static SqlServerDBSettings Settings() => new()
	{
		Server = "srv",
		Port = 14330,
		Instance = "INST",
		Database = "Shop",
		User = "app",
		Password = "s3;c=ret",
		TrustServerCertificate = true,
		ConnectTimeout = 20,
		Pooling = false,
		MaxPoolSize = 7,
		LoadBalanceTimeout = 60,
		Encrypt = false,
	};

	[Fact]
	public void BuiltFromSettingsParsesBackToTheSameSettings()
	{
		SqlServerConnectionString cnx = new(Settings());
		string built = cnx.GetConnectionString();

		SqlServerConnectionString parsed = SqlServerConnectionString.Parse(built);

		// The text built from the parsed values must equal the first text, so parsing loses
		// nothing that the builder writes.
		Assert.Equal(built, parsed.GetConnectionString());
		Assert.Equal(("srv", 14330, "Shop", "app", "s3;c=ret"), (parsed.DBServerName, parsed.DBServerPort, parsed.DatabaseName, parsed.DBUser, parsed.DBPassword));
		// SqlConnectionStringBuilder is a second, independent reader. It gets the whole password
		// back only if the ';' inside it was quoted.
		Assert.Equal("s3;c=ret", new SqlConnectionStringBuilder(built).Password);
		// Server, instance and port are combined into one Server key, in the form
		// server\instance,port.
		Assert.Contains(@"Server=srv\INST,14330;", built);
		Assert.Contains("Pooling=False;Max Pool Size=7;Load Balance Timeout=60;Encrypt=False;", built);
	}

	[Fact]
	public void SecuredStringMasksUserAndPassword()
	{
		string secured = new SqlServerConnectionString(Settings()).GetSecuredConnectionStringForLog();

		// Both credentials are replaced by eight asterisks, whatever their length.
		Assert.Contains("User ID=********;Password=********;", secured);
		Assert.DoesNotContain("s3;c=ret", secured);
		// The user name must not leak into any other part of the text either.
		Assert.DoesNotContain("app", secured);
	}

	[Fact]
	public void TrustedConnectionLeavesCredentialsOut()
	{
		SqlServerDBSettings settings = Settings();
		// The user and password stay set in the settings. The assertions show that the builder
		// then writes Trusted_Connection and leaves both credentials out.
		settings.TrustedConnection = true;

		string built = new SqlServerConnectionString(settings).GetConnectionString();

		Assert.Contains("Trusted_Connection=True;", built);
		Assert.DoesNotContain("User ID", built);
		Assert.DoesNotContain("s3;c=ret", built);
	}

	[Fact]
	public void StaticBuildersWriteTheirDefaultsAndParseBack()
	{
		// This overload gets port 0 and an empty instance, and the expected text shows Server as
		// the bare host. Options it doesn't take come out as defaults: timeout 15, pooling on,
		// pool size 100, load balance 300 and encrypt on.
		string trusted = SqlServerConnectionString.BuildConnectionString("srv", 0, string.Empty, "Shop", true);
		string login = SqlServerConnectionString.BuildConnectionString("srv", 1500, string.Empty, "Shop", "app", "pwd", false);
		// The trailing arguments land in order as Connect Timeout 5, Pooling True, Max Pool Size
		// 10, Load Balance Timeout 30 and Encrypt True, as the Contains assertion below checks.
		string full = SqlServerConnectionString.BuildConnectionString("srv", 1500, "INST", "Shop", "app", "pwd", false, 5, true, 10, 30, true);

		Assert.Equal("Server=srv;Database=Shop;Trusted_Connection=True;TrustServerCertificate=True;Connect Timeout=15;Pooling=True;Max Pool Size=100;Load Balance Timeout=300;Encrypt=True;", trusted);
		Assert.Equal(login, SqlServerConnectionString.Parse(login).GetConnectionString());
		Assert.Equal(full, SqlServerConnectionString.Parse(full).GetConnectionString());
		Assert.Contains("Connect Timeout=5;Pooling=True;Max Pool Size=10;Load Balance Timeout=30;Encrypt=True;", full);
	}

	[Fact]
	public void ParseReadsOtherKeySpellingsAndKeepsANamedInstanceWithoutPort()
	{
		// The lower-case keys 'data source', 'initial catalog' and 'user id' are accepted. With no
		// port, the parsed port is 0, and the instance stays inside Server when the text is
		// written back.
		SqlServerConnectionString parsed = SqlServerConnectionString.Parse(@"data source=srv\INST;initial catalog=Shop;user id=app;password=pwd");

		Assert.Equal(("srv", 0, "Shop", "app", "pwd"), (parsed.DBServerName, parsed.DBServerPort, parsed.DatabaseName, parsed.DBUser, parsed.DBPassword));
		Assert.StartsWith(@"Server=srv\INST;Database=Shop;", parsed.GetConnectionString());
	}

	[Fact]
	public void SettingsCopyCarriesEveryValue()
	{
		SqlServerDBSettings source = Settings();
		source.TrustedConnection = true;
		source.AttachDatabaseFileName = "shop.mdf";

		SqlServerDBSettings copy = new(source);

		// Every public property is compared through reflection, so any property that the copy
		// constructor leaves out fails this test.
		foreach (var property in typeof(SqlServerDBSettings).GetProperties())
		{
			Assert.Equal(property.GetValue(source), property.GetValue(copy));
		}
	}

	[Fact]
	public void SettingsOfAnotherDatabaseTypeAreRefused()
	{
		// The constructor takes any IDbSettings but refuses one whose DatabaseType isn't
		// SqlServer. Expected reports the type it wanted.
		var ex = Assert.Throws<DbSettingsMismatchException>(() => new SqlServerDBSettings(new OtherSettings()));

		Assert.Equal(DatabaseType.SqlServer, ex.Expected);
	}

	/// <summary>
	/// A minimal IDbSettings whose only member reports DatabaseType.None, which is enough to reach
	/// the type check.
	/// </summary>
	private sealed class OtherSettings : IDbSettings
	{
		public DatabaseType DatabaseType => DatabaseType.None;
	}
}
