/*
 * Declares lookups of localised strings, objects and images by property name, some scoped by a
 * solution name or given a default, plus a restore report as a stream.
 */
#region References
using System.Drawing;
using System.IO;
#endregion

namespace Gardalia.Interfaces
{
    public interface ILocalisationManager
    {
        string GetString(string PropertyName);

        string GetString(string SolutionName, string PropertyName, string DefaultValue);

        object GetObject(string PropertyName);

        object GetObject(string SolutionName, string PropertyName);

        Image GetResourceImage(string SolutionName, string PropertyName);

        Stream GetRestoreReport();
    }
}
