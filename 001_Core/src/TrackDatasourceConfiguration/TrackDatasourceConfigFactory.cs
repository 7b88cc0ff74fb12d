using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using log4net;

namespace Core.TrackDatasourceConfiguration
{
    /// <summary>
    /// Builds one datasource per store. A store's configuration is its TDSConfig_&lt;name&gt;
    /// row when the database has one, else the one shipped inside Core (Configs/TrackDatasourceConfigs.xml,
    /// the XML XmlSerializer writes for a list of configurations). Stores named Beatport and
    /// WhatPeoplePlay get their own classes; any other shipped store is read as HTML when its
    /// scrape configuration names the XPath of its track rows, else as JSON. TrackItDown is
    /// configured in code.
    /// </summary>
    public static class TrackDatasourceConfigFactory
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        internal const string ShippedConfigsResource = "Core.Configs.TrackDatasourceConfigs.xml";

        private static DataAccessManager _dataAccessManager;
        private static readonly Dictionary<string, string> ConfigurationVersions = new Dictionary<string, string>();

        public static void Initialise(DataAccessManager dataAccessManager)
        {
            _dataAccessManager = dataAccessManager;
        }

        public static List<TrackDatasource> CreateDatasourceList(DLL_Settings settings, Version codeVersion)
        {
            var datasources = new List<TrackDatasource>();
            ConfigurationVersions.Clear();
            foreach (var shippedConfig in LoadShippedConfigs())
            {
                var config = _dataAccessManager.LoadTrackDatasourceConfig(shippedConfig.Name);
                if (config != null)
                {
                    ConfigurationVersions[shippedConfig.Name] = "stored configuration";
                }
                else
                {
                    config = shippedConfig;
                    ConfigurationVersions[shippedConfig.Name] = "shipped with Core " + codeVersion;
                }
                datasources.Add(CreateDatasource(config));
            }
            datasources.Add(new TrackDatasourceTrackItDown());
            ConfigurationVersions["TrackItDown"] = "built into Core " + codeVersion;

            foreach (var datasource in datasources)
            {
                datasource.SetGeoLocation(settings.GeoLocationCountryCode);
            }
            LogWriter.Info("Created [" + datasources.Count + "] datasources");
            return datasources;
        }

        /// <summary>
        /// Where the named store's configuration came from; empty for a store not created here.
        /// </summary>
        internal static string GetConfigurationVersion(string name)
        {
            string version;
            return ConfigurationVersions.TryGetValue(name, out version) ? version : "";
        }

        internal static List<TrackDatasourceConfig> LoadShippedConfigs()
        {
            using (var stream = typeof(TrackDatasourceConfigFactory).Assembly.GetManifestResourceStream(ShippedConfigsResource))
            using (var reader = new StreamReader(stream))
            {
                return SerializerHelper.DeserializeFromXml<List<TrackDatasourceConfig>>(reader.ReadToEnd());
            }
        }

        private static TrackDatasource CreateDatasource(TrackDatasourceConfig config)
        {
            switch (config.Name)
            {
                case "Beatport":
                    return new TrackDatasourceBeatport(config);
                case "WhatPeoplePlay":
                    return new TrackDatasourceWhatPeoplePlay(config);
            }
            if (String.IsNullOrEmpty(config.HtmlScrapeConfig.RootTracksElementXPath))
            {
                return new TrackDatasourceJson(config);
            }
            return new TrackDatasourceHtml(config);
        }
    }
}
