/*
 * Starts the agent by building the application from its arguments and running it.
 */
namespace RigRoom.Agent;

public class Program
{
    public static void Main(string[] args)
    {
        AgentApplication.Build(args).Run();
    }
}
