using LiteDB;
using VRC.PackageManagement.Core;
using Project = VRC.CreatorCompanion.Core.Models.Project;

namespace VRC.CreatorCompanion.Core
{
    public class VCCDatabase
    {
        public static VCCDatabase Instance { get; } = new VCCDatabase();

        private LiteDatabase _database;

        /// <summary>
        /// A new collection handle is fetched on each access. Before Initialize or after
        /// Disconnect, _database is null and this throws.
        /// </summary>
        public ILiteCollection<Project> ProjectsCollection => _database.GetCollection<Project>("projects");

        public ILiteCollection<UnityVersion> UnityVersionCollection => _database.GetCollection<UnityVersion>("unityVersions");

        public void Initialize()
        {
            // Connect replaces _database without disposing the old one, so Reload disconnects
            // first. SyncWithSettings runs only once the database is open.
            Connect();
            UnityVersions.SyncWithSettings();
        }

        public void Teardown() => Disconnect();

        public void Disconnect()
        {
            // Can be called repeatedly or before any Connect.
            _database?.Dispose();
            _database = null;
        }

        public void Reload()
        {
            Disconnect();
            Initialize();
        }

        private void Connect()
        {
            var mapper = new BsonMapper();
            // LiteDB ignores UnityVersion's [BsonCtor]: its _id parameter matches no member name
            mapper.Entity<UnityVersion>().Ctor(doc => new UnityVersion(doc["_id"].AsObjectId, doc["Path"].AsString, doc["Version"].AsString, doc["LoadedFromHub"].AsBoolean));
            _database = new LiteDatabase(new ConnectionString(Constants.DatabasePath), mapper);
        }
    }
}
