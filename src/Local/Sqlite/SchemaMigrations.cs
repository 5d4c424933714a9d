/*
 * Builds the SQL statements for the current schema, hashes them with MD5 and brings an SQLite
 * database up to the current schema version. The static constructor generates the statements once
 * and stores their hex checksum, which VerifySchema compares against the checksum recorded for
 * CurrentSchemaVersion. RunMigrations either creates every table from those statements on a fresh
 * database or invokes the attribute-tagged migration methods above the database's version, in
 * ascending order. The ObjectModels table gets one column for each distinct property name across
 * the top-level object model types.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

using Hyena;

using Selbevio.Data;

using Sqlite;

namespace Selbevio.Local.Sqlite
{
	public static class SchemaMigrations
	{
		const string TAG = "SchemaMigrations";
		const int CURRENT_SCHEMA_VERSION = 2;

		/// <summary>
		/// Keyed by schema version; the value is the lowercase hex MD5 of that version's generated
		/// statements, so any change to model properties or their column types changes the computed
		/// checksum.
		/// </summary>
		static Dictionary<int, string> SCHEMA_VERSIONS = new Dictionary<int, string> {
			{1, "984e3b54ed9ab380d14c42dee8f0ee6c"},
			{2, "cadb49ba93b396f0acb7d1ce3701f02a"}
		};
		
		static List<string> current_schema_definitions;
		
		/// <summary>
		/// Statements are hashed as one continuous stream with no separator, so the checksum covers
		/// both their text and their order.
		/// </summary>
		static SchemaMigrations ()
		{
			current_schema_definitions = new List<string> (GenerateCurrentSchema ());

			var md5 = MD5.Create ();
			for (int i = 0, count = current_schema_definitions.Count; i < count; i++) {
				var input = Encoding.UTF8.GetBytes (current_schema_definitions[i]);
				// Only the last statement goes through TransformFinalBlock, which completes the
				// hash so md5.Hash can be read.
				if (i < count - 1) {
					md5.TransformBlock (input, 0, input.Length, input, 0);
				} else {
					md5.TransformFinalBlock (input, 0, input.Length);
				}
			}
			
			var md5_checksum = new StringBuilder ();
			foreach (var b in md5.Hash) {
				// Two lowercase hex digits per byte give a 32-character string for the 16-byte MD5
				// hash.
				md5_checksum.AppendFormat ("{0:x2}", b);
			}
			
			CurrentSchemaDefinitionsChecksum = md5_checksum.ToString ();
		}
		
		public static string CurrentSchemaDefinitionsChecksum { get; private set; }
		
		public static int CurrentSchemaVersion {
			get { return CURRENT_SCHEMA_VERSION; }
		}
		
		public static bool VerifySchema ()
		{
			string recorded_checksum;
			// A current version with no recorded entry fails verification.
			if (!SCHEMA_VERSIONS.TryGetValue (CurrentSchemaVersion, out recorded_checksum)) {
				return false;
			}

			return recorded_checksum == CurrentSchemaDefinitionsChecksum;
		}

		public static void RunMigrations (SqliteConnection connection, int userVersion)
		{
			// A version of zero or below is treated as an empty database: all current statements
			// run and no migrations are applied.
			if (userVersion <= 0) {
				foreach (var definition in current_schema_definitions) {
					connection.CreateCommand (definition).ExecuteNonQuery ();
				}
				return;
			} else if (userVersion == CurrentSchemaVersion) {
				return;
			}
			
			// Collects private static methods carrying MigrationAttribute, keeps those whose
			// version is above userVersion and invokes them in ascending order with the connection
			// as the only argument. For example, userVersion 1 runs Migration(2) only. Only the
			// first attribute on each method is read.
			foreach (var migration in typeof (SchemaMigrations).GetMethods (BindingFlags.Static | BindingFlags.NonPublic)
				   .Select(method => new { method, attrs = method.GetCustomAttributes (typeof (MigrationAttribute), false) } )
				   .Where (a => a.attrs != null && a.attrs.Length > 0)
				   .Select (a => new { a, version = ((MigrationAttribute)a.attrs[0]).Version })
				   .Where (a => a.version > userVersion)
				   .OrderBy (a => a.version)
				   .Select (a => new { a.a.method, a.version })) {
				Log.Info (TAG, "Performing v{0} migration", migration.version);
				migration.method.Invoke (null, new object[] { connection });
			}
		}

		class MigrationAttribute : Attribute
		{
			public MigrationAttribute (int version)
			{
				Version = version;
			}

			public int Version { get; private set; }
		}
		
		#region Migrations
		
		/// <summary>
		/// Rebuilds ObjectKeys by copy, drop and rename; SELECT * relies on the old table having
		/// the same two columns in the same order.
		/// </summary>
		[Migration (2)]
		private static void Migration_v1_to_v2 (SqliteConnection connection)
		{
			connection.CreateCommand ("CREATE TABLE NewObjectKeys (ObjectKey TEXT NOT NULL, ParentObjectKey TEXT)")
					  .ExecuteNonQuery ();

			connection.CreateCommand ("INSERT INTO NewObjectKeys SELECT * FROM ObjectKeys")
					  .ExecuteNonQuery ();

			connection.CreateCommand ("DROP TABLE ObjectKeys")
					  .ExecuteNonQuery ();

			connection.CreateCommand ("ALTER TABLE NewObjectKeys RENAME TO ObjectKeys")
					  .ExecuteNonQuery ();
		}

		#endregion
		
		private static IEnumerable<string> GenerateCurrentSchema ()
		{
			yield return "CREATE TABLE ObjectKeys (ObjectKey TEXT NOT NULL,ParentObjectKey TEXT)";
			
			var builder = new StringBuilder ();
			var query = ObjectModelReflection.TopLevelObjectModelTypes
				.SelectMany (type => ObjectModelReflection.GetDotNetNamedPropertiesForType (type),
				             (type, prop) => prop.Value.Property)
				.Distinct ();

			var properties = new Dictionary<string, PropertyInfo> ();
			foreach (var property in query) {
				PropertyInfo other;
				// One column can hold only one type, so a name reused with a different type
				// throws, while the same type simply shares the column.
				if (properties.TryGetValue (property.Name, out other) && property.PropertyType != other.PropertyType) {
					throw new Exception (string.Format ("different classes have same property with differing types: {0}.{1} ({2}) vs {3}.{4} ({5})",
					                                    property.DeclaringType.FullName, property.Name, property.PropertyType,
					                                    other.DeclaringType.FullName, other.Name, other.PropertyType));
				}
				properties[property.Name] = property;
			}

			builder.Append ("CREATE TABLE ObjectModels (Type TEXT NOT NULL, ObjectKey TEXT PRIMARY KEY NOT NULL, RootObjectKey TEXT, ");

			foreach (var property in properties) {
				switch (property.Value.Name) {
				// These names are already written as fixed columns in the prefix.
				case "ObjectKey":
				case "RootObjectKey":
				case "Type":
					continue;
				default:
					break;
				}

				builder.AppendFormat ("{0} {1}, ", property.Value.Name, SqliteTypeConverter.GetSqliteColumnType (property.Value.PropertyType));
			}

			// Removes the trailing ", " after the last column, or after the prefix if no property
			// columns were added.
			builder.Length -= 2;
			builder.Append (");");
			
			yield return builder.ToString ();
		}
	}
}
