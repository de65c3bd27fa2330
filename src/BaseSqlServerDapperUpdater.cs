using System;
using System.Linq;
using System.Text.Json;
using GallaTor.Data.Common;
using GallaTor.Domain.Authorization.StrongIds;
using GallaTor.Extensions;

namespace GallaTor.Data.SqlServer;

/// <summary>
/// Classe de base des classes qui mettent à jour la structure (DDL) et le contenu (DML)
/// des bases de données SQL Server.
/// </summary>
public abstract class BaseSqlServerDapperUpdater : BaseDapperUpdater
{
	private readonly DatabaseShrinkMode _shrinkMode;
	private readonly int _shrinkTimeOut;

	/// <summary>
	/// Enregistre le plan de compression de la base de données à utiliser pour la mise à jour.
	/// </summary>
	/// <param name="dbUid">Identifiant unique de la connexion à utiliser.</param>
	/// <param name="serviceProvider">Fournisseur de services.</param>
	/// <param name="shrinkMode">Mode de compression de le base de données.</param>
	/// <param name="shrinkTimeOut">Temps maximum pour le rétrécissement de la base de données en secondes.</param>
	protected BaseSqlServerDapperUpdater(DBId dbUid, IServiceProvider serviceProvider, DatabaseShrinkMode shrinkMode, int shrinkTimeOut)
		: base(dbUid, serviceProvider)
	{
		// Any positive number of seconds is passed unchanged to the compaction call after commit.
		_shrinkMode = shrinkMode;
		_shrinkTimeOut = shrinkTimeOut;
	}

	/// <summary>
	/// Enregistre le plan de compression de la base de données à utiliser pour la mise à jour.
	/// </summary>
	/// <param name="dbUid">Identifiant unique de la connexion à utiliser.</param>
	/// <param name="serviceProvider">Fournisseur de services.</param>
	protected BaseSqlServerDapperUpdater(DBId dbUid, IServiceProvider serviceProvider)
		: this(dbUid, serviceProvider, DatabaseShrinkMode.PackToFreeSpace, 900)
	{
	}

	/// <summary>
	/// Enregistre le plan de compression de la base de données à utiliser pour la mise à jour.
	/// </summary>
	/// <param name="dbUid">Identifiant unique de la connexion à utiliser.</param>
	/// <param name="serviceProvider">Fournisseur de services.</param>
	/// <param name="shrinkMode">Mode de compression de le base de données.</param>
	protected BaseSqlServerDapperUpdater(DBId dbUid, IServiceProvider serviceProvider, DatabaseShrinkMode shrinkMode)
		: this(dbUid, serviceProvider, shrinkMode, 900)
	{
	}

	/// <summary>
	/// Tâches d'instance de la base de données.
	/// </summary>
	protected new SqlServerDapperWorker DB
	{
		// The cast requires the base worker to be a SqlServerDapperWorker; any other worker type
		// throws InvalidCastException here.
		get
		{
			// Every SQL Server specific call in this class (compaction, date formatting, queries,
			// property names) goes through this cast.
			return (SqlServerDapperWorker)base.DB;
		}
	}

	/// <summary>
	/// Exécute des instructions après le commit de la mise à jour.
	/// </summary>
	/// <returns><b>True</b> si les instructions ont été exécutées.</returns>
	protected override bool ExecuteCodeAfterCommit()
	{
		// Exécution des commandes additionnelles enregistrées.
		ExecuteAdditionnalQueuedCommands();

		// Compression de la base de données.
		if (DB.CompactDatabaseAsync(_shrinkMode, _shrinkTimeOut).GetAwaiter().GetResult() == false)
		{
			return false;
		}

		return base.ExecuteCodeAfterCommit();
	}

	/// <summary>
	/// Met à jour la version et la date de mise à jour dans la base de données.
	/// </summary>
	/// <remarks>
	/// Expanded properties de SQL-SERVER:
	///      sp_addextendedproperty
	///      sp_updateextendedproperty.
	///      Les propriétés prolongées sont stockées dans la table sys.extended_properties.
	///      Différents objets de la base de données sont identifiés par :
	///         - [name=]          nom de la propriété
	///         - [@value=]        valeur de la propriété
	///         - [@level1type=]   type de l'objet de niveau 1
	///         - [@level1name =]  nom de l'objet de niveau 1
	///         - [@level2type=]   type de l'objet de niveau 2
	///         - [@level2name =]  nom de l'objet de niveau 2
	///         - [@level3type=]   type de l'objet de niveau 3
	///         - [@level3name =]  nom de l'objet de niveau 3
	/// </remarks>
	protected override void AddVersionUpdateCommands()
	{
		// Local time in the invariant culture is used, so the stored update date reads back the
		// same whatever the machine's culture settings.
		var currentDateTime = DateTime.Now;
		var dateUpdate = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{currentDateTime:d} {currentDateTime:T}");

		// sp_addextendedproperty fails when the property already exists, and
		// sp_updateextendedproperty fails when it is missing, so the database's version state
		// decides which one is queued.
		if (DB.DatabaseVersion == VersionDb.None || DB.DatabaseVersion == VersionDb.Unknown)
		{
			// The version and the update date are always added or updated together, so both
			// properties are expected to exist or be missing at the same time.
			Enqueue($"EXEC sys.sp_addextendedproperty @name='{DB.DatabaseVersionPropertyName}', @value='{NewVersion}';");

			Enqueue($"EXEC sys.sp_addextendedproperty @name='{DB.DatabaseUpdateDatePropertyName}', @value='{dateUpdate}';");
		}
		else
		{
			Enqueue($"EXEC sys.sp_updateextendedproperty @name='{DB.DatabaseVersionPropertyName}', @value='{NewVersion}';");

			Enqueue($"EXEC sys.sp_updateextendedproperty @name='{DB.DatabaseUpdateDatePropertyName}', @value='{dateUpdate}';");
		}
	}

	/// <summary>
	/// Formate les données passées en paramètre pour SQL-SERVER.
	/// </summary>
	/// <param name="data">Données à formater.</param>
	/// <returns>Données formatées.</returns>
	protected override string SqlFormat(object? data)
	{
		// A null reference becomes the SQL NULL keyword without quotes.
		if (data == null)
		{
			return "NULL";
		}

		var type = data.GetType();

		if (type == typeof(string))
		{
			// Single quotes are doubled before wrapping, so "l'eau" becomes 'l''eau'.
			var chaine = data.ToString() ?? string.Empty;
			chaine = SqlFormatPlainText(chaine);
			return "'" + chaine + "'";
		}

		if (type == typeof(bool))
		{
			// Booleans map to 1 and 0 for a bit column, since T-SQL has no true/false literal.
			return (bool)data ? "1" : "0";
		}

		if (type == typeof(byte))
		{
			return data.ToString() ?? string.Empty;
		}

		if (type == typeof(int))
		{
			return data.ToString() ?? string.Empty;
		}

		if (type == typeof(long))
		{
			return data.ToString() ?? string.Empty;
		}

		// ToString uses the current culture, so a decimal separator may come out as a comma;
		// replacing it gives T-SQL's dot, for example 12,5 becomes 12.5.
		if (type == typeof(decimal))
		{
			var chaine = data.ToString() ?? string.Empty;
			return chaine.Replace(',', '.');
		}

		if (type == typeof(DateTime))
		{
			// The formatted date is wrapped in quotes so the server reads it as a string literal
			// and converts it.
			return "'" + FormatSqlDate((DateTime)data) + "'";
		}

		// DBNull is treated like a null reference so values read back from a data reader can be
		// passed straight in.
		if (type == typeof(DBNull))
		{
			return "NULL";
		}

		// Any type not listed, such as double, float or Guid, is rejected rather than written in
		// an unchecked form.
		throw new InvalidOperationException($"Le type {type} n'est pas pris en charge.");
	}

