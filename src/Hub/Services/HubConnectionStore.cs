/*
 * Persists the hub's companion connections in the database. Load returns the stored clients. When
 * there are none, it imports the old connections.json from the user's application data folder and
 * writes each entry to the database. Save upserts each given connection and then deletes every
 * stored client whose id was not in the list, so the database ends up matching that list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using WelneLia.Companion.Api.Models;

namespace WelneLia.Hub.Services
{
    internal static class HubConnectionStore
    {
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        private static string LegacyJsonPath
        {
            get
            {
                string root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(root, "WelneLia", "Hub", "connections.json");
            }
        }

        public static List<CompanionConnection> Load(HubDatabaseService database)
        {
            if (database == null)
                throw new ArgumentNullException(nameof(database));

            List<CompanionConnection> existing = database.LoadClients();
            if (existing.Count > 0)
                return existing;

            // The legacy file is left in place, so if the database is later emptied, for example
            // by saving an empty list, the next Load imports it again.
            List<CompanionConnection> legacy = LoadLegacyJson();
            foreach (CompanionConnection connection in legacy)
            {
                database.SaveClient(connection);
            }

            return legacy;
        }

        public static void Save(HubDatabaseService database, IEnumerable<CompanionConnection> connections)
        {
            if (database == null)
                return;

            // Ids match case-insensitively: with stored ids a, b and c and a list holding A and c,
            // only b is deleted.
            HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (CompanionConnection connection in connections ?? Enumerable.Empty<CompanionConnection>())
            {
                if (connection == null)
                    continue;

                database.SaveClient(connection);
                ids.Add(connection.Id);
            }

            foreach (CompanionConnection stored in database.LoadClients())
            {
                if (!ids.Contains(stored.Id))
                    database.DeleteClient(stored.Id);
            }
        }

        private static List<CompanionConnection> LoadLegacyJson()
        {
            try
            {
                if (!File.Exists(LegacyJsonPath))
                    return new List<CompanionConnection>();

                string json = File.ReadAllText(LegacyJsonPath);
                if (string.IsNullOrWhiteSpace(json))
                    return new List<CompanionConnection>();

                // A JSON literal null deserializes to null and becomes an empty list; read or
                // parse errors fall to the catch and also give an empty list.
                return Serializer.Deserialize<List<CompanionConnection>>(json) ?? new List<CompanionConnection>();
            }
            catch
            {
                return new List<CompanionConnection>();
            }
        }
    }
}
