using System;
using McMaster.Extensions.CommandLineUtils;

namespace CalleVia.CLIApp
{
    /// <summary>
    /// Command-line mode: Program.Main sends any argument here. The app names no command, so only the
    /// library's help option is known; anything else is a parsing error.
    /// </summary>
    public static class CLIAppRunner
    {
        public static int Run(string[] args)
        {
            var app = new CommandLineApplication { Name = "CalleVia" };
            app.HelpOption();
            try
            {
                return app.Execute(args);
            }
            catch (CommandParsingException ex)
            {
                Console.Error.WriteLine(ex.Message);
                app.ShowHint();
                return 1;
            }
        }
    }
}