	/// <summary>
	/// Formate une date pour le SQL-SERVER.
	/// </summary>
	/// <param name="year">Année.</param>
	/// <param name="month">Mois.</param>
	/// <param name="day">Jour.</param>
	/// <param name="hour">Heure.</param>
	/// <param name="minute">Minute.</param>
	/// <param name="second">Seconde.</param>
	/// <returns>Date formatée pour un usage avec SQL-SERVER.</returns>
	protected string FormatSqlDate(int year, int month, int day, int hour, int minute, int second)
	{
		return DB.FormatSqlDate(year, month, day, hour, minute, second);
	}

	/// <summary>
	/// Formate une date pour le SQL-SERVER.
	/// </summary>
	/// <param name="year">Année.</param>
	/// <param name="month">Mois.</param>
	/// <param name="day">Jour.</param>
	/// <returns>Date formatée pour un usage avec SQL-SERVER.</returns>
	protected string FormatSqlDate(int year, int month, int day)
	{
		return DB.FormatSqlDate(year, month, day);
	}

	/// <summary>
	/// Formate une date pour le SQL-SERVER.
	/// </summary>
	/// <param name="dt">Date à formater.</param>
	/// <returns>Date formatée pour un usage avec SQL-SERVER.</returns>
	protected string FormatSqlDate(DateTime dt)
	{
		return DB.FormatSqlDate(dt);
	}

	/// <summary>
	/// Enqueue des instructions SQL avec les informations de base.
	/// Le message d'information est placé en commentaire en entête de la commande SQL.
	/// </summary>
	/// <param name="sql">Commande SQL à ajouter à la file d'attente.</param>
	/// <remarks>
	/// La syntaxe des commentaires du SQL-SERVER est :
	///    SQL de type 1 :  -- Ligne de commentaire unique.
	///    SQL de type 2 :  /* Plusieurs lignes de commentaires. */
	/// </remarks>
	protected void EnqueueWithInfo(string sql)
	{
		// The version line starts with "--", so the header is a T-SQL comment and does not change
		// what the command does.
		var chaine = $"-- {DB.DatabaseVersionPropertyName} = {NewVersion}\n"
			 + $"{CB_Data_SqlServer.BaseSqlServerDapperUpdater_EnqueueWithInfo_CreatorMessage}\n"
			 + $"{sql}";
		Enqueue(chaine);
	}

	/// <summary>
	/// Adds a BulkCopy parameters entry to the queue.
	/// The message is a JSON string.
	/// </summary>
	/// <param name="bulkCopyParams">The parameters.</param>
	protected void EnqueueBulkCopy(SqlServerQueryBulkCopyParams bulkCopyParams)
	{
		// A null parameter set is rejected before serialization.
		ArgumentNullException.ThrowIfNull(bulkCopyParams, nameof(bulkCopyParams));

		// The parameters travel through the same string queue as SQL text, so they are serialized
		// to JSON.
		var serialized = JsonSerializer.Serialize(bulkCopyParams);
		// The keyword and separator prefix lets the queue consumer tell a bulk copy entry apart
		// from plain SQL.
		Enqueue(DataConstants.BulkCopyKeyword + DataConstants.Separator + serialized);
	}

	/// <summary>
	/// Ajout au traitement une commande SQL DDL de création d'une colonne.
	/// </summary>
	/// <param name="tableSchema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	/// <param name="columnName">Nom de la colonne.</param>
	/// <param name="dataType">Type de la colonne.</param>
	/// <param name="bCheckExistence"><b>True</b> si vérifie l'existence préalable.</param>
	/// <remarks>
	/// Autorisation de valeur null = True.
	/// </remarks>
	protected void EnqueueCreateColumn(string tableSchema, string tableName, string columnName, string dataType, bool bCheckExistence)
	{
		// This overload allows nulls and gives no fill value, so it queues a single ADD statement.
		EnqueueCreateColumn(tableSchema, tableName, columnName, dataType, bCheckExistence, true, string.Empty);
	}

	/// <summary>
	/// Met dans la file d'attente le nécessaire pour cible les updates sur une colonne.
	/// </summary>
	/// <param name="tableSchema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	/// <param name="columnName">Nom de la colonne.</param>
	/// <param name="dataType">Type de données de la colone.</param>
	/// <param name="bCheckExistence"><b>true</b> s'il faut vérifier l'existence avant la création.</param>
	/// <param name="allowNull">True s'il faut interdire la valeur null.</param>
	/// <param name="nullFillValue">Valeur de remplissage par défaut des anciennes valeurs des colonnes.</param>
	protected void EnqueueCreateColumn(string tableSchema, string tableName, string columnName, string dataType, bool bCheckExistence, bool allowNull, string nullFillValue)
	{
		string chaine;
		if (allowNull)
		{
			// A nullable column can be added to a populated table directly, because existing rows
			// simply get NULL.
			chaine = $"ALTER TABLE {tableSchema}.{tableName} ADD {columnName} {dataType} NULL;";
			if (bCheckExistence)
			{
				// The existence test makes the statement safe to run again: when the column
				// already exists, nothing happens.
				chaine = $"IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA='{tableSchema}' AND TABLE_NAME='{tableName}' AND COLUMN_NAME='{columnName}') "
						 + System.Environment.NewLine
						 + "BEGIN"
						 + System.Environment.NewLine
						 + "  " + chaine
						 + System.Environment.NewLine
						 + "END";
			}

			Enqueue(chaine);
		}
		else
		{
			// Ajout d'une colonne Null
			chaine = $"ALTER TABLE {tableSchema}.{tableName} ADD {columnName} {dataType} NULL;";
			if (bCheckExistence)
			{
				// Only the ADD is guarded; the UPDATE and ALTER COLUMN below always run, whether
				// or not the column already existed, and the UPDATE fills only null values.
				chaine = $"IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA='{tableSchema}' AND TABLE_NAME='{tableName}' AND COLUMN_NAME='{columnName}') "
						 + System.Environment.NewLine
						 + "BEGIN"
						 + System.Environment.NewLine
						 + "  " + chaine
						 + System.Environment.NewLine
						 + "END";
			}

			Enqueue(chaine);

			// Mise à jour des colonnes existantes si nécessaire.
			if (!string.IsNullOrEmpty(nullFillValue))
			{
				// The fill value is wrapped in quotes and relies on implicit conversion to the
				// column type, so "5" works for an int and a formatted date works for a datetime.
				// Only the rows that are null are set, so the values of an existing column stay.
				Enqueue($"UPDATE {tableSchema}.{tableName} SET {columnName}='{nullFillValue}' WHERE {columnName} IS NULL;");
			}

			// Ajout de la contrainte non null.
			Enqueue($"ALTER TABLE {tableSchema}.{tableName} ALTER COLUMN {columnName} {dataType} NOT NULL;");
		}
	}

	/// <summary>
	/// Supprime une colonne.
	/// </summary>
	/// <param name="tableSchema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	/// <param name="columnName">Nom de la colonne.</param>
	/// <param name="bCheckExistence"><b>True</b> si vérifie l'absence préalable.</param>
	protected void EnqueueDropColumn(string tableSchema, string tableName, string columnName, bool bCheckExistence)
	{
		var chaine = $"ALTER TABLE {tableSchema}.{tableName} DROP COLUMN {columnName};";
		if (bCheckExistence)
		{
			// With the check, dropping a column that is already gone does nothing instead of
			// raising an error.
			chaine = $"IF EXISTS (SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA='{tableSchema}' AND TABLE_NAME='{tableName}' AND COLUMN_NAME='{columnName}') "
					 + System.Environment.NewLine
					 + "BEGIN"
					 + System.Environment.NewLine
					 + "  " + chaine
					 + System.Environment.NewLine
					 + "END";
		}

		Enqueue(chaine);
	}

