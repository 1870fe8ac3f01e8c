// Stand-in for the TechHub agent's client framework: the plug-in annotations the host reads and the
// agent interface it hands to a plug-in.
using System;

namespace Torritix.Client.Framework.Common.Annotations
{
    /// <summary>
    /// Carries a plug-in's id, name, version and description for the host.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public PluginAttribute(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }

        public string Name { get; }

        public string Version { get; set; }

        public string Description { get; set; }
    }

    /// <summary>
    /// Marks the method that the host calls to run a diagnostic.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class DiagnosticMethodAttribute : Attribute {}
}

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>
    /// The agent that hosts the plug-in.
    /// </summary>
    public interface IAgent {}
}
