using System;

namespace Host
{
    /// <summary>
    /// Starts the game and reads one command a line from standard input until quit, the end of
    /// input, or the game's own Application.Quit.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var session = new Session(Console.Out);
            session.Boot();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Typed input is already on the screen; piped input is echoed so the transcript
                // reads in order.
                if (Console.IsInputRedirected)
                    Console.WriteLine("> " + line);
                if (!session.Execute(line))
                    break;
            }
        }
    }
}
