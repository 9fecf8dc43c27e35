namespace XTCopied
{
    /// <summary>
    /// This is used to light up the AutomationSDBSettings in a convenient way, in rewriting
    /// the file. These should be ignored and not used anywhere.
    /// </summary>
    public class OldSettings
    {
        public int LineIntegration;
        public double WD;
        public tstMEA.DoubleXY Stigmator;
        /// <summary>
        /// These two fields are internal, so code outside this assembly sees only the public
        /// fields.
        /// </summary>
        internal SDBTool.ScanSet RAScanSettings;
        internal SDBTool.ScanSet CurrentScanSettings;
        public double HFV;
    }

    public class StigmatorResult
    {
        public XTCopied.StigmatorOngEtAlResultDetails Details;
    }
}
