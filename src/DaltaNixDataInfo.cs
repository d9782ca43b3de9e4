namespace SimHubDaltaNix
{
    // Describes a telemetry value the SimHub user may assign to a DaltaNix effect.
    public sealed class DaltaNixDataInfo
    {
        public DaltaNixData Data { get; set; }
        /// <summary>
        /// Computed from Data on every read, so it has no setter and always follows Data.
        /// </summary>
        public string Name => DaltaNixTelemetry.Describe(Data);
        public string Category { get; set; }
        public DaltaNixKind Kind { get; set; }
        public DaltaNixUnit[] Units { get; set; }
    }
}
