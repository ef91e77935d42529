using System;
using System.IO;
using System.Xml.Serialization;
using Brabefen.Actions;

namespace Brabefen.Metabase
{
    /// <summary>The options an action starts with: the ones last saved for its type (sticky settings), else its defaults.</summary>
    public static class ActionOptionsProvider
    {
        /// <summary>Where the saved options live, one XML file per action type.</summary>
        public static string OptionsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Brabefen", "ActionOptions");

        public static void SetOptionsToDefault(Brabefen.Actions.Action action)
        {
            Type optionsType = action.Options.GetType();
            string file = OptionsFile(action);
            if (!File.Exists(file))
            {
                action.Options = (ActionOptions)Activator.CreateInstance(optionsType);
                return;
            }
            using (Stream stream = File.OpenRead(file))
                action.Options = (ActionOptions)new XmlSerializer(optionsType).Deserialize(stream);
        }

        public static void UpdateDefaultOptionsXml(Brabefen.Actions.Action action)
        {
            Directory.CreateDirectory(OptionsFolder);
            using (Stream stream = File.Create(OptionsFile(action)))
                new XmlSerializer(action.Options.GetType()).Serialize(stream, action.Options);
        }

        private static string OptionsFile(Brabefen.Actions.Action action)
        {
            return Path.Combine(OptionsFolder, action.GetType().FullName + ".xml");
        }
    }
}
