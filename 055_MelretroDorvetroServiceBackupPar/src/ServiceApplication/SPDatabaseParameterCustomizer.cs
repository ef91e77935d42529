/*
 * Writes a fixed set of name/value parameters into a backup tree node's Information, then passes
 * the node to an optional embedded customizer, so customizers can be chained. The parameter set is
 * built once in the constructor and applied unchanged to each node.
 */
using System.Collections.Generic;
using Microsoft.SharePoint.Administration.Backup;

namespace Melretro.Dorvetro.Service.Backup.Partial.ServiceApplication
{
    internal class SPDatabaseParameterCustomizer : ISPObjectCustomizer
    {
        private readonly IDictionary<string, string> m_ParameterCustomizer;
        private readonly ISPObjectCustomizer m_EmbededCustomizer;

        public SPDatabaseParameterCustomizer(
                                ISPObjectCustomizer embededCustomizer,
                                string serverName,
                                string name,
                                string location = "c:/Data",
                                long timeout = 3600)
        {
            m_ParameterCustomizer = new Dictionary<string, string>();
            m_EmbededCustomizer = embededCustomizer;

            // The key joins server and name: "srv" and "db" give "srv:db.dat", which maps to a
            // fixed backup file name.
            m_ParameterCustomizer.Add(string.Format("{0}:{1}.dat", serverName, name), "0000000F.bak");            
            // The timeout is stored as text, so the default 3600 becomes "3600".
            m_ParameterCustomizer.Add("SPTimeout", timeout.ToString());
            m_ParameterCustomizer.Add("SPLocation", location);
            m_ParameterCustomizer.Add("SPDiskSize", "0");
            m_ParameterCustomizer.Add("SPRequestDifferentialBackup", "False");
        }

        public void Customize(SPBackupRestoreObject spObject)
        {
            foreach (var parameter in m_ParameterCustomizer)
            {                
                spObject.Information.SetParameter(parameter.Key, parameter.Value);
            }

            // A null embedded customizer ends the chain after this customizer's parameters.
            if(m_EmbededCustomizer != null)
            {
                m_EmbededCustomizer.Customize(spObject);
            }
        }
    }
}
