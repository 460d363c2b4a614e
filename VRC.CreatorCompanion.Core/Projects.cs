/*
 * Keeps the database's project collection in step with the settings' userProjects list.
 * SyncWithSettings deletes rows whose path is no longer in settings, removes invalid paths from
 * settings, inserts missing paths and ensures an index on Path. RemoveInvalidProjects works from
 * the database side: it deletes rows whose folder is no longer a Unity project and drops those
 * paths from settings.
 */
using LiteDB;
using System;
using System.Collections.Generic;
using System.Linq;
using VRC.PackageManagement;
using VRC.PackageManagement.Core;
using Project = VRC.CreatorCompanion.Core.Models.Project;

namespace VRC.CreatorCompanion.Core
{
    public class Projects
    {
        public static void SyncWithSettings()
        {
            var settings = Settings.Load();

            //Delete any projects that aren't in the settings
            foreach (var project in VCCDatabase.Instance.ProjectsCollection.Query().Where(project => !settings.userProjects.Contains(project.Path)).ToList())
            {
                // The query is materialized with ToList first, so deletes happen after the
                // matching rows have been read.
                VCCDatabase.Instance.ProjectsCollection.Delete(project.ProjectId);
            }

            //Project paths that are in the settings and not in the db.
            var projectsCol = VCCDatabase.Instance.ProjectsCollection;

            int i = 0;
            // Loops over an array snapshot, so the loop is unaffected if RemoveProject changes
            // userProjects.
            foreach (string path in settings.userProjects.ToArray())
            {
                var projectData = new VRC.PackageManagement.Core.Types.UnityProject(path);

                if (!projectData.valid)
                {
                    settings.RemoveProject(path);
                    continue;
                }

                //If the path isn't in the DB then add it with some offset so they relatively sort in order of the settings
                if (projectsCol.FindOne(p => p.Path == path) == null)
                {
                    // Example: three new paths get creation times now, now minus 1s and now minus
                    // 2s. i only advances on an insert, so paths already in the database use no
                    // offset.
                    Project p = new Project(projectData, DateTime.Now - TimeSpan.FromSeconds(i));
                    projectsCol.Insert(p);
                    i++;
                }
            }

            //Make sure index on path exists
            projectsCol.EnsureIndex(p => p.Path);
        }

        public static int RemoveInvalidProjects()
        {
            HashSet<string> projectsToRemove = new HashSet<string>();

            foreach (Project project in VCCDatabase.Instance.ProjectsCollection.FindAll().ToList())
            {
                if (!Utilities.FolderIsUnityProject(project.Path))
                {
                    projectsToRemove.Add(project.Path);
                    VRCLibLogger.LogInfo($"Project at {project.Path} is missing or invalid, removing it.");
                }
            }

            // A single DeleteMany runs after the scan. Settings are loaded and edited only when
            // something was removed, and the return value is the number of distinct paths removed.
            VCCDatabase.Instance.ProjectsCollection.DeleteMany(p => projectsToRemove.Contains(p.Path));

            if (projectsToRemove.Count > 0)
            {
                VRCLibLogger.LogInfo($"Removed {projectsToRemove.Count} invalid projects");
                var settings = Settings.Load();
                foreach (var path in projectsToRemove)
                {
                    settings.RemoveProject(path);
                }
            }

            return projectsToRemove.Count;
        }
    }
}
