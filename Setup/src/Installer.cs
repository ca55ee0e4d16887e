/*
 * Declares an exception for a blocked setup step, which carries a Title besides its message, and a
 * progress record pairing a percent with a message.
 */
using System;

internal sealed class SetupBlockedException : Exception
{
    internal readonly string Title;
    internal SetupBlockedException(string title, string message) : base(message) { Title = title; }
}
internal sealed class InstallProgress
{
    internal int Percent;
    internal string Message;
    internal InstallProgress(int percent, string message) { Percent = percent; Message = message; }
}
