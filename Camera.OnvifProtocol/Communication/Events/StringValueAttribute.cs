using System;

namespace Camera.OnvifProtocol.Communication.Events
{
    /// <summary>
    /// Base of the attributes that give a state property a name in its event message.
    /// </summary>
    internal abstract class StringValueAttribute : Attribute
    {
        protected StringValueAttribute(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }
}
