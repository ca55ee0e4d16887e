/*
 * Stand-in for the RemoteMe agent, RemoteMe.Agent.exe, a separate program that this project doesn't
 * hold. It only prints the command line it was given, so that the panel's Servers... button starts
 * something here.
 */
using System;

internal static class Agent
{
    private static void Main(string[] args)
    {
        Console.WriteLine("RemoteMe.Agent.exe " + string.Join(" ", args));
    }
}
