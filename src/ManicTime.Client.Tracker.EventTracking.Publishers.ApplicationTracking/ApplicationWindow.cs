/*
 * Immutable description of an application window: its name, executable path, window title and
 * document path.
 */
namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public class ApplicationWindow
    {
        public ApplicationWindow(string name, string path, string title, string documentPath)
        {
            Name = name;
            Path = path;
            Title = title;
            DocumentPath = documentPath;
        }

        public string Name { get; }

        public string Path { get; }

        public string Title { get; }

        /// <summary>
        /// A null value means the window has no document.
        /// </summary>
        public string DocumentPath { get; }
    }
}
