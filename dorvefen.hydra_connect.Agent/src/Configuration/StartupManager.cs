/*
 * Keeps one logon task in the Task Scheduler root folder that starts the running executable with
 * the tray argument for the current user, and removes an older per-user startup-folder shortcut.
 * Construction first migrates any shortcut to the task. SetEnabled then registers, verifies or
 * deletes the task. Every scheduler operation opens its own COM connection through
 * CreateSchedulerService and releases each COM object it got, in reverse order, in a finally
 * block. A missing task is treated as absence rather than as an error.
 */
using System.Runtime.InteropServices;

namespace dorvefen.hydra_connect.Agent.Configuration;

/// <summary>
/// Manages per-user automatic startup for the tray executable.
/// </summary>
public sealed class StartupManager
{
    /// <summary>
    /// Name the task is registered, looked up and deleted under, always in the root folder "\".
    /// </summary>
    internal static readonly string TaskName = AgentBuild.StartupTaskName;
    internal static readonly string LegacyShortcutName = AgentBuild.LegacyShortcutName;

    private const int TaskCreateOrUpdate = 6;
    private const int TaskActionExecute = 0;
    private const int TaskLogonInteractiveToken = 3;
    private const int TaskRunLevelLeastPrivilege = 0;
    private const int TaskTriggerLogon = 9;

