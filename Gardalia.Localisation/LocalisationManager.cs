#region References
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Resources;
using Gardalia.Interfaces;
#endregion

namespace Gardalia.Localisation
{
    /// <summary>
    /// Looks up strings, objects and images from resources embedded in this assembly, with one
    /// cached ResourceManager for each solution name.
    /// </summary>
    public class LocalisationManager : ILocalisationManager
    {
        /// <summary>
        /// Keyed by solution name. Entries are added on first use and never removed. Every lookup
        /// method locks on this dictionary itself.
        /// </summary>
        readonly Dictionary<string, ResourceManager> managers = new Dictionary<string, ResourceManager>();

        public string GetString(string PropertyName)
        {
            // Passing the key as the default means a missing key comes back as its own name.
            return GetString("Client", PropertyName, PropertyName);
        }

        public string GetString(string SolutionName, string PropertyName, string DefaultValue)
        {
            try
            {
                ResourceManager manager;

                // The lock keeps the check and the Add together, so two threads asking for a new
                // solution at once cannot both try to add the same key.
                lock (managers)
                {
                    if (!managers.ContainsKey(SolutionName))
                    {
                        // The base name takes the form
                        // "Gardalia.Localisation.<SolutionName>.Localisation" and is resolved in
                        // this assembly, so "Client" maps to
                        // "Gardalia.Localisation.Client.Localisation".
                        manager = new ResourceManager(string.Format("Gardalia.Localisation.{0}.Localisation", SolutionName), Assembly.GetAssembly(typeof(LocalisationManager)));

                        managers.Add(SolutionName, manager);
                    }
                    else
                    {
                        manager = managers[SolutionName];
                    }
                }

                // A missing key gives null here, so DefaultValue is used, and tokens are replaced
                // in it too. For example, a missing "Title" with default "{#ProductName#} Setup"
                // becomes "Gardalia Setup" if there is no ProductName resource.
                return ReplaceTokens(manager.GetString(PropertyName) ?? DefaultValue, SolutionName);
            }
            catch
            {
                // Any failure, such as a missing resource set or a null value reaching
                // ReplaceTokens, returns DefaultValue as given, with no token replacement.
                return DefaultValue;
            }
        }

        /// <summary>
        /// Each token value is looked up through GetString, so a token value can itself contain
        /// tokens, and it has the same default on failure.
        /// </summary>
        string ReplaceTokens(string val, string solution)
        {
            // The Contains check skips the resource lookup when the token is absent.
            if(val.Contains("{#ProductName#}"))
                val = val.Replace("{#ProductName#}", GetString(solution, "ProductName", "Gardalia"));

            if(val.Contains("{#BackupProduct#}"))
                val = val.Replace("{#BackupProduct#}", GetString(solution, "BackupProduct", "Backup"));

            if(val.Contains("{#BriefcaseProduct#}"))
                val = val.Replace("{#BriefcaseProduct#}", GetString(solution, "BriefcaseProduct", "Briefcase"));

            if(val.Contains("{#TeamFolderProduct#}"))
                val = val.Replace("{#TeamFolderProduct#}", GetString(solution, "TeamFolderProduct", "Team Folder"));

            if(val.Contains("{#TeamFoldersProduct#}"))
                val = val.Replace("{#TeamFoldersProduct#}", GetString(solution, "TeamFoldersProduct", "Team Folders"));

            return val;
        }

        public object GetObject(string PropertyName)
        {
            // This overload defaults to "Client", as GetString(string) does.
            return GetObject("Client", PropertyName);
        }

        public object GetObject(string SolutionName, string PropertyName)
        {
            ResourceManager manager;

            lock (managers)
            {
                if (!managers.ContainsKey(SolutionName))
                {
                    manager = new ResourceManager(string.Format("Gardalia.Localisation.{0}.Localisation", SolutionName), Assembly.GetAssembly(typeof(LocalisationManager)));

                    managers.Add(SolutionName, manager);
                }
                else
                {
                    manager = managers[SolutionName];
                }
            }

            // There is no try here, so resource exceptions reach the caller. A missing key gives
            // null.
            return manager.GetObject(PropertyName);
        }

        public Image GetResourceImage(string SolutionName, string PropertyName)
        {
            ResourceManager manager;

            lock (managers)
            {
                if (!managers.ContainsKey(SolutionName))
                {
                    manager = new ResourceManager(string.Format("Gardalia.Localisation.{0}.Localisation", SolutionName), Assembly.GetAssembly(typeof(LocalisationManager)));

                    managers.Add(SolutionName, manager);
                }
                else
                {
                    manager = managers[SolutionName];
                }
            }

            try
            {
                // The `as` cast gives null for a non-Image resource. Only an exception moves to
                // the stream fallback below.
                return manager.GetObject(PropertyName) as Image;
            }
            catch
            {
                // The resource is read as a stream and decoded as an image. Any exception here
                // reaches the caller.
                return Image.FromStream(manager.GetStream(PropertyName));
            }
        }

        public Stream GetRestoreReport()
        {
            // Always returns null.
            return null;
        }
    }
}
