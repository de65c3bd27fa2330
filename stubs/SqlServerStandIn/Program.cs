// Stand-in for SQL Server (placeholder, replaced by the TDS server).
Console.WriteLine("stand-in");
