namespace Core.Services
{
    using System.Diagnostics;
    using System.IO;
    using System.Xml;

    using Core.Interfaces;

    /// <summary>
    /// Core service for CRUD operation on user task scheduler.
    /// </summary>
    public class TaskSchedulerService : ITaskSchedulerService
    {
        /// <summary>
        /// Instance of <see cref="IProcessFactory"/> to execute commands.
        /// </summary>
        private readonly IProcessFactory processFactory;

        /// <summary>
        /// Initializes a new instance of the <see cref="TaskSchedulerService"/> class.
        /// </summary>
        /// <param name="processFactory">
        /// Instance of <see cref="IProcessFactory"/>.
        /// </param>
        public TaskSchedulerService(IProcessFactory processFactory)
        {
            this.processFactory = processFactory;
        }

        /// <summary>
        /// Creates a task with given <paramref name="taskname"/> and settings.
        /// </summary>
        /// <param name="taskname">
        /// Name of the task
        /// </param>
        /// <param name="taskxmlsettings">
        /// xml that contains settings
        /// </param>
        /// <returns>
        /// Bool value indicating success or failure.
        /// </returns>
        public bool Createtask(string taskname, string taskxmlsettings)
        {
            string tempfile = string.Empty;
            try
            {
                // Leaving XmlResolver null keeps external DTDs and entities from being fetched
                // while parsing. Invalid XML throws out of this method, and the finally block
                // still runs.
                var cleanedsettings = new XmlDocument { XmlResolver = null };
                cleanedsettings.LoadXml(taskxmlsettings);
                // schtasks /xml reads the definition from a file, so the XML is saved to a
                // uniquely named temp file. The file is removed in every case.
                tempfile = Path.Combine(Path.GetTempPath(), string.Format(@"{0}.xml", System.Guid.NewGuid()));
                cleanedsettings.Save(tempfile);

                // /F replaces an existing task of the same name without prompting. The result is
                // true only for exit code 0.
                string command = string.Format("/CREATE /F /TN \"{0}\" /xml \"{1}\"", this.SanitizeTaskName(taskname), tempfile);
                return this.ExecuteCommand(command) == 0;
            }
            finally
            {
                if (!string.IsNullOrEmpty(tempfile) && File.Exists(tempfile))
                {
                    File.Delete(tempfile);
                }
            }
        }

        /// <summary>
        /// Deletes the task with given <paramref name="taskname"/>.
        /// </summary>
        /// <param name="taskname">
        /// Name of the task
        /// </param>
        /// <returns>
        /// Bool value indicating success or failure.
        /// </returns>
        public bool DeleteTask(string taskname)
        {
            // /F skips the confirmation prompt. A task that does not exist gives a nonzero exit
            // code and false.
            string command = string.Format("/DELETE /F /TN \"{0}\"", this.SanitizeTaskName(taskname));
            return this.ExecuteCommand(command) == 0;
        }

        /// <summary>
        /// Removes characters that would break out of the quoted task name argument.
        /// </summary>
        /// <param name="taskname">
        /// Name of the task
        /// </param>
        /// <returns>
        /// The task name safe to be quoted on the command line.
        /// </returns>
        private string SanitizeTaskName(string taskname)
        {
            // Quotes are removed so the name cannot close the quoted argument early. Trailing
            // backslashes are trimmed because one before the closing quote would escape it. For
            // example, My"Task\ becomes MyTask, and null becomes an empty name.
            return (taskname ?? string.Empty).Replace("\"", string.Empty).TrimEnd('\\');
        }

        /// <summary>
        /// Executes SCHTASKS with the arguments provided.
        /// </summary>
        /// <param name="command">
        /// Arguments passed to SCHTASKS
        /// </param>
        /// <returns>
        /// Return the exit code of the command.
        /// Zero indicates success.
        /// </returns>
        private int ExecuteCommand(string command)
        {
            // No shell and no window. Output is not redirected, and the call blocks with no
            // timeout until schtasks exits.
            var psi = new ProcessStartInfo("schtasks.exe", command)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                };
            var process = this.processFactory.Create(psi);
            process.Start();
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
