/*
 * Passes the arguments to Assistant and returns its ExitCode as process status.
 */
namespace PelvaZo.Tools
{
    public class App
    {
        public static int Main(string[] args)
        {
            var assistant = new Assistant(new AssistantHelper());
            return (int)assistant.ExecuteCommand(args);
        }
    }
}