	/// <summary>
	/// Supprime une colonne et rebâti la table.
	/// </summary>
	/// <param name="tableSchema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	/// <param name="columnName">Nom de la colonne.</param>
	/// <param name="bCheckExistence"><b>True</b> si vérifie l'absence préalable.</param>
	protected void EnqueueDropColumnAndRebuild(string tableSchema, string tableName, string columnName, bool bCheckExistence)
	{
		// The drop must be queued before the rebuild so the rebuild can reclaim the space the
		// column used.
		EnqueueDropColumn(tableSchema, tableName, columnName, bCheckExistence);
		EnqueueRebuildTable(tableSchema, tableName);
	}

	/// <summary>
	/// Ajoute les colonnes de suivi des utilisateurs.
	///   UCre = User qui a créé l'enregistrement.
	///   DCre = Date de création de l'enregitrement.
	///   UMaj = User qui a apporté la dernière modification à l'enregistrement.
	///   DMaj = Date de dernière modification de l'enregistrement.
	/// Met en place les descriptions utiles.
	/// </summary>
	/// <param name="tableSchema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	protected void EnqueueAddUserTrackingColumns(string tableSchema, string tableName)
	{
		// No fill value is given, so the NOT NULL step below succeeds only when the table has no
		// rows.
		EnqueueCreateColumn(tableSchema, tableName, "UCre", "int", true, false, string.Empty);
		EnqueueCreateColumn(tableSchema, tableName, "DCre", "datetime", true, false, string.Empty);
		EnqueueCreateColumn(tableSchema, tableName, "UMaj", "int", true, false, string.Empty);
		EnqueueCreateColumn(tableSchema, tableName, "DMaj", "datetime", true, false, string.Empty);

		// sp_addextendedproperty fails if the description already exists, even though the columns
		// above are guarded by existence checks.
		EnqueueAddColumnDescription(tableSchema, tableName, "UCre", "Utilisateur qui a créé cet enregistrement.");
		EnqueueAddColumnDescription(tableSchema, tableName, "DCre", "Date de création de cet enregistrement.");
		EnqueueAddColumnDescription(tableSchema, tableName, "UMaj", "Utilisateur qui a apporté la dernière modification à cet enregistrement.");
		EnqueueAddColumnDescription(tableSchema, tableName, "DMaj", "Date de dernière modification de cet enregistrement.");
	}

	/// <summary>
	/// Ajoute les colonnes de suivi des utilisateurs.
	///   UCre = User qui a créé l'enregistrement.
	///   DCre = Date de création de l'enregitrement.
	///   UMaj = User qui a apporté la dernière modification à l'enregistrement.
	///   DMaj = Date de dernière modification de l'enregistrement.
	/// Met en place les descriptions utiles.
	/// </summary>
	/// <param name="tableSchema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	/// <param name="defaultUserId">Reférence <see cref="UserId"/> par défaut.</param>
	/// <param name="defautDate">Date par défaut.</param>
	protected void EnqueueAddUserTrackingColumns(string tableSchema, string tableName, UserId defaultUserId, DateTime defautDate)
	{
		// Les valeurs null sont le plus souvent interdites dans les tables de la base de données
		// donc il faut appliquer des valeurs factices pour les valeurs null avant de remplacer la valeur null.
		var defaultUid = defaultUserId.UsrId.ToString(System.Globalization.CultureInfo.InvariantCulture);
		// The date is formatted once and reused for both date columns, so DCre and DMaj get
		// identical fill values.
		var defaultDate = FormatSqlDate(defautDate);
		EnqueueCreateColumn(tableSchema, tableName, "UCre", "int", true, false, defaultUid);
		EnqueueCreateColumn(tableSchema, tableName, "DCre", "datetime", true, false, defaultDate);
		EnqueueCreateColumn(tableSchema, tableName, "UMaj", "int", true, false, defaultUid);
		EnqueueCreateColumn(tableSchema, tableName, "DMaj", "datetime", true, false, defaultDate);

		EnqueueAddColumnDescription(tableSchema, tableName, "UCre", "Utilisateur qui a créé cet enregistrement.");
		EnqueueAddColumnDescription(tableSchema, tableName, "DCre", "Date de création de cet enregistrement.");
		EnqueueAddColumnDescription(tableSchema, tableName, "UMaj", "Utilisateur qui a apporté la dernière modification à cet enregistrement.");
		EnqueueAddColumnDescription(tableSchema, tableName, "DMaj", "Date de dernière modification de cet enregistrement.");
	}

	/// <summary>
	/// Ajoute la colonne SQL-SERVER nommée RV (RowVersion).
	/// </summary>
	/// <param name="tableSchema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	protected void EnqueueAddRowVersion(string tableSchema, string tableName)
	{
		// SQL Server allows only one rowversion column per table, and there is no existence check
		// here, so a second call fails.
		Enqueue($"ALTER TABLE {tableSchema}.{tableName} ADD RV ROWVERSION;");
		EnqueueAddColumnDescription(tableSchema, tableName, "RV", "RowVersion pour le suivi des modifications.");
	}

	/// <summary>
	/// Ajoute la commande DDL pour la suppresion d'une table.
	/// </summary>
	/// <param name="tableSchema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	/// <param name="bCheckExistence"><b>True</b> si vérifie l'existence.</param>
	protected void EnqueueDropTable(string tableSchema, string tableName, bool bCheckExistence)
	{
		var chaine = $"DROP TABLE {tableSchema}.{tableName};";
		if (bCheckExistence)
		{
			// The IsUserTable test keeps a view or other object with the same name from matching
			// the check.
			chaine = $"IF EXISTS (SELECT * FROM dbo.sysobjects WHERE id = OBJECT_ID(N'{tableSchema}.{tableName}') AND OBJECTPROPERTY(id, N'IsUserTable') = 1) "
					 + chaine;
		}

		Enqueue(chaine);
	}

	/// <summary>
	/// Ajoute la commande DDL pour le changement du nom d'une table.
	/// </summary>
	/// <param name="fullOldTableName">Full ancien nom de la table (schéma.objet).</param>
	/// <param name="newTableName">Nouveau nom de la table.</param>
	protected void EnqueueRenameTable(string fullOldTableName, string newTableName)
	{
		// sp_rename takes the new name without a schema; the object stays in its original schema.
		Enqueue($"EXEC sp_rename '{fullOldTableName}', '{newTableName}', 'OBJECT';");
	}

	/// <summary>
	/// Ajoute la commande DDL pour vider une table.
	/// </summary>
	/// <param name="tableSchema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	protected void EnqueueTruncateTable(string tableSchema, string tableName)
	{
		// TRUNCATE fails on a table referenced by a foreign key, even when the referencing table
		// is empty.
		Enqueue($"TRUNCATE TABLE {tableSchema}.{tableName};");
	}

	/// <summary>
	/// Ajoute la commande DDL pour reconstituer une table avec ses index.
	/// </summary>
	/// <param name="tableSchema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	protected void EnqueueRebuildTable(string tableSchema, string tableName)
	{
		// A rebuild rewrites the whole table, so it can take a long time on large tables.
		Enqueue($"ALTER TABLE {tableSchema}.{tableName} REBUILD;");
	}

	/// <summary>
	/// Ajoute la commande DDL pour changer le nom d'une colonne.
	/// </summary>
	/// <param name="tableSchema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	/// <param name="oldName">Ancien nom de la colonne.</param>
	/// <param name="newName">Nouveau nom de la colonne.</param>
	protected void EnqueueRenameColumn(string tableSchema, string tableName, string oldName, string newName)
	{
		Enqueue($"EXEC sp_rename '{tableSchema}.{tableName}.{oldName}', '{newName}', 'COLUMN';");
	}

