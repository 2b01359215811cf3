// Stand-in for the outside CmdLine library: where the parser reads the command line from.
namespace CmdLine
{
    /// <summary>
    /// The command line of a program; GetCommandLineArgs()[0] is the program itself.
    /// </summary>
    public interface ICommandEnvironment
    {
        string[] GetCommandLineArgs();
    }
}
