/*
 * Lists scheduled tasks that start at boot or logon by using the Task Scheduler COM service, and
 * turns them off or on by running schtasks. Enumerate connects to the service and walks the folder
 * tree from the root. It keeps only tasks with a boot or logon trigger and maps each one to a
 * StartupItem whose Location is the task path. Disable and Enable pass that Location back as the
 * /tn argument, so they act on items produced by Enumerate. Errors are logged or returned as
 * outcomes rather than thrown.
 */
using System.Collections;
using System.Diagnostics;
using RenvaDor.Core.Abstractions;
using RenvaDor.Core.Models.Startup;

namespace RenvaDor.Platform.Startup;

public sealed class TaskStartupSource : IStartupSource
{
    /// <summary>
    /// Put in front of the task path to form the item Id, so a task at \Foo\Bar gets the Id
    /// "Task:\Foo\Bar".
    /// </summary>
    private const string IdPrefix = "Task:";
    /// <summary>
    /// These are the Task Scheduler trigger type codes for boot and logon triggers. Tasks with only
    /// other trigger kinds are not listed.
    /// </summary>
    private const short TriggerBoot = 8;
    private const short TriggerLogon = 9;
    /// <summary>
    /// The state value the scheduler reports for a disabled task.
    /// </summary>
    private const int TaskStateDisabled = 1;

    private readonly IAppLogger _logger;

    public TaskStartupSource(IAppLogger logger) => _logger = logger;

    public StartupSource Kind => StartupSource.ScheduledTask;

    public IReadOnlyList<StartupItem> Enumerate()
    {
        var items = new List<StartupItem>();
        try
        {
            var type = Type.GetTypeFromProgID("Schedule.Service");
            // Null means the COM class is not registered, so an empty list is returned.
            if (type is null)
            {
                _logger.Warn("计划任务 COM 组件不可用");
                return items;
            }
            // Connect with no arguments binds to the local scheduler and must come before
            // GetFolder.
            dynamic service = Activator.CreateInstance(type)!;
            service.Connect();
            // Any exception from the walk is caught below, so items already gathered are still
            // returned.
            EnumerateFolder(service.GetFolder("\\"), items);
        }
        catch (Exception ex)
        {
            _logger.Warn($"枚举计划任务失败：{ex.Message}");
        }
        return items;
    }

    public StartupDisableOutcome Disable(StartupItem item)
        => RunSchtasks("/change", "/disable", "/tn", item.Location);

    public bool Enable(StartupItem item, StartupBackupRecord? backup, out string? error)
    {
        // Uses the same schtasks call as Disable with /enable, and copies its error text to the
        // out parameter.
        var outcome = RunSchtasks("/change", "/enable", "/tn", item.Location);
        error = outcome.Error;
        return outcome.Success;
    }

    private StartupDisableOutcome RunSchtasks(params string[] arguments)
    {
        try
        {
            // Runs with no shell and no window, and redirects both streams so the tool's messages
            // can be reported.
            var startInfo = new ProcessStartInfo("schtasks")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (var argument in arguments)
            {
                // ArgumentList quotes each entry separately, so a task path with spaces stays one
                // argument.
                startInfo.ArgumentList.Add(argument ?? string.Empty);
            }
            using var p = Process.Start(startInfo);
            if (p is null) return StartupDisableOutcome.Fail("无法启动 schtasks");
            var stdout = p.StandardOutput.ReadToEnd();
            var stderr = p.StandardError.ReadToEnd();
            p.WaitForExit(15000);
            if (p.ExitCode != 0)
            {
                // Prefers stderr and falls back to stdout. An access-denied message in either
                // language is replaced with a prompt to run as administrator.
                var message = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr;
                message = message.Trim();
                if (message.Contains("拒绝访问", StringComparison.Ordinal)
                    || message.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
                {
                    message = "没有执行该操作的权限，请以管理员身份运行后重试";
                }
                return StartupDisableOutcome.Fail(message);
            }
            return StartupDisableOutcome.Ok();
        }
        catch (Exception ex)
        {
            return StartupDisableOutcome.Fail(ex.Message);
        }
    }

    private void EnumerateFolder(dynamic folder, List<StartupItem> items)
    {
        // Flag 1 asks the scheduler to include hidden tasks.
        IEnumerable tasks = folder.GetTasks(1);
        foreach (dynamic task in tasks)
        {
            // Each task has its own try, so one unreadable task is logged and skipped without
            // stopping the rest.
            try
            {
                dynamic definition = task.Definition;
                if (!HasAutoStartTrigger(definition)) continue;
                string path = (string)task.Path;
                string name = (string)task.Name;
                string command = ReadCommand(definition);
                // Tasks under \Microsoft\ are marked medium risk and as needing administrator
                // rights. All others are low.
                bool microsoft = path.StartsWith("\\Microsoft\\", StringComparison.OrdinalIgnoreCase);
                items.Add(new StartupItem
                {
                    Id = IdPrefix + path,
                    Source = StartupSource.ScheduledTask,
                    Name = name,
                    Command = command,
                    Location = path,
                    Risk = microsoft ? StartupRiskLevel.Medium : StartupRiskLevel.Low,
                    RequiresAdministrator = microsoft,
                    IsDisabled = (int)task.State == TaskStateDisabled
                });
            }
            catch (Exception ex)
            {
                _logger.Warn($"读取计划任务详情失败：{ex.Message}");
            }
        }

        // Subfolders are visited after the tasks in this folder, giving a depth-first order.
        IEnumerable subFolders = folder.GetFolders(0);
        foreach (dynamic sub in subFolders)
        {
            EnumerateFolder(sub, items);
        }
    }

    private static bool HasAutoStartTrigger(dynamic definition)
    {
        // Returns true at the first matching trigger. A task with no triggers returns false.
        IEnumerable triggers = definition.Triggers;
        foreach (dynamic trigger in triggers)
        {
            short type = (short)trigger.Type;
            if (type == TriggerBoot || type == TriggerLogon) return true;
        }
        return false;
    }

    private static string ReadCommand(dynamic definition)
    {
        try
        {
            IEnumerable actions = definition.Actions;
            // The first action whose Path and Arguments can both be read becomes the command. For
            // example, C:\a.exe with /q gives "C:\a.exe /q". Actions without these properties are
            // skipped, and if none qualify the result is empty.
            foreach (dynamic action in actions)
            {
                try
                {
                    string path = (string)action.Path;
                    string args = (string)action.Arguments;
                    return string.IsNullOrWhiteSpace(args) ? path : $"{path} {args}";
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
        return string.Empty;
    }
}