	/// <summary>
	/// Ajoute la commande SQL pour copier les lignes d'une table à une autre.
	/// </summary>
	/// <param name="srcTableName">Nom de la table d'origine.</param>
	/// <param name="destTableName">Nom de la table de destination.</param>
	protected void EnqueueInsertInto(string srcTableName, string destTableName)
	{
		// SELECT INTO creates the destination table, so it fails if that table already exists.
		// Keys, indexes and constraints are not copied.
		Enqueue($"SELECT * INTO {destTableName} FROM {srcTableName};");
	}

	/// <summary>
	/// Met dans la file d'attente le nécessaire pour la suppression d'un index.
	/// </summary>
	/// <param name="tableSchema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	/// <param name="indexName">Nom de l'index.</param>
	/// <param name="bCheckExistence"><b>True</b> si vérifie l'existence.</param>
	protected void EnqueueDropIndex(string tableSchema, string tableName, string indexName, bool bCheckExistence)
	{
		var chaine = $"DROP INDEX {indexName} ON {tableSchema}.{tableName};";
		if (bCheckExistence)
		{
			chaine = "IF EXISTS (SELECT * FROM sys.indexes WHERE name='" + indexName + "' AND object_id=OBJECT_ID('" + tableSchema + "." + tableName + "')) "
					 + System.Environment.NewLine
					 + "BEGIN"
					 + System.Environment.NewLine
					 + "  " + chaine
					 + System.Environment.NewLine
					 + "END";
		}

		Enqueue(chaine);
	}

	/// <summary>
	/// Met dans la file d'attente le nécessaire pour la suppression d'une clé unique.
	/// </summary>
	/// <param name="tableSchema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	/// <param name="uniqueKeyName">Nom de la clé unique.</param>
	/// <param name="bCheckExistence"><b>True</b> si vérifie l'existence.</param>
	protected void EnqueueDropUniqueKey(string tableSchema, string tableName, string uniqueKeyName, bool bCheckExistence)
	{
		var chaine = $"ALTER TABLE {tableSchema}.{tableName} DROP CONSTRAINT {uniqueKeyName};";
		if (bCheckExistence)
		{
			chaine = "IF EXISTS (SELECT * FROM sys.objects WHERE name='" + uniqueKeyName + "' AND type='UQ') "
					 + System.Environment.NewLine
					 + "BEGIN"
					 + System.Environment.NewLine
					 + "  " + chaine
					 + System.Environment.NewLine
					 + "END";
		}

		Enqueue(chaine);
	}

	/// <summary>
	/// Met dans la file d'attente le nécessaire pour la suppression d'une clé primaire.
	/// </summary>
	/// <param name="tableSchema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	/// <param name="primaryKeyName">Nom de la clé primaire.</param>
	/// <param name="bCheckExistence"><b>True</b> si vérifie l'existence.</param>
	protected void EnqueueDropPrimaryKey(string tableSchema, string tableName, string primaryKeyName, bool bCheckExistence)
	{
		var chaine = $"ALTER TABLE {tableSchema}.{tableName} DROP CONSTRAINT {primaryKeyName};";
		if (bCheckExistence)
		{
			chaine = "IF EXISTS (SELECT * FROM sys.objects WHERE name='" + primaryKeyName + "' AND type='PK') "
					 + System.Environment.NewLine
					 + "BEGIN"
					 + System.Environment.NewLine
					 + "  " + chaine
					 + System.Environment.NewLine
					 + "END";
		}

		Enqueue(chaine);
	}

	/// <summary>
	/// Met dans la file d'attente le nécessaire pour la création d'une clé primaire.
	/// </summary>
	/// <param name="tableSchema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	/// <param name="primaryKeyName">Nom de la clé primaire.</param>
	/// <param name="fields">Colonnes de la clé primaire.</param>
	protected void EnqueueCreatePrimaryKey(string tableSchema, string tableName, string primaryKeyName, string fields)
	{
		// Null options and file group are turned into empty text, so no WITH or ON clause is
		// written.
		EnqueueCreatePrimaryKey(tableSchema, tableName, primaryKeyName, fields, null!, null!);
	}

	/// <summary>
	/// Met dans la file d'attente le nécessaire pour la création d'une clé primaire.
	/// </summary>
	/// <param name="tableSchema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	/// <param name="primaryKeyName">Nom de la clé primaire.</param>
	/// <param name="fields">Colonnes de la clé primaire.</param>
	/// <param name="options">Options Null si absentes.</param>
	/// <param name="fileGroup">Nom du fichier groupe Null si absent.</param>
	protected void EnqueueCreatePrimaryKey(string tableSchema, string tableName, string primaryKeyName, string fields, string options, string fileGroup)
	{
		// Détermination de la formulation.
		var defOptions = string.Empty;
		if (!string.IsNullOrEmpty(options))
		{
			defOptions = "WITH (" + options + ")";
		}

		var defOnFileGroup = string.Empty;
		if (!string.IsNullOrEmpty(fileGroup))
		{
			// The file group is bracketed, so names containing spaces or reserved words are
			// accepted.
			defOnFileGroup = "ON [" + fileGroup + "]";
		}

		// Suppression des sauts de ligne inutiles.
		var chaine = $@"ALTER TABLE {tableSchema}.{tableName}
                      ADD CONSTRAINT {primaryKeyName} PRIMARY KEY CLUSTERED ({fields}) 
                      {defOptions}
                      {defOnFileGroup};".Flatten();

		Enqueue(chaine);
	}

	/// <summary>
	/// Met dans la file d'attente le nécessaire pour la création d'un index unique.
	/// </summary>
	/// <param name="tableSchema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	/// <param name="uniqueIndexName">Index unique.</param>
	/// <param name="fields">Colonnes de l'index.</param>
	protected void EnqueueCreateUniqueIndex(string tableSchema, string tableName, string uniqueIndexName, string fields)
	{
		EnqueueCreateUniqueIndex(tableSchema, tableName, uniqueIndexName, fields, null!, null!);
	}

	/// <summary>
	/// Met dans la file d'attente le nécessaire pour la création d'un index unique.
	/// </summary>
	/// <param name="tableSchema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	/// <param name="uniqueIndexName">Index unique.</param>
	/// <param name="fields">Colonnes de l'index.</param>
	/// <param name="options">Options Null si absentes.</param>
	/// <param name="fileGroup">Nom du fichier groupe Null si absent.</param>
	protected void EnqueueCreateUniqueIndex(string tableSchema, string tableName, string uniqueIndexName, string fields, string options, string fileGroup)
	{
		// Détermination de la formulation.
		var defOptions = string.Empty;
		if (!string.IsNullOrEmpty(options))
		{
			defOptions = "WITH (" + options + ")";
		}

		var defOnFileGroup = string.Empty;
		if (!string.IsNullOrEmpty(fileGroup))
		{
			defOnFileGroup = "ON [" + fileGroup + "]";
		}

		// Suppression des sauts de ligne inutiles.
		var chaine = $@"CREATE UNIQUE NONCLUSTERED INDEX {uniqueIndexName} 
                      ON {tableSchema}.{tableName} ({fields}) 
                      {defOptions}
                      {defOnFileGroup};".Flatten();

		Enqueue(chaine);
	}

	/// <summary>
	/// Met dans la file d'attente le nécessaire pour la création d'une clé primaire.
	/// </summary>
	/// <param name="tableSchema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	/// <param name="indexName">Index.</param>
	/// <param name="fields">Colonnes de l'index.</param>
	protected void EnqueueCreateClusteredIndex(string tableSchema, string tableName, string indexName, string fields)
	{
		EnqueueCreateClusteredIndex(tableSchema, tableName, indexName, fields, null!, null!);
	}

