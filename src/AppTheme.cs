/*
 * Two-value enum choosing between a dark and a light theme.
 */
namespace BackupPanel;

public enum AppTheme
{
    Dark,
    Light
}
