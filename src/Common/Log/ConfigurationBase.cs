/*
 * Log-side snapshots of the configuration in effect. The base stores the configuration and copies
 * its source file paths. The export variant also stores the class mapping passed to set, along
 * with that mapping's source paths, while the import variant adds nothing beyond the base.
 */
using System.Collections.Generic;

namespace Civil3D_IFC.Common.Log
{
    public abstract class ConfigurationBase
    {
        public IfcInfraConfiguration ResultantConfiguration { get; set; }
        public List<string> ConfigurationSources { get; set; } = new List<string>();

        public ConfigurationBase(IfcInfraConfiguration configuration)
        {
            // A null mSourceFilePaths makes AddRange throw ArgumentNullException before
            // ResultantConfiguration is assigned.
            ConfigurationSources.AddRange(configuration.mSourceFilePaths);
            ResultantConfiguration = configuration;
        }
    }

    /// <summary>
    /// Configuration builds including class mapping
    /// </summary>
    public class ExportConfiguration:ConfigurationBase
    {
        public Exporter.InfraIfcExportMapping ResultantClassMapping { get; set; }
        public List<string> ClassMappingSources { get; set; } = new List<string>();

        public List<string> PropertyTemplateSources { get; set; } = new List<string>();
        public List<string> PropertyMappingSources { get; set; } = new List<string>();

        public ExportConfiguration(IfcInfraConfiguration configuration):base(configuration)
        {

        }

        internal void set(Exporter.InfraIfcExportMapping mapping)
        {
            // This appends rather than replaces, so calling set twice keeps both mappings' paths
            // while ResultantClassMapping holds only the second mapping.
            ClassMappingSources.AddRange(mapping.mSourceFilePaths);
            ResultantClassMapping = mapping;
        }
    }

    public class ImportConfiguration : ConfigurationBase
    {
        public ImportConfiguration(IfcInfraConfiguration configuration):base(configuration)
        {
        
        }
    }
}