	/// <summary>
	/// Met dans la file d'attente le nécessaire pour la création d'une clé primaire.
	/// </summary>
	/// <param name="tableSchema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	/// <param name="indexName">Index.</param>
	/// <param name="fields">Colonnes de l'index.</param>
	/// <param name="options">Options Null si absentes.</param>
	/// <param name="fileGroup">Nom du fichier groupe Null si absent.</param>
	protected void EnqueueCreateClusteredIndex(string tableSchema, string tableName, string indexName, string fields, string options, string fileGroup)
	{
		// Détermination de la formulation.
		var defOptions = string.Empty;
		if (!string.IsNullOrEmpty(options))
		{
			defOptions = "WITH (" + options + ")";
		}

		var defOnFileGroup = string.Empty;
		if (!string.IsNullOrEmpty(fileGroup))
		{
			defOnFileGroup = "ON [" + fileGroup + "]";
		}

		// Suppression des sauts de ligne inutiles.
		var chaine = $@"CREATE CLUSTERED INDEX {indexName} 
                      ON {tableSchema}.{tableName} ({fields}) 
                      {defOptions}
                      {defOnFileGroup};".Flatten();

		Enqueue(chaine);
	}

	/// <summary>
	/// Met dans la file d'attente le nécessaire pour la création d'un index non cluster.
	/// </summary>
	/// <param name="tableSchema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	/// <param name="indexName">Index.</param>
	/// <param name="fields">Colonnes de l'index.</param>
	protected void EnqueueCreateIndex(string tableSchema, string tableName, string indexName, string fields)
	{
		EnqueueCreateIndex(tableSchema, tableName, indexName, fields, null!, null!);
	}

	/// <summary>
	/// Met dans la file d'attente le nécessaire pour la création d'un index non-cluster.
	/// </summary>
	/// <param name="tableSchema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	/// <param name="indexName">Index.</param>
	/// <param name="fields">Colonnes de l'index.</param>
	/// <param name="options">Options Null si absentes.</param>
	/// <param name="fileGroup">Nom du fichier groupe Null si absent.</param>
	protected void EnqueueCreateIndex(string tableSchema, string tableName, string indexName, string fields, string options, string fileGroup)
	{
		// Détermination de la formulation.
		var defOptions = string.Empty;
		if (!string.IsNullOrEmpty(options))
		{
			defOptions = "WITH (" + options + ")";
		}

		var defOnFileGroup = string.Empty;
		if (!string.IsNullOrEmpty(fileGroup))
		{
			defOnFileGroup = "ON [" + fileGroup + "]";
		}

		// Suppression des sauts de ligne inutiles.
		var chaine = $@"CREATE NONCLUSTERED INDEX {indexName} 
                      ON {tableSchema}.{tableName} ({fields}) 
                      {defOptions}
                      {defOnFileGroup};".Flatten();

		Enqueue(chaine);
	}

	/// <summary>
	/// Met dans la file d'attente le nécessaire pour la création d'un index non-cluster sur des colonnes incluses.
	/// </summary>
	/// <param name="tableSchema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	/// <param name="indexName">Index.</param>
	/// <param name="fields">Colonnes de l'index.</param>
	/// <param name="includes">Colonnes incluses.</param>
	protected void EnqueueCreateIndexWithIncludes(string tableSchema, string tableName, string indexName, string fields, string includes)
	{
		EnqueueCreateIndexWithIncludes(tableSchema, tableName, indexName, fields, includes, null!, null!);
	}

	/// <summary>
	/// Met dans la file d'attente le nécessaire pour la création d'un index non-cluster sur des colonnes incluses.
	/// </summary>
	/// <param name="tableSchema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	/// <param name="indexName">Index.</param>
	/// <param name="fields">Colonnes de l'index.</param>
	/// <param name="includes">Colonnes incluses.</param>
	/// <param name="options">Options Null si absentes.</param>
	/// <param name="fileGroup">Nom du fichier groupe Null si absent.</param>
	protected void EnqueueCreateIndexWithIncludes(string tableSchema, string tableName, string indexName, string fields, string includes, string options, string fileGroup)
	{
		// Détermination de la formulation.
		var defOptions = string.Empty;
		if (!string.IsNullOrEmpty(options))
		{
			defOptions = "WITH (" + options + ")";
		}

		var defOnFileGroup = string.Empty;
		if (!string.IsNullOrEmpty(fileGroup))
		{
			defOnFileGroup = "ON [" + fileGroup + "]";
		}

		// Suppression des sauts de ligne inutiles.
		var chaine = $@"CREATE NONCLUSTERED INDEX {indexName} 
                      ON {tableSchema}.{tableName} ({fields}) 
                      INCLUDE ({includes}) 
                      {defOptions}
                      {defOnFileGroup};".Flatten();

		Enqueue(chaine);
	}

	/// <summary>
	/// Met dans la file d'attente le nécessaire pour la création d'une clé étrangère.
	/// </summary>
	/// <param name="localTableSchema">Schéma de la table locale.</param>
	/// <param name="localTableName">Nom de la table locale.</param>
	/// <param name="foreignKeyName">Nom de la clé étrangère.</param>
	/// <param name="localFields">Coonées de la table locale.</param>
	/// <param name="foreignTableSchema">Schéma de la table distante.</param>
	/// <param name="foreignTableName">Nom de la table distante.</param>
	/// <param name="foreignFields">Coonées de la table distante.</param>
	/// <param name="onUpdateAction">Action en cas de mise à jour.</param>
	/// <param name="onDeleteAction">Action en cas de suppression.</param>
	protected void EnqueueCreateForeignKey(string localTableSchema, string localTableName, string foreignKeyName, string localFields,
		string foreignTableSchema, string foreignTableName, string foreignFields,
		ForeignKeyAction onUpdateAction, ForeignKeyAction onDeleteAction)
	{
		// Each action enum value is translated to its SQL keyword, for example CASCADE or NO
		// ACTION.
		var onUpdate = ForeignKeyHelper.GiveSqlAction(onUpdateAction);
		var onDelete = ForeignKeyHelper.GiveSqlAction(onDeleteAction);

		// Suppression des sauts de ligne inutiles.
		var chaine = $@"ALTER TABLE {localTableSchema}.{localTableName} ADD CONSTRAINT {foreignKeyName} 
                     FOREIGN KEY ({localFields}) 
                     REFERENCES {foreignTableSchema}.{foreignTableName} ({foreignFields}) 
                     ON UPDATE {onUpdate} ON DELETE {onDelete};".Flatten();

		Enqueue(chaine);
	}

	/// <summary>
	/// Met dans la file d'attente le nécessaire pour la suppression d'une clé étrangère.
	/// </summary>
	/// <param name="tableSchema">Schéma de la table.</param>
	/// <param name="tableName">Schéma de la table.</param>
	/// <param name="foreignKeyName">Nom de la clé étrangère.</param>
	protected void EnqueueDropForeignKey(string tableSchema, string tableName, string foreignKeyName)
	{
		Enqueue($"ALTER TABLE {tableSchema}.{tableName} DROP CONSTRAINT {foreignKeyName};");
	}

	/// <summary>
	/// Place dans la file d'attente le nécessaire pour le renseignement de la description d'une table.
	/// </summary>
	/// <remarks>
	/// On ne doit pas utiliser le Bulk Load avec Sqlcmd pour exécuter des scripts qui insèrent des DONNEES TEXTE.
	/// </remarks>
	/// <param name="schema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	/// <param name="description">Description à renseigner.</param>
	protected void EnqueueAddTableDescription(string schema, string tableName, string description)
	{
		// Only the description text is escaped; the schema and table names are inserted as given.
		Enqueue($"EXEC sp_addextendedproperty 'MS_Description', N'{SqlFormatPlainText(description)}', N'SCHEMA', N'{schema}', N'TABLE', N'{tableName}';");
	}

	/// <summary>
	/// Place dans la file d'attente le nécessaire pour la mise à jour de la description d'une table.
	/// </summary>
	/// <remarks>
	/// On ne doit pas utiliser le Bulk Load avec Sqlcmd pour exécuter des scripts qui insèrent des DONNEES TEXTE.
	/// </remarks>
	/// <param name="schema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	/// <param name="description">Description à renseigner.</param>
	protected void EnqueueUpdateTableDescription(string schema, string tableName, string description)
	{
		Enqueue($"EXEC sp_updateextendedproperty 'MS_Description', N'{SqlFormatPlainText(description)}', N'SCHEMA', N'{schema}', N'TABLE', N'{tableName}';");
	}

