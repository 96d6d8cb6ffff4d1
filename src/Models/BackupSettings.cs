/*
 * Mutable record of backup task settings held in public fields, with all critical volumes and VSS
 * copy enabled by default and strings empty rather than null.
 */
namespace BackupPanel.Models;

public class BackupSettings
{
    public bool TaskFound;
    public bool TargetIsUnc;
    public string ActionArguments    = "";
    public string TargetRaw           = "";
    public string TargetUncPath       = ""; // \\server\share
    public string TargetDriveLetter   = ""; // local disk
    public bool AllCritical           = true;
    public List<string> IncludeVolumes = new(); // drive letters
    public bool VssCopy               = true;
    public string OtherArgs           = "";
    public string ScheduleSummary     = "";
}
