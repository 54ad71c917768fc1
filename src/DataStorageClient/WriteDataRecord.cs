/*
 * Pairs a model data resource with a local file name. Both are settable after construction, and
 * ToString formats the resource's own text followed by the name in parentheses.
 */
using System;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;

namespace DataStorageClient
{
    public class WriteDataRecord
    {
        public ModelDataResource Resource
        {
            get;
            set;
        }

        public String LocalFileName
        {
            get;
            set;
        }

        public WriteDataRecord (ModelDataResource resource, String localFileName)
        {
            Resource = resource;
            LocalFileName = localFileName;
        }

        public override string ToString()
        {
            return String.Format("{0:s}, Name({1:s})", Resource.ToString(), LocalFileName);
        }
    }
}
