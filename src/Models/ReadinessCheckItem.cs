/*
 * One readiness check result with a severity level, ordered from Ok to Error, and its display
 * texts.
 */
namespace BackupPanel.Models;

public enum ReadinessLevel { Ok, Info, Warning, Error }

public class ReadinessCheckItem
{
    public ReadinessLevel Level {  get; set; }
    public string Title {  get; set; } = "";
    public string StatusText {  get; set; } = "";
    public string Detail {  get; set; } = "";
}