	/// <summary>
	/// Place dans la file d'attente le nécessaire pour la suppression de la description d'une table.
	/// </summary>
	/// <param name="schema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	protected void EnqueueDropTableDescription(string schema, string tableName)
	{
		// Dropping a description that does not exist raises an error, because there is no
		// existence check.
		Enqueue($"EXEC sp_dropextendedproperty 'MS_Description', N'SCHEMA', N'{schema}', N'TABLE', N'{tableName}';");
	}

	/// <summary>
	/// Place dans la file d'attente le nécessaire pour le renseignement de la description d'une colonne de table.
	/// </summary>
	/// <param name="schema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	/// <param name="columnName">Nom de la colonne à documenter.</param>
	/// <param name="description">Description à renseigner.</param>
	protected void EnqueueAddColumnDescription(string schema, string tableName, string columnName, string description)
	{
		// The procedure takes positional arguments: name, value, then level-0, level-1 and level-2
		// type and name pairs.
		Enqueue($"EXEC sp_addextendedproperty 'MS_Description', N'{SqlFormatPlainText(description)}', N'SCHEMA', N'{schema}', N'TABLE', N'{tableName}', N'COLUMN', N'{columnName}';");
	}

	/// <summary>
	/// Place dans la file d'attente le nécessaire pour la mise à jour de la description d'une colonne de table.
	/// </summary>
	/// <param name="schema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	/// <param name="columnName">Nom de la colonne à documenter.</param>
	/// <param name="description">Description à renseigner.</param>
	protected void EnqueueUpdateColumnDescription(string schema, string tableName, string columnName, string description)
	{
		Enqueue($"EXEC sp_updateextendedproperty 'MS_Description', N'{SqlFormatPlainText(description)}', N'SCHEMA', N'{schema}', N'TABLE', N'{tableName}', N'COLUMN', N'{columnName}';");
	}

	/// <summary>
	/// Supprime la description dans la file d'attente.
	/// </summary>
	/// <param name="schema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	/// <param name="columnName">Nom de la colonne à documenter.</param>
	protected void EnqueueDropColumnDescription(string schema, string tableName, string columnName)
	{
		Enqueue($"EXEC sp_dropextendedproperty 'MS_Description', N'SCHEMA', N'{schema}', N'TABLE', N'{tableName}', N'COLUMN', N'{columnName}';");
	}

	/// <summary>
	/// Enregistre dans la file d'attente la suppression d'une vue SQL-SERVER.
	/// </summary>
	/// <param name="schema">Schéma de la vue.</param>
	/// <param name="viewName">Nom de la vue.</param>
	/// <param name="bCheckExistence"><b>True</b> si vérifie l'existence si vue.</param>
	protected void EnqueueDropView(string schema, string viewName, bool bCheckExistence)
	{
		var chaine = $"DROP VIEW {schema}.{viewName};";
		if (bCheckExistence)
		{
			// The IsView test limits the check to views, so a table with the same name does not
			// match.
			chaine = $"IF EXISTS (SELECT * FROM dbo.sysobjects WHERE id = OBJECT_ID(N'{schema}.{viewName}') AND OBJECTPROPERTY(id, N'IsView') = 1) "
					 + chaine;
		}

		Enqueue(chaine);
	}

	/// <summary>
	/// Place dans la file d'attente le nécessaire pour le renseignement de la description d'une table.
	/// </summary>
	/// <param name="schema">Schéma de la vue.</param>
	/// <param name="viewName">Nom de la vue.</param>
	/// <param name="description">Description à renseigner.</param>
	protected void EnqueueAddViewDescription(string schema, string viewName, string description)
	{
		Enqueue($"EXEC sp_addextendedproperty 'MS_Description', N'{SqlFormatPlainText(description)}', N'SCHEMA', N'{schema}', N'VIEW', N'{viewName}';");
	}

	/// <summary>
	/// Place dans la file d'attente le nécessaire pour la mise à jour de la description d'une table.
	/// </summary>
	/// <param name="schema">Schéma de la vue.</param>
	/// <param name="viewName">Nom de la vue.</param>
	/// <param name="description">Description à renseigner.</param>
	protected void EnqueueUpdateViewDescription(string schema, string viewName, string description)
	{
		Enqueue($"EXEC sp_updateextendedproperty 'MS_Description', N'{SqlFormatPlainText(description)}', N'SCHEMA', N'{schema}', N'VIEW', N'{viewName}';");
	}

	/// <summary>
	/// Place dans la file d'attente le nécessaire pour la suppression de la description d'une table.
	/// </summary>
	/// <param name="schema">Schéma de la vue.</param>
	/// <param name="viewName">Nom de la vue.</param>
	protected void EnqueueDropViewDescription(string schema, string viewName)
	{
		Enqueue($"EXEC sp_dropextendedproperty 'MS_Description', N'SCHEMA', N'{schema}', N'VIEW', N'{viewName}';");
	}

	/// <summary>
	/// Place dans la file d'attente le nécessaire pour le renseignement de la description d'une colonne de table.
	/// </summary>
	/// <param name="schema">Schéma de la vue.</param>
	/// <param name="viewName">Nom de la vue.</param>
	/// <param name="columnName">Nom de la colonne à documenter.</param>
	/// <param name="description">Description à renseigner.</param>
	protected void EnqueueAddViewColumnDescription(string schema, string viewName, string columnName, string description)
	{
		Enqueue($"EXEC sp_addextendedproperty 'MS_Description', N'{SqlFormatPlainText(description)}', N'SCHEMA', N'{schema}', N'VIEW', N'{viewName}', N'COLUMN', N'{columnName}';");
	}

	/// <summary>
	/// Place dans la file d'attente le nécessaire pour la mise à jour de la description d'une colonne de table.
	/// </summary>
	/// <param name="schema">Schéma de la vue.</param>
	/// <param name="viewName">Nom de la vue.</param>
	/// <param name="columnName">Nom de la colonne à documenter.</param>
	/// <param name="description">Description à renseigner.</param>
	protected void EnqueueUpdateViewColumnDescription(string schema, string viewName, string columnName, string description)
	{
		Enqueue($"EXEC sp_updateextendedproperty 'MS_Description', N'{SqlFormatPlainText(description)}', N'SCHEMA', N'{schema}', N'VIEW', N'{viewName}', N'COLUMN', N'{columnName}';");
	}

	/// <summary>
	/// Supprime la description dans la file d'attente.
	/// </summary>
	/// <param name="schema">Schéma de la vue.</param>
	/// <param name="viewName">Nom de la vue.</param>
	/// <param name="columnName">Nom de la colonne à documenter.</param>
	protected void EnqueueDropViewColumnDescription(string schema, string viewName, string columnName)
	{
		Enqueue($"EXEC sp_dropextendedproperty 'MS_Description', N'SCHEMA', N'{schema}', N'VIEW', N'{viewName}', N'COLUMN', N'{columnName}';");
	}

	/// <summary>
	/// Enregistre dans la file d'attente la suppression d'une vue SQL-SERVER.
	/// </summary>
	/// <param name="schema">Schéma de la procédure.</param>
	/// <param name="procName">Nom de la procédure.</param>
	/// <param name="bCheckExistence"><b>True</b> si vérifie l'existence.</param>
	protected void EnqueueDropProcedure(string schema, string procName, bool bCheckExistence)
	{
		var chaine = $"DROP PROCEDURE {schema}.{procName};";
		if (bCheckExistence)
		{
			chaine = $"IF EXISTS (SELECT * FROM dbo.sysobjects WHERE id = OBJECT_ID(N'{schema}.{procName}') AND OBJECTPROPERTY(id, N'IsProcedure') = 1) "
					 + chaine;
		}

		Enqueue(chaine);
	}

