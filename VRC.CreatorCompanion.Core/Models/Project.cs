using System;
using System.Collections.Generic;
using System.Linq;
using LiteDB;
using VRC.PackageManagement.Core.Types;

namespace VRC.CreatorCompanion.Core.Models
{
    /// <summary>
    /// Stored in LiteDB. UnityVersionInstalled is not persisted and must be set again through
    /// CheckInstalledUnityVersion after each load.
    /// </summary>
    public class Project
    {
        public Project()
        {
        }

        public Project(string path)
        {
            ReadFolder(new UnityProject(path));
            LastModified = DateTime.Now;
        }

        /// <summary>
        /// Only project.Path is used; the folder is read again. The chained constructor sets
        /// LastModified to Now, which is then overwritten with the given value.
        /// </summary>
        public Project(UnityProject project, DateTime lastModified) : this(project.Path)
        {
            LastModified = lastModified;
        }

        public ObjectId ProjectId { get; set; }
        public string Path { get; set; } = "";
        public string Name { get; set; } = "";
        public string UnityVersion { get; set; } = "";
        public DateTime LastModified { get; set; }
        public bool Favorite { get; set; }

        [BsonIgnore]
        public bool UnityVersionInstalled { get; set; }

        public void UpdateFromUnityProject(UnityProject project)
        {
            ReadFolder(project);
            VCCDatabase.Instance.ProjectsCollection.Update(this);
        }

        private void ReadFolder(UnityProject project)
        {
            Path = project.Path;
            // Trailing separators are trimmed so "C:/Projects/MyGame/" gives "MyGame" instead of
            // "".
            Name = System.IO.Path.GetFileName(project.Path.TrimEnd('/', '\\'));
            UnityVersion = project.UnityVersion;
        }

        public void UpdateLastModified()
        {
            LastModified = DateTime.Now;
            VCCDatabase.Instance.ProjectsCollection.Update(this);
        }

        public void CheckInstalledUnityVersion(List<UnityVersion> unityVersions)
        {
            // Exact string match, so the version strings must have the same form, for example
            // "2022.3.22f1".
            UnityVersionInstalled = unityVersions.Any(v => v.Version == UnityVersion);
        }

        /// <summary>
        /// Both conversions build new objects from the path alone. ProjectId, Favorite and
        /// LastModified are not carried over; a new Project gets Now.
        /// </summary>
        public static explicit operator UnityProject(Project project) => new UnityProject(project.Path);

        public static explicit operator Project(UnityProject project) => new Project(project.Path);
    }
}
