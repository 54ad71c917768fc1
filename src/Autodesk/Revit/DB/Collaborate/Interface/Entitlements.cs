namespace Autodesk.Revit.DB.Collaborate.Interface
{
    using System;

    /// <summary>
    /// Defines the entitlement bit mask
    /// </summary>
    [Flags]
    public enum Entitlements
    {
        /// <summary>
        /// Flag values are powers of two so entitlements can be combined. For example, 3 means both
        /// Skyscraper and SingleUserCloudModels.
        /// </summary>
        None = 0,
        Skyscraper = 1,
        SingleUserCloudModels = 2
    }
}