	/// <summary>
	/// Place dans la file d'attente le nécessaire pour le renseignement de la description d'une table.
	/// </summary>
	/// <param name="schema">Schéma de la procédure.</param>
	/// <param name="procName">Nom de la procédure.</param>
	/// <param name="description">Description à renseigner.</param>
	protected void EnqueueAddProcedureDescription(string schema, string procName, string description)
	{
		Enqueue($"EXEC sp_addextendedproperty 'MS_Description', N'{SqlFormatPlainText(description)}', N'SCHEMA', N'{schema}', N'PROCEDURE', N'{procName}';");
	}

	/// <summary>
	/// Place dans la file d'attente le nécessaire pour la mise à jour de la description d'une table.
	/// </summary>
	/// <param name="schema">Schéma de la procédure.</param>
	/// <param name="procName">Nom de la procédure.</param>
	/// <param name="description">Description à renseigner.</param>
	protected void EnqueueUpdateProcedureDescription(string schema, string procName, string description)
	{
		Enqueue($"EXEC sp_updateextendedproperty 'MS_Description', N'{SqlFormatPlainText(description)}', N'SCHEMA', N'{schema}', N'PROCEDURE', N'{procName}';");
	}

	/// <summary>
	/// Place dans la file d'attente le nécessaire pour la suppression de la description d'une table.
	/// </summary>
	/// <param name="schema">Schéma de la procédure.</param>
	/// <param name="procName">Nom de la procédure.</param>
	protected void EnqueueDropProcedureDescription(string schema, string procName)
	{
		Enqueue($"EXEC sp_dropextendedproperty 'MS_Description', N'SCHEMA', N'{schema}', N'PROCEDURE', N'{procName}';");
	}

	/// <summary>
	/// Enregistre dans la file d'attente la suppression d'une fonction SQL-SERVER.
	/// </summary>
	/// <param name="schema">Schéma de la fonction.</param>
	/// <param name="funcName">Nom de la fonction.</param>
	/// <param name="bCheckExistence"><b>True</b> si vérifie l'existence si vue.</param>
	protected void EnqueueDropFunction(string schema, string funcName, bool bCheckExistence)
	{
		var chaine = $"DROP FUNCTION {schema}.{funcName};";
		if (bCheckExistence)
		{
			// This check uses INFORMATION_SCHEMA, whereas the other drop checks use sysobjects;
			// specific_name is compared with the name passed in.
			chaine = $"IF EXISTS (SELECT 1 FROM Information_schema.Routines WHERE Specific_schema = '{schema}' AND specific_name = '{funcName}' AND Routine_Type = 'FUNCTION') "
					 + chaine;
		}

		Enqueue(chaine);
	}

	/// <summary>
	/// Place dans la file d'attente le nécessaire pour le renseignement de la description d'une table.
	/// </summary>
	/// <param name="schema">Schéma de la fonction.</param>
	/// <param name="funcName">Nom de la fonction.</param>
	/// <param name="description">Description à renseigner.</param>
	protected void EnqueueAddFunctionDescription(string schema, string funcName, string description)
	{
		Enqueue($"EXEC sp_addextendedproperty 'MS_Description', N'{SqlFormatPlainText(description)}', N'SCHEMA', N'{schema}', N'FUNCTION', N'{funcName}';");
	}

	/// <summary>
	/// Place dans la file d'attente le nécessaire pour la mise à jour de la description d'une table.
	/// </summary>
	/// <param name="schema">Schéma de la fonction.</param>
	/// <param name="funcName">Nom de la fonction.</param>
	/// <param name="description">Description à renseigner.</param>
	protected void EnqueueUpdateFunctionDescription(string schema, string funcName, string description)
	{
		Enqueue($"EXEC sp_updateextendedproperty 'MS_Description', N'{SqlFormatPlainText(description)}', N'SCHEMA', N'{schema}', N'FUNCTION', N'{funcName}';");
	}

	/// <summary>
	/// Place dans la file d'attente le nécessaire pour la suppression de la description d'une table.
	/// </summary>
	/// <param name="schema">Schéma de la fonction.</param>
	/// <param name="funcName">Nom de la fonction.</param>
	protected void EnqueueDropFunctionDescription(string schema, string funcName)
	{
		Enqueue($"EXEC sp_dropextendedproperty 'MS_Description', N'SCHEMA', N'{schema}', N'FUNCTION', N'{funcName}';");
	}

	/// <summary>
	/// Enregistre dans la file d'attente la suppression d'un trigger SQL-SERVER.
	/// </summary>
	/// <param name="schema">Schéma du trigger.</param>
	/// <param name="trName">Nom du trigger.</param>
	/// <param name="bCheckExistence"><b>True</b> si vérifie l'existence si vue.</param>
	protected void EnqueueDropTrigger(string schema, string trName, bool bCheckExistence)
	{
		var chaine = $"DROP TRIGGER {schema}.{trName};";
		if (bCheckExistence)
		{
			chaine = $"IF EXISTS (SELECT * FROM dbo.sysobjects WHERE id = OBJECT_ID(N'{schema}.{trName}') AND OBJECTPROPERTY(id, N'IsTrigger') = 1) "
					 + chaine;
		}

		Enqueue(chaine);
	}

	/// <summary>
	/// Place dans la file d'attente le nécessaire pour le renseignement de la description d'un trigger.
	/// </summary>
	/// <param name="schema">Schéma du trigger.</param>
	/// <param name="tableName">Nom de la table.</param>
	/// <param name="trName">Nom du trigger.</param>
	/// <param name="description">Description à renseigner.</param>
	protected void EnqueueAddTriggerDescription(string schema, string tableName, string trName, string description)
	{
		// A trigger is documented at level 2 under its table, so the table name is required as
		// well as the trigger name.
		Enqueue($"EXEC sp_addextendedproperty 'MS_Description', N'{SqlFormatPlainText(description)}', N'SCHEMA', N'{schema}', N'TABLE', N'{tableName}', N'TRIGGER', N'{trName}';");
	}

	/// <summary>
	/// Place dans la file d'attente le nécessaire pour la mise à jour de la description d'un trigger.
	/// </summary>
	/// <param name="schema">Schéma du trigger.</param>
	/// <param name="tableName">Nom de la tble.</param>
	/// <param name="trName">Nom du trigger.</param>
	/// <param name="description">Description à renseigner.</param>
	protected void EnqueueUpdateTriggerDescription(string schema, string tableName, string trName, string description)
	{
		Enqueue($"EXEC sp_updateextendedproperty 'MS_Description', N'{SqlFormatPlainText(description)}', N'SCHEMA', N'{schema}', N'TABLE', N'{tableName}', N'TRIGGER', N'{trName}';");
	}

	/// <summary>
	/// Place dans la file d'attente le nécessaire pour la suppression de la description d'un trigger.
	/// </summary>
	/// <param name="schema">Schéma du trigger.</param>
	/// <param name="tableName">Nom de la table.</param>
	/// <param name="trName">Nom du trigger.</param>
	protected void EnqueueDropTriggerDescription(string schema, string tableName, string trName)
	{
		Enqueue($"EXEC sp_dropextendedproperty 'MS_Description', N'SCHEMA', N'{schema}', N'TABLE', N'{tableName}', N'TRIGGER', N'{trName}';");
	}

	/// <summary>
	/// Met dans la file d'attente, le nécessaire pour le l'accès spécial à la table.
	/// </summary>
	/// <param name="schema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	protected void EnqueueIdentityInsertEnable(string schema, string tableName)
	{
		// Only one table per session can have IDENTITY_INSERT set to ON, so each enable call
		// should be paired with a disable call before the next table is enabled.
		Enqueue($"SET IDENTITY_INSERT {schema}.{tableName} ON;");
	}