    /// <summary>
    /// Resolves under the per-user Startup folder, so only the current user's shortcut is migrated
    /// or deleted.
    /// </summary>
    private string LegacyShortcutPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Startup),
        LegacyShortcutName);

    /// <summary>
    /// Creates the startup manager and migrates a legacy shortcut.
    /// </summary>
    public StartupManager()
    {
        TryMigrateLegacyShortcut();
    }

    /// <summary>
    /// Gets whether the logon task is present and enabled.
    /// </summary>
    public bool IsEnabled
    {
        // True only when a task with this name exists, is enabled, and matches the path,
        // arguments, working directory and run level this process would register.
        get => ScheduledTaskMatches(CreateCurrentTaskSpecification());
    }

    /// <summary>
    /// When desired is true, enableTask runs first and the result is true whatever readEnabled
    /// returns. When desired is false, the result is what readEnabled reports, so a task that still
    /// exists yields true. Any of the listed failures returns desired unchanged.
    /// </summary>
    internal static bool ReconcilePreference(
        bool desired,
        Action enableTask,
        Func<bool> readEnabled)
    {
        try
        {
            if (desired)
                enableTask();
            var actual = readEnabled();
            return desired || actual;
        }
        catch (Exception ex) when (
            ex is IOException
            || ex is UnauthorizedAccessException
            || ex is InvalidOperationException
            || ex is COMException)
        {
            return desired;
        }
    }

    /// <summary>
    /// Enables or disables the startup registration.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        // Registration happens only when the current task differs, and a second check after it
        // throws if the scheduler still does not hold a matching task.
        if (enabled)
        {
            var specification = CreateCurrentTaskSpecification();
            if (!ScheduledTaskMatches(specification))
                RegisterScheduledTask(specification);
            if (!ScheduledTaskMatches(specification))
                throw new InvalidOperationException("Windows startup registration could not be verified.");
        }
        else
        {
            DeleteScheduledTask();
        }

        // Runs on both branches, so enabling or disabling always leaves the task as the only
        // startup mechanism.
        DeleteLegacyShortcut();
    }

    private static StartupTaskSpecification CreateCurrentTaskSpecification()
    {
        // Fails early with a clear message, because CreateTaskSpecification would otherwise reject
        // a null path with an ArgumentException.
        _ = Environment.ProcessPath
            ?? throw new InvalidOperationException("Executable path is unavailable.");
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        var userId = identity.Name;
        return CreateTaskSpecification(
            Environment.ProcessPath,
            userId);
    }

    /// <summary>
    /// Builds what ScheduledTaskMatches compares against. For example, "C:\App\agent.exe" gives
    /// working directory "C:\App" and arguments "--tray". The fallback to AppContext.BaseDirectory
    /// covers a root path whose directory name is null.
    /// </summary>
    internal static StartupTaskSpecification CreateTaskSpecification(
        string executable,
        string userId)
    {
        if (string.IsNullOrWhiteSpace(executable))
            throw new ArgumentException("Executable path is required.", nameof(executable));
        if (string.IsNullOrWhiteSpace(userId))
            throw new ArgumentException("User identity is required.", nameof(userId));

        var fullPath = Path.GetFullPath(executable);
        var workingDirectory = Path.GetDirectoryName(fullPath) ?? AppContext.BaseDirectory;
        return new StartupTaskSpecification(
            fullPath,
            "--tray",
            workingDirectory,
            userId);
    }

    private void TryMigrateLegacyShortcut()
    {
        // Skips all scheduler work when there is no shortcut, so constructing the manager on an
        // already-migrated machine opens no COM connection.
        if (!File.Exists(LegacyShortcutPath))
            return;

        try
        {
            // Only checks that a task with this name exists, not that it matches. An existing task
            // is kept as it is, and only the shortcut is removed.
            if (!ScheduledTaskExists())
            {
                _ = Environment.ProcessPath
                    ?? throw new InvalidOperationException("Executable path is unavailable.");
                using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                var userId = identity.Name;
                RegisterScheduledTask(CreateTaskSpecification(Environment.ProcessPath, userId));
            }

            // Reached only after registration succeeded or was not needed, so a failed
            // registration leaves the shortcut in place.
            DeleteLegacyShortcut();
        }
        catch (Exception ex) when (
            ex is COMException
            || ex is IOException
            || ex is UnauthorizedAccessException
            || ex is InvalidOperationException)
        {
            // Preserve the existing shortcut when the machine denies scheduler access.
        }
    }

    private static bool ScheduledTaskExists()
    {
        dynamic? service = null;
        dynamic? folder = null;
        dynamic? task = null;
        try
        {
            service = CreateSchedulerService();
            folder = service.GetFolder("\\");
            task = GetScheduledTask(() => folder.GetTask(TaskName));
            return task is not null;
        }
        finally
        {
            Release(task);
            Release(folder);
            Release(service);
        }
    }

    /// <summary>
    /// Only the single execute action and the run level are compared. The trigger and principal
    /// user are not inspected.
    /// </summary>
    private static bool ScheduledTaskMatches(StartupTaskSpecification expected)
    {
        dynamic? service = null;
        dynamic? folder = null;
        dynamic? task = null;
        dynamic? definition = null;
        dynamic? action = null;
        try
        {
            service = CreateSchedulerService();
            folder = service.GetFolder("\\");
            task = GetScheduledTask(() => folder.GetTask(TaskName));
            if (task is null)
                return false;

            if (!task.Enabled) return false;
            definition = task.Definition;
            // A task with zero or several actions counts as a mismatch, which makes SetEnabled
            // re-register it with exactly one action.
            if (definition.Actions.Count != 1) return false;
            // Scheduler COM collections are 1-based, so Item(1) is the only action.
            action = definition.Actions.Item(1);

            // A null COM property becomes a null string here, and TaskRegistrationMatches treats
            // that as a mismatch.
            var executable = (string)action.Path;
            var arguments = (string)action.Arguments;
            var workingDirectory = (string)action.WorkingDirectory;
            return TaskRegistrationMatches(
                expected,
                executable,
                arguments,
                workingDirectory)
                && (int)definition.Principal.RunLevel == TaskRunLevelLeastPrivilege;
        }
        finally
        {
            Release(action);
            Release(definition);
            Release(task);
            Release(folder);
            Release(service);
        }
    }

    /// <summary>
    /// Turns "task not found" into null, whether it arrives as FileNotFoundException or as a
    /// COMException carrying the same file-not-found HResult. Other failures propagate.
    /// </summary>
    internal static object? GetScheduledTask(Func<object?> getTask)
    {
        try
        {
            return getTask();
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (COMException ex) when (ex.HResult == unchecked((int)0x80070002))
        {
            return null;
        }
    }

    internal static bool TaskRegistrationMatches(
        StartupTaskSpecification expected,
        string? executable,
        string? arguments,
        string? workingDirectory)
    {
        // Empty values cannot match, and this also keeps Path.GetFullPath from throwing on them.
        if (string.IsNullOrWhiteSpace(executable)
            || string.IsNullOrWhiteSpace(workingDirectory))
        {
            return false;
        }

        try
        {
            // Both paths are normalised and compared case-insensitively, and the arguments are
            // trimmed. So " --TRAY " registered against "C:\App\..\App\agent.exe" still matches
            // "--tray" and "C:\App\agent.exe".
            return string.Equals(
                Path.GetFullPath(executable),
                expected.Executable,
                StringComparison.OrdinalIgnoreCase)
                && string.Equals(arguments?.Trim(), expected.Arguments, StringComparison.OrdinalIgnoreCase)
                && string.Equals(
                    Path.GetFullPath(workingDirectory),
                    expected.WorkingDirectory,
                    StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (
            ex is ArgumentException
            || ex is NotSupportedException
            || ex is PathTooLongException)
        {
            // A stored path that cannot be parsed counts as a mismatch instead of failing the
            // caller.
            return false;
        }
    }

    private static void RegisterScheduledTask(StartupTaskSpecification specification)
    {
        dynamic? service = null;
        dynamic? folder = null;
        dynamic? task = null;
        dynamic? trigger = null;
        dynamic? action = null;
        dynamic? registeredTask = null;
        try
        {
            service = CreateSchedulerService();
            folder = service.GetFolder("\\");
            // The flags argument to NewTask must be 0.
            task = service.NewTask(0);
            task.RegistrationInfo.Description = "TorbeRel Hydra Connect telemetry agent";
            task.Settings.Enabled = true;
            task.Settings.StartWhenAvailable = true;
            task.Settings.DisallowStartIfOnBatteries = false;
            task.Settings.StopIfGoingOnBatteries = false;
            task.Settings.ExecutionTimeLimit = "PT0S";
            task.Settings.MultipleInstances = 2;
            // The interactive-token logon runs the task in the user's own session, without
            // elevation and without a stored password.
            task.Principal.UserId = specification.UserId;
            task.Principal.LogonType = TaskLogonInteractiveToken;
            task.Principal.RunLevel = TaskRunLevelLeastPrivilege;

            // The logon trigger is limited to the same user, so other users' logons do not start
            // this task.
            trigger = task.Triggers.Create(TaskTriggerLogon);
            trigger.UserId = specification.UserId;
            trigger.Enabled = true;

            action = task.Actions.Create(TaskActionExecute);
            action.Path = specification.Executable;
            action.Arguments = specification.Arguments;
            action.WorkingDirectory = specification.WorkingDirectory;

            // Create-or-update replaces an existing task with the same name, which is how
            // SetEnabled repairs a mismatched registration. The null user and password leave the
            // definition's principal in charge.
            registeredTask = folder.RegisterTaskDefinition(
                TaskName,
                task,
                TaskCreateOrUpdate,
                null,
                null,
                TaskLogonInteractiveToken,
                null);
        }
        finally
        {
            Release(registeredTask);
            Release(action);
            Release(trigger);
            Release(task);
            Release(folder);
            Release(service);
        }
    }

    private static void DeleteScheduledTask()
    {
        dynamic? service = null;
        dynamic? folder = null;
        try
        {
            service = CreateSchedulerService();
            folder = service.GetFolder("\\");
            // The second DeleteTask argument must be 0. An already absent task is ignored by the
            // overload below.
            DeleteScheduledTask(() => folder.DeleteTask(TaskName, 0));
        }
        finally
        {
            Release(folder);
            Release(service);
        }
    }

    /// <summary>
    /// Takes the delete as a delegate so the not-found handling can run without a live scheduler.
    /// Only file-not-found failures are swallowed.
    /// </summary>
    internal static void DeleteScheduledTask(Action deleteTask)
    {
        try
        {
            deleteTask();
        }
        catch (FileNotFoundException)
        {
            return;
        }
        catch (COMException ex) when (ex.HResult == unchecked((int)0x80070002))
        {
            return;
        }
    }

    private void DeleteLegacyShortcut()
    {
        if (File.Exists(LegacyShortcutPath))
            File.Delete(LegacyShortcutPath);
    }

    private static dynamic CreateSchedulerService()
    {
        // A missing ProgID means the scheduler COM server is not registered on this machine.
        var type = Type.GetTypeFromProgID("Schedule.Service")
            ?? throw new PlatformNotSupportedException("Windows Task Scheduler is unavailable.");
        var instance = Activator.CreateInstance(type)
            ?? throw new InvalidOperationException("Windows Task Scheduler could not be initialized.");
        dynamic service = instance;
        // Connect with no arguments attaches to the local scheduler as the current user. It must
        // run before GetFolder or NewTask.
        service.Connect();
        return service;
    }

    /// <summary>
    /// FinalReleaseComObject drops every runtime-callable-wrapper reference at once, so the object
    /// must not be used afterwards. Null and non-COM values are ignored.
    /// </summary>
    private static void Release(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
            _ = Marshal.FinalReleaseComObject(value);
    }
}
