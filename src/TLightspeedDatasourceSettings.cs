namespace RUCS2017DatasourceLightspeed
{
    /// <summary>
    /// Settings read from the datasource JSON; Cluster picks the regional endpoint.
    /// </summary>
    public class TLightspeedDatasourceSettings
    {
        public string ApiKey{ get; set; }
        public string ApiSecret { get; set; }
        public string Language { get; set; }
        public string Cluster { get; set; }
        /// <summary>
        /// Optional; when set, used in place of the cluster's endpoint.
        /// </summary>
        public string BaseUrl { get; set; }
    }
}
