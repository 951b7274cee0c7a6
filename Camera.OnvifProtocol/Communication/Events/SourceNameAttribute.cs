using System;

namespace Camera.OnvifProtocol.Communication.Events
{
    /// <summary>
    /// Marks a state property as an event; the name is that of the Source item that carries the
    /// state's token.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    internal class SourceNameAttribute : StringValueAttribute
    {
        public SourceNameAttribute(string sourceName) : base(sourceName) { }
    }
}
