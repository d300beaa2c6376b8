// Stand-in for the BugSplatDotNetStandard package, the client of the BugSplat crash-report
// service, which the NuGet registry here does not serve. The service can't be reached, so Post
// writes each report to a new text file in %TEMP%\BugSplat instead of sending it.
using System;
using System.IO;
using System.Threading.Tasks;

namespace BugSplatDotNetStandard
{
    public class ExceptionPostOptions
    {
        public string User { get; set; }
        public string Email { get; set; }
    }

    public class BugSplat
    {
        private readonly string database;
        private readonly string application;
        private readonly string version;

        public BugSplat(string database, string application, string version)
        {
            this.database = database;
            this.application = application;
            this.version = version;
        }

        public Task Post(Exception ex, ExceptionPostOptions options)
        {
            string folder = Path.Combine(Path.GetTempPath(), "BugSplat");
            Directory.CreateDirectory(folder);
            string report = $"Database: {database}\r\nApplication: {application}\r\nVersion: {version}\r\n" +
                $"User: {options.User}\r\nEmail: {options.Email}\r\n\r\n{ex}";
            return File.WriteAllTextAsync(Path.Combine(folder, $"crash-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.txt"), report);
        }
    }
}
