/*
 * Describes an installed Unity editor as a LiteDB record with an id, executable path, version and
 * a LoadedFromHub flag. The shorter constructors chain toward the BsonCtor one, generating a new
 * ObjectId and, when no version is given, reading it from the path.
 */
using System.IO;
using VRC.PackageManagement.Core.Types;
using VRC.PackageManagement.Resolvers;
using Project = VRC.CreatorCompanion.Core.Models.Project;
using VRC.PackageManagement.Core;
using LiteDB;
using System;
using VRC.PackageManagement.Unity;

namespace VRC.CreatorCompanion.Core
{
    public class UnityVersion
    {
        public ObjectId UnityVersionId { get; }
        public string Path { get; }
        public string Version { get; set; }
        public bool LoadedFromHub { get; set; }
        [BsonCtor]
        public UnityVersion(ObjectId _id, string path, string version, bool loadedFromHub = false)
        {
            UnityVersionId = _id;
            Path = path;
            Version = version;
            LoadedFromHub = loadedFromHub;
        }
        public UnityVersion(string path, string version, bool loadedFromHub = false) : this(ObjectId.NewObjectId(), path, version, loadedFromHub)
        {
        }

        public UnityVersion(string path, bool loadedFromHub = false) : this(path,
            GetVersionFromPath(path), loadedFromHub)
        {
        }

        /// <summary>
        /// Returns null when UnityEditorList cannot read a version from the path, so Version may be
        /// null.
        /// </summary>
        private static string GetVersionFromPath(string path)
        {
            if (UnityEditorList.TryGetVersionFromPath(path, out string version))
            {
                return version;
            }

            return null;
        }
    }
}
