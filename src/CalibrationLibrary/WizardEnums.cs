namespace CalibrationLibrary
{
    /// <summary>
    /// Where a page stands in the wizard's route. The last page turns Next into Finish.
    /// </summary>
    public enum WizardPageType
    {
        first,
        middle,
        last
    }

    /// <summary>
    /// Items a page may ask the wizard form for through its retrieve event.
    /// </summary>
    public enum RetreiveItem
    {
        comportNumber,
        APPLICATION_PATH
    }

    /// <summary>
    /// Port direction of a calibration sweep; it names the log file (fwd_ or rev_).
    /// </summary>
    public enum SweepDirection
    {
        FORWARD,
        REVERSE
    }

    /// <summary>
    /// Kind of list the external input table holds.
    /// </summary>
    public enum TableType
    {
        TableFreq,
        TablePower
    }
}
