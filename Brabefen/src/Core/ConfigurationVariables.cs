using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Brabefen.Core
{
    public enum ResourceScope
    {
        Application,
        User
    }

    /// <summary>
    /// Named settings kept between runs: application-scope ones in ConfigurationVariables.xml under the program's settings
    /// folder, user-scope ones in the same file under the user's own settings folder.
    /// </summary>
    public static class ConfigurationVariables
    {
        private static readonly Dictionary<string, ResourceScope> s_scopes = new Dictionary<string, ResourceScope>();
        private static readonly object s_lock = new object();

        /// <summary>Declares a variable; it takes the default value unless a value is stored already.</summary>
        public static void InitializeConfigurationVariable<T>(ResourceScope scope, string name, T defaultValue)
        {
            lock (s_lock)
            {
                s_scopes[name] = scope;
                XDocument doc = Load(scope);
                if (doc.Root.Elements("Variable").Any(v => (string)v.Attribute("Name") == name))
                    return;
                doc.Root.Add(new XElement("Variable", new XAttribute("Name", name), Convert.ToString(defaultValue)));
                Save(scope, doc);
            }
        }

        public static T GetConfigurationValue<T>(string name)
        {
            lock (s_lock)
            {
                XElement variable = Load(ScopeOf(name)).Root.Elements("Variable").FirstOrDefault(v => (string)v.Attribute("Name") == name);
                if (variable == null)
                    throw new ArgumentException("The configuration variable " + name + " was not initialized.");
                return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(variable.Value);
            }
        }

        public static void SetConfigurationValue<T>(string name, T value)
        {
            lock (s_lock)
            {
                ResourceScope scope = ScopeOf(name);
                XDocument doc = Load(scope);
                XElement variable = doc.Root.Elements("Variable").FirstOrDefault(v => (string)v.Attribute("Name") == name);
                if (variable == null)
                    doc.Root.Add(variable = new XElement("Variable", new XAttribute("Name", name)));
                variable.Value = TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(value) ?? "";
                Save(scope, doc);
            }
        }

        private static ResourceScope ScopeOf(string name)
        {
            ResourceScope scope;
            return s_scopes.TryGetValue(name, out scope) ? scope : ResourceScope.Application;
        }

        private static string FileOf(ResourceScope scope)
        {
            string folder = scope == ResourceScope.Application ? ApplicationData.ApplicationPath :
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Brabefen", Path.GetFileName(ApplicationData.ApplicationPath));
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "ConfigurationVariables.xml");
        }

        private static XDocument Load(ResourceScope scope)
        {
            string file = FileOf(scope);
            return File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement("ConfigurationVariables"));
        }

        private static void Save(ResourceScope scope, XDocument doc)
        {
            doc.Save(FileOf(scope));
        }
    }
}
