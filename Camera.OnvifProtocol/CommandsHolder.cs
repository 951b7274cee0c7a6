/*
 * Bundles two caller-supplied actions, reboot and factory reset, so other code can invoke them
 * later through one object.
 */
using System;

namespace Camera.OnvifProtocol
{
    /// <summary>
    /// Holds the general commands methods.
    /// </summary>
    internal class CommandsHolder
    {
        public CommandsHolder(Action reboot, Action factoryReset)
        {
            this.Reboot = reboot;
            this.FactoryReset = factoryReset;
        }

        /// <summary>
        /// Private setters fix both actions once the constructor assigns them.
        /// </summary>
        public Action Reboot { get; private set; }
        public Action FactoryReset { get; private set; }
    }
}
