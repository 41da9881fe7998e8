namespace ModSyncChecker
{
    /// <summary>
    /// One entry line of a session report (IntegrityWire.Text.cs).
    /// </summary>
    public sealed class ModIntegrityEntry
    {
        internal string Fingerprint { get; set; }
        internal string Name { get; set; }
        internal string Version { get; set; }
    }
}
