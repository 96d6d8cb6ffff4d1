using Microsoft.Win32.TaskScheduler;
using BackupPanel.Models;

namespace BackupPanel.Services;

/// <summary>
/// Jedini zadatak Task Schedulera koji pokreće backup: korijenska mapa, ime "BackupPanel",
/// račun SYSTEM s najvišim ovlastima, jedna akcija "wbadmin.exe start backup …".
/// </summary>
internal static class BackupTask
{
    public const string Name = "BackupPanel";

    /// <summary>Definicija postojećeg zadatka ili nova, ako zadatak još ne postoji.</summary>
    public static TaskDefinition Definition(TaskService ts)
    {
        var existing = ts.GetTask(Name);
        if (existing != null) return existing.Definition;
        var td = ts.NewTask();
        td.RegistrationInfo.Description = "Windows Server Backup (wbadmin start backup)";
        td.Principal.RunLevel = TaskRunLevel.Highest;
        td.Actions.Add(new ExecAction("wbadmin.exe", BackupSettingsService.BuildArguments(new BackupSettings(), "")));
        return td;
    }

    public static void Register(TaskService ts, TaskDefinition td) =>
        ts.RootFolder.RegisterTaskDefinition(Name, td, TaskCreation.CreateOrUpdate,
            "SYSTEM", null, TaskLogonType.ServiceAccount);

    public static ExecAction? WbadminAction(TaskDefinition td) => td.Actions.OfType<ExecAction>().FirstOrDefault();
}
