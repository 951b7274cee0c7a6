// Stand-in for Open.NAT's exception for a discovery that finds no router.
using System;

namespace Open.Nat
{
    /// <summary>
    /// No NAT router was found.
    /// </summary>
    public class NatDeviceNotFoundException : Exception
    {
        public NatDeviceNotFoundException()
            : base("No NAT device was found.")
        {
        }
    }
}