	/// <summary>
	/// Met dans la file d'attente, le nécessaire pour le l'accès normal à la table.
	/// </summary>
	/// <param name="schema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	protected void EnqueueIdentityInsertDisable(string schema, string tableName)
	{
		Enqueue($"SET IDENTITY_INSERT {schema}.{tableName} OFF;");
	}

	/// <summary>
	/// Crée une commande qui va créer le schema de la base de données.
	/// </summary>
	/// <param name="schemaName">Nom du schema.</param>
	/// <param name="userAuthorization">Compte utilisateur autorisé sur le schema.</param>
	protected void EnqueueCreateSchema(string schemaName, string userAuthorization)
	{
		// The owner name is bracketed, but the schema name is not.
		Enqueue($"CREATE SCHEMA {schemaName} AUTHORIZATION [{userAuthorization}];");
	}

	/// <summary>
	/// Crée une commande qui va supprimer un schema de la base de données.
	/// </summary>
	/// <param name="schemaName">Nom du schema.</param>
	/// <param name="bCheckExistence"><b>True</b> si vérifie l'existence.</param>
	protected void EnqueueDropSchema(string schemaName, bool bCheckExistence)
	{
		var chaine = "DROP SCHEMA [" + schemaName + "];";
		if (bCheckExistence)
		{
			// The schema must hold no objects, or DROP SCHEMA fails even when the existence check
			// passes.
			chaine = "IF EXISTS (SELECT * FROM sys.schemas WHERE name = '" + schemaName + "') " + chaine;
		}

		Enqueue(chaine);
	}

	/// <summary>
	/// Crée une commande qui va créer un synonyme.
	/// </summary>
	/// <param name="synSchemaName">Nom du schéma où est installé le synonyme.</param>
	/// <param name="remoteDbName">Nom de la base de données distante.</param>
	/// <param name="remoteSchemaName">Nom du schéma distant.</param>
	/// <param name="remoteObjectName">Nom de l'objet distant.</param>
	protected void EnqueueCreateSynonym(string synSchemaName, string remoteDbName, string remoteSchemaName, string remoteObjectName)
	{
		// The synonym name combines the remote schema and object names, so for dbo and Client it
		// becomes synSchemaName.dbo_Client.
		var chaine = @$"CREATE SYNONYM {synSchemaName}.{remoteSchemaName}_{remoteObjectName} 
                   FOR {remoteDbName}.{remoteSchemaName}.{remoteObjectName};";

		Enqueue(chaine.Flatten());
	}

	/// <summary>
	/// Crée une commande qui va supprimer un schema de la base de données.
	/// </summary>
	/// <param name="schemaName">Nom du schéma où est installé le synonyme.</param>
	/// <param name="synonymName">Nom du synonyme.</param>
	/// <param name="bCheckExistence"><b>True</b> si vérifie l'existence.</param>
	protected void EnqueueDropSynonym(string schemaName, string synonymName, bool bCheckExistence)
	{
		if (bCheckExistence)
		{
			// The {2} placeholder inserts " IF EXISTS" directly after DROP SYNONYM, which is where
			// T-SQL expects it.
			Enqueue("DROP SYNONYM{2} {0}.{1};".ToFormatInvariant(schemaName, synonymName, " IF EXISTS"));
		}
		else
		{
			Enqueue("DROP SYNONYM{2} {0}.{1};".ToFormatInvariant(schemaName, synonymName, string.Empty));
		}
	}

	/// <summary>
	/// Enqueue la désactivation des index (non cluster).
	/// </summary>
	/// <param name="schema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	protected void EnqueueTableDisableAllNonClusteredIndex(string schema, string tableName)
	{
		// Identification des index non cluster et qui sont actifs.
		var commande = @"SELECT I.name 
                      FROM sys.indexes I
                      INNER JOIN sys.tables T ON I.object_id = T.object_id
                      INNER JOIN sys.schemas S ON T.schema_id = S.schema_id
                      WHERE I.type_desc = 'NONCLUSTERED'
                      AND I.name IS NOT NULL
                      AND S.name = @schema
                      AND T.name = @tableName
                      AND I.is_disabled = 0;";
		// The catalog is read when the command is queued, not when it runs, so the index list
		// reflects the state before the update is applied.
		var index = DB.Query(commande, new { schema, tableName });
		// A null result queues nothing; an empty result also queues nothing, because the loop does
		// not run.
		if (index == null)
		{
			return;
		}

		int cpt = 0;
		foreach (var item in index)
		{
			string nom = item.name;
			// The first index carries a start message and the last one an end message; with only
			// one index, only the start message is used.
			if (cpt == 0)
			{
				Enqueue("ALTER INDEX {2} ON {0}.{1} DISABLE;".ToFormatInvariant(schema, tableName, nom),
						"Début de désactivation des index (non cluster) de la table " + schema + "." + tableName);
			}
			else if (cpt == index.Count() - 1)
			{
				Enqueue("ALTER INDEX {2} ON {0}.{1} DISABLE;".ToFormatInvariant(schema, tableName, nom),
						string.Empty,
						"Fin de désactivation des index (non cluster) de la table " + schema + "." + tableName);
			}
			else
			{
				Enqueue("ALTER INDEX {2} ON {0}.{1} DISABLE;".ToFormatInvariant(schema, tableName, nom));
			}

			cpt++;
		}
	}

	/// <summary>
	/// Enqueue la reconstruction des index (non cluster) inactifs.
	/// </summary>
	/// <param name="schema">Schéma de la table.</param>
	/// <param name="tableName">Nom de la table.</param>
	protected void EnqueueTableRebuildAllNonClusteredIndex(string schema, string tableName)
	{
		// Identification des index non cluster et qui sont désactivés.
		var commande = @"SELECT I.name 
                      FROM sys.indexes I
                      INNER JOIN sys.tables T ON I.object_id = T.object_id
                      INNER JOIN sys.schemas S ON T.schema_id = S.schema_id
                      WHERE I.type_desc = 'NONCLUSTERED'
                      AND I.name IS NOT NULL
                      AND S.name = @schema
                      AND T.name = @tableName
                      AND I.is_disabled = 1;";
		// Only disabled nonclustered indexes are selected, so this step undoes the matching
		// disable step; REBUILD also turns the index back on.
		var index = DB.Query(commande, new { schema, tableName });
		if (index == null)
		{
			return;
		}

		int cpt = 0;
		foreach (var item in index)
		{
			string nom = item.name;
			// The start and end messages are placed the same way as in the disable step.
			if (cpt == 0)
			{
				Enqueue("ALTER INDEX {2} ON {0}.{1} REBUILD;".ToFormatInvariant(schema, tableName, nom),
						"Début de reconstruction des index (non cluster) de la table " + schema + "." + tableName);
			}
			else if (cpt == index.Count() - 1)
			{
				Enqueue("ALTER INDEX {2} ON {0}.{1} REBUILD;".ToFormatInvariant(schema, tableName, nom),
						string.Empty,
						"Fin de reconstruction des index (non cluster) de la table " + schema + "." + tableName);
			}
			else
			{
				Enqueue("ALTER INDEX {2} ON {0}.{1} REBUILD;".ToFormatInvariant(schema, tableName, nom));
			}

			cpt++;
		}
	}

	/// <summary>
	/// Formates texte plain to SQL-SERVER markup. 1 ' char is added for ' chars.
	/// </summary>
	/// <param name="plainText">Text à formater.</param>
	/// <returns>Text formatté.</returns>
	private static string SqlFormatPlainText(string plainText)
	{
		// Null or empty input returns an empty string, so callers get '' and never a null.
		if (string.IsNullOrEmpty(plainText))
		{
			return string.Empty;
		}

		// In T-SQL a single quote inside a string literal is written as two single quotes, for
		// example O'Neil becomes O''Neil.
		plainText = plainText.Replace("'", "''");
		return plainText;
	}
}
