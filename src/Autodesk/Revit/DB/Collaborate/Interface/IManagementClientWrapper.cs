/*
 * Plain property holders for projects, their external services, models and users, with no
 * validation or behavior; AddProjectAsync and AddUserAsync map IProject and IUser onto the
 * management client's own types.
 */
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Collaborate.Interface
{
    public class IExternalService
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Entries are untyped objects, so each reader must cast them.
        /// </summary>
        public Dictionary<string, object> Data { get; set; }
    }
    public class IProject
    {
        public Guid Id { get; set; }
        public int Version { get; set; }
        public string Name { get; set; }
        public IEnumerable<IExternalService> ExternalServices { get; set; }
    }
    public class IModel
    {
        public Guid Id { get; set; }
        public string LogicalPath { get; set; }
        public string Name { get; set; }
    }
    public class IUser
    {
        public string      Id         { get; set; }
        public bool        IsAuthorized { get; set; }
    }
}
