// Stand-in for the members of the TaskScheduler package that the program calls. The package drives the
// Windows Task Scheduler service over COM, which this system lacks; here each registered task is kept as a
// file in one folder (TaskScheduler under the user's local application data), so a task stays registered
// until it is deleted. Nothing runs the tasks.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    public sealed class TaskService : IDisposable
    {
        public TaskFolder RootFolder { get; } = new TaskFolder();

        public TaskDefinition NewTask()
        {
            return new TaskDefinition();
        }

        public void Dispose()
        {
        }
    }

    public sealed class TaskFolder
    {
        private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaskScheduler");

        public IEnumerable<Task> AllTasks
        {
            get
            {
                if (!Directory.Exists(Folder)) return new Task[0];
                return Directory.GetFiles(Folder, "*.task").Select(f => new Task(Path.GetFileNameWithoutExtension(f))).ToList();
            }
        }

        /// <summary>Registers the task, replacing one of the same name.</summary>
        public Task RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            Directory.CreateDirectory(Folder);
            System.IO.File.WriteAllLines(File(path), definition.Describe());
            return new Task(path);
        }

        /// <summary>Deletes the task; a missing one throws when exceptionOnNotExists is true, else is passed over.</summary>
        public void DeleteTask(string name, bool exceptionOnNotExists = true)
        {
            if (!System.IO.File.Exists(File(name)))
            {
                if (!exceptionOnNotExists) return;
                throw new FileNotFoundException("No task " + name);
            }
            System.IO.File.Delete(File(name));
        }

        private static string File(string name)
        {
            return Path.Combine(Folder, name + ".task");
        }
    }

    public sealed class Task
    {
        public Task(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public sealed class TaskDefinition
    {
        public List<LogonTrigger> Triggers { get; } = new List<LogonTrigger>();
        public List<ExecAction> Actions { get; } = new List<ExecAction>();
        public TaskPrincipal Principal { get; } = new TaskPrincipal();
        public TaskSettings Settings { get; } = new TaskSettings();

        internal IEnumerable<string> Describe()
        {
            foreach (var trigger in Triggers) yield return "LogonTrigger Delay=" + trigger.Delay;
            foreach (var action in Actions) yield return "Exec Path=" + action.Path + " Arguments=" + action.Arguments + " WorkingDirectory=" + action.WorkingDirectory;
            yield return "RunLevel=" + Principal.RunLevel;
            yield return "RestartInterval=" + Settings.RestartInterval + " RestartCount=" + Settings.RestartCount;
            yield return "Priority=" + Settings.Priority + " RunOnlyIfNetworkAvailable=" + Settings.RunOnlyIfNetworkAvailable;
        }
    }

    public sealed class LogonTrigger
    {
        public TimeSpan Delay { get; set; }
    }

    public sealed class ExecAction
    {
        public ExecAction(string path, string arguments, string workingDirectory)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }

        public string Path { get; }
        public string Arguments { get; }
        public string WorkingDirectory { get; }
    }

    public sealed class TaskPrincipal
    {
        public TaskRunLevel RunLevel { get; set; }
    }

    public sealed class TaskSettings
    {
        public TimeSpan RestartInterval { get; set; }
        public int RestartCount { get; set; }
        public ProcessPriorityClass Priority { get; set; }
        public bool RunOnlyIfNetworkAvailable { get; set; }
    }

    public enum TaskRunLevel
    {
        LUA,
        Highest
    }
}
