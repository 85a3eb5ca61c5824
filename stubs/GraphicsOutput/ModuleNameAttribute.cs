// Stand-in for the host program's interface library: the name under which the host lists a module.
using System;

namespace Welvanix.DisplayLink.Interfaces.GraphicsOutput
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ModuleNameAttribute : Attribute
    {
        public ModuleNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
