// Stand-in for IngameDebugConsole's [ConsoleMethod]: marks a static method as a debug-console command.
using System;

namespace IngameDebugConsole
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = true)]
    public partial class ConsoleMethodAttribute : Attribute
    {
        public string Command { get; }
        public string Description { get; }
        public string[] ParameterNames { get; }

        public ConsoleMethodAttribute(string command, string description, params string[] parameterNames)
        {
            Command = command;
            Description = description;
            ParameterNames = parameterNames;
        }
    }
}
