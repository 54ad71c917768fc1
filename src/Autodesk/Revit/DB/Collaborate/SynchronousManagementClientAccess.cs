/*
 * Provides blocking versions of the ManagementClientWrapper calls for projects, models and users:
 * each waits by reading Result or calling Wait, so the caller's thread stays blocked until the
 * request ends, and failures surface as AggregateException. Some helpers combine calls, matching
 * models by id or name within a project or across all projects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Collaborate.Interface;

namespace Autodesk.Revit.DB.Collaborate
{
	public class SynchronousManagementClientAccess
	{
		public static bool HasModelAccess(Guid projectId, Guid modelId)
		{
			// An empty project id returns false without calling the server.
			if (Guid.Empty == projectId) return false;
            var modelsTask = ManagementClientWrapper.GetModelsAsync(projectId);
            var models = modelsTask.Result;
			if (models == null) return false;
			foreach (var model in models)
			{
				if (model.Id == modelId) return true;
			}
			return false;
		}

		public static IProject AddProject(string projectName)
		{
            var project = new IProject
			{
				Name = projectName
			};
            var projectTask = ManagementClientWrapper.AddProjectAsync(project);
            var result = projectTask.Result;
			return result;
		}

		public static Guid CreateProject(string projectName)
		{
            var result = AddProject(projectName);
			// A null result from AddProject maps to Guid.Empty, so callers can check for failure
			// without handling null.
			if (result != null) return result.Id;
			return Guid.Empty;
		}

		public static IEnumerable<IProject> GetProjects()
		{
            var projectTask = ManagementClientWrapper.GetProjectsAsync();
            var result = projectTask.Result;
			return result;
		}

        public static IProject GetProject(Guid projectId)
        {
            var projectTask = ManagementClientWrapper.GetProjectAsync(projectId);
            var result = projectTask.Result;
            return result;
        }

		public static Guid GetModelId(Guid projectId, string modelName)
		{
            // Both requests start before either is waited on, so the project and model fetches can
            // overlap.
            var projectTask = ManagementClientWrapper.GetProjectAsync(projectId);
            var modelsTask = ManagementClientWrapper.GetModelsAsync(projectId);
            var project = projectTask.Result;
			var models = modelsTask.Result;
			// If no model has that exact name, FirstOrDefault returns Guid.Empty. If several share
			// the name, the first in list order wins.
			var modelId = models.Where(m => m.Name == modelName).Select(m => m.Id).FirstOrDefault();
			return modelId;
		}

        public static void GetProjectAndModelName(Guid projectId, Guid modelId, out string projectName, out string modelName)
        {
            // Out parameters start as "" so they hold a value even if a later Result read throws.
            projectName = "";
            modelName = "";

            var projectTask = ManagementClientWrapper.GetProjectAsync(projectId);
            var modelsTask = ManagementClientWrapper.GetModelsAsync(projectId);
            var project = projectTask.Result;
            projectName = project.Name;
            var modelsResult = modelsTask.Result;

            var query = from m in modelsResult
                        where m.Id == modelId
                        select m.Name;

            // DefaultIfEmpty("") makes modelName "" when no model in the project has modelId.
            modelName = query.DefaultIfEmpty("").First();
        }

		public static IEnumerable<IModel> GetModels(Guid projectId)
		{
            var modelsTask = ManagementClientWrapper.GetModelsAsync(projectId);
            var result = modelsTask.Result;
			return result;
		}

		public static string GetProjectName(Guid projectId)
		{
            var projectTask = ManagementClientWrapper.GetProjectAsync(projectId);
            var result = projectTask.Result;
			return result.Name;
		}

		public static string GetModelName(Guid modelId)
		{
			// Projects are checked one at a time, each with its own blocking model fetch. The
			// search stops at the first project whose models include modelId with a non-empty
			// name, and returns "" if none do.
			var projectTask = ManagementClientWrapper.GetProjectsAsync();
			var projects = projectTask.Result;
			foreach (var project in projects)
			{
				var modelsTask = ManagementClientWrapper.GetModelsAsync(project.Id);
				var models = modelsTask.Result;
				var query = from m in models where m.Id == modelId select m.Name;
				var name = query.DefaultIfEmpty("").First();
				if (!string.IsNullOrEmpty(name)) return name;
			}
			return "";
		}

		public static IUser AddUser(Guid projectId, IUser user)
		{
            var userTask = ManagementClientWrapper.AddUserAsync(projectId, user);
            var result = userTask.Result;
            return result;
		}

        public static IEnumerable<IUser> GetUsers(Guid projectId)
        {
            var usersTask = ManagementClientWrapper.GetUsersAsync(projectId);
            var result = usersTask.Result;
            return result;
        }

        public static void RemoveUser(Guid projectId, string userSsoId)
        {
            var removeTask = ManagementClientWrapper.RemoveUserAsync(projectId, userSsoId);
            // Wait blocks until the removal finishes and rethrows any fault wrapped in an
            // AggregateException.
            removeTask.Wait();
        }
	}
}
